/*
 * Harmony postfix on Humanoid.IsItemEquiped that also reports a player's item as equipped when it
 * sits in its quiver slot.
 */
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
static class HumaPatch
{
    private static void Postfix(ref Humanoid __instance, ref bool __result,
        ItemDrop.ItemData? item)
    {
        // Non-player humanoids keep the original result.
        if (!__instance.IsPlayer())
        {
            return;
        }

        if (!Functions.IsQuiverSlot(item)) return;
        string slotName = Functions.GetQuiverSlotName(item);
        bool isEquipped = Functions.AlreadyQuiverredUp(__instance, slotName) &&
                          Functions.GetQuiverSlot(__instance, slotName) == item;

        // OR-ing keeps an original true and can only add equipped status.
        __result |= isEquipped;
    }
}
