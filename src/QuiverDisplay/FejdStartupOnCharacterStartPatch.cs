using HarmonyLib;

namespace BowsBeforeHoes.QuiverDisplay;

// Gives a fresh start to the UI for each player
[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterStart))]
public static class FejdStartupOnCharacterStartPatch
{
	private static void Prefix()
	{
		// Drops the bar references and cached labels held from the previous session's HUD.
		Quiver.ResetQuiverUIState();
	}
}
