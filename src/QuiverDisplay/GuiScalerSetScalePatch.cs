/*
 * Harmony postfixes: a GUI scale change to a new value calls RecreateUI, and the HUD waking builds
 * the quiver arrow bar.
 */
using HarmonyLib;
using static BowsBeforeHoes.Util.Functions;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(GuiScaler), nameof(GuiScaler.SetScale))]
public static class GuiScalerSetScalePatch
{
    /// <summary>
    /// Starts at -100 so the first scale seen counts as new.
    /// </summary>
    public static float lastScale = -100;

	[UsedImplicitly]
	public static void Postfix(GuiScaler __instance, float scale)
	{
		if (scale == lastScale) return;
		
		lastScale = scale;
		RecreateUI(null);
	}
}

[HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
public static class HudAwakePatch
{
    [UsedImplicitly]
    public static void Postfix(Hud __instance) => Quiver.CreateArrowBar(__instance);
}
