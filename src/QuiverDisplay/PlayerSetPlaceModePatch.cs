/*
 * Hides the quiver bar while a build piece table is active; otherwise it is shown only when a
 * quiver is equipped.
 */
using HarmonyLib;
using UnityEngine;
using Functions = BowsBeforeHoes.Util.Functions;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Player), nameof(Player.SetPlaceMode))]
public static class PlayerSetPlaceModePatch
{
    [UsedImplicitly]
    public static void Postfix(Player __instance, PieceTable buildPieces) => Quiver.ToggleQuiverVisUI(buildPieces == null && Functions.QuiverEquipped());
}
