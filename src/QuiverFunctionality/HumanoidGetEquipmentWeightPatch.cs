using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
static class HumanoidGetEquipmentWeightPatch
{
    private static void Postfix(ref Humanoid __instance, ref float __result)
    {
        if (!__instance.IsPlayer())
        {
            return;
        }

        foreach (var customSlotName in Functions.customSlotItemData[__instance].Keys)
        {
            if (Functions.AlreadyQuiverredUp(__instance, customSlotName))
            {
                __result += Functions.GetQuiverSlot(__instance, customSlotName)
                    .m_shared.m_weight;
            }
        }
    }
}
