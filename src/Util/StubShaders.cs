using HarmonyLib;
using PieceManager;
using UnityEngine;

namespace BowsBeforeHoes.Util;

// Materials shipped with stub shaders (Hidden/BBH/ShaderPlaceholder) carry a BBH_Shader tag
// naming the shader they want. Once the game has loaded the real shaders, point the stubs
// back at them, along with the tagged keywords and render queue.
internal static class StubShaders
{
  private const string Placeholder = "Hidden/BBH/ShaderPlaceholder";

  /// <summary>
  /// Safe to run many times. Only materials still on the placeholder are touched, and one with no
  /// BBH_Shader tag stays on the placeholder.
  /// </summary>
  internal static void Restore()
  {
    // Search the existing shaders again: more of them may have been loaded since the last pass.
    MaterialReplacer.ResetShaderCache();

    int restored = 0;
    int stillWaiting = 0;
    foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
    {
      if (mat == null || mat.shader == null) continue;
      if (mat.shader.name != Placeholder) continue;
      string shaderName = mat.GetTag("BBH_Shader", false, "");
      if (shaderName.Length == 0) continue;

      Shader real = MaterialReplacer.FindShader(shaderName);
      if (real is null || !real.isSupported) // lookup races the game's asset loading
      {
        stillWaiting++;
        continue;
      }

      mat.shader = real;
      // BBH_Keywords is space-separated, and repeated spaces yield no empty keywords. Keywords are
      // only enabled, never disabled.
      foreach (string keyword in mat.GetTag("BBH_Keywords", false, "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
        mat.EnableKeyword(keyword);
      // A missing or non-numeric BBH_Queue leaves the render queue unchanged.
      if (int.TryParse(mat.GetTag("BBH_Queue", false, ""), out int queue))
        mat.renderQueue = queue;
      restored++;
    }

    if (restored + stillWaiting > 0)
      BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug(
        $"Restored {restored} ripped-shader material(s), {stillWaiting} still waiting on the game to load theirs");
  }
}

[HarmonyPatch(typeof(FejdStartup), "Start")]
internal static class FejdStartupStartStubShaderPatch // runs the tag scan when the start menu comes up
{
  private static void Postfix() => StubShaders.Restore();
}

/// <summary>
/// Priority.First puts this restore ahead of other postfixes on ZoneSystem.Start.
/// </summary>
[HarmonyPriority(Priority.First)]
[HarmonyPatch(typeof(ZoneSystem), "Start")]
internal static class ZoneSystemStartStubShaderPatch // runs the tag scan again when the world starts
{
  private static void Postfix() => StubShaders.Restore();
}
