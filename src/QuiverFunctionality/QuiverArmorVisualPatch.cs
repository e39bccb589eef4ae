using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

/// gives every equipment holder a quiver visual
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.Awake))]
internal static class VisEquipmentAwakePatch
{
    private static void Postfix(VisEquipment __instance)
    {
        // The guard keeps a holder from getting a second QuiverVisual.
        if (!__instance.GetComponent<QuiverVisual>())
            __instance.gameObject.AddComponent<QuiverVisual>();
    }
}

/// redraws the quiver whenever vanilla redraws the equipment
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
internal static class VisEquipmentUpdateEquipmentVisualsPatch
{
    private static void Postfix(VisEquipment __instance)
    {
        __instance.GetComponent<QuiverVisual>()?.UpdateQuiverVisual();
    }
}
