using System.Linq;
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
static class HumanoidUnequipAllItemsPatch
{
    private static void Postfix(ref Humanoid __instance)
    {
        if (!__instance.IsPlayer())
        {
            return;
        }

        foreach (string customSlotName in Functions.customSlotItemData[__instance].Keys.ToList())
        {
            if (Functions.AlreadyQuiverredUp(__instance, customSlotName))
            {
                __instance.UnequipItem(Functions.GetQuiverSlot(__instance, customSlotName), false);
            }
        }
    }
}
