// Stand-in for PieceManager's MaterialReplacer, a library mods embed as source: finds the game's loaded shaders by name.
using System.Collections.Generic;
using UnityEngine;

namespace PieceManager;

public static class MaterialReplacer
{
    private static Dictionary<string, Shader> shaders;

    /// <summary>Materials the mod borrowed from the game's prefabs, which it must not change as its own.</summary>
    public static readonly HashSet<Material> Borrowed = new();

    /// <summary>The loaded shader with that name, a supported one first; null if none. The shaders are listed once until ResetShaderCache.</summary>
    public static Shader FindShader(string name)
    {
        if (shaders == null)
        {
            shaders = new Dictionary<string, Shader>();
            foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
                if (shader && (!shaders.TryGetValue(shader.name, out var found) || (!found.isSupported && shader.isSupported)))
                    shaders[shader.name] = shader;
        }
        return shaders.TryGetValue(name, out var result) && result ? result : null;
    }

    /// <summary>Forgets the listed shaders, so the next FindShader sees shaders loaded since.</summary>
    public static void ResetShaderCache() => shaders = null;
}
