/*
 * For the local player only, each update polls quiver hotkeys when the player takes input, then
 * refreshes keybinds and the quiver grid.
 */
using HarmonyLib;
using BowsBeforeHoes.Util;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class PlayerUpdatePatch
{
    [UsedImplicitly]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        if (__instance.TakeInput())
            Quiver.ProcessQuiverHotkeys();

        Quiver.SetInventoryGridAndAddTexts();
    }
}
