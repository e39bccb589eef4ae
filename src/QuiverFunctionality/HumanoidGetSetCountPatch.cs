using System.Linq;
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), "GetSetCount")]
static class HumanoidGetSetCountPatch
{
    private static void Postfix(ref Humanoid __instance, ref int __result, string setName)
    {
        if (!__instance.IsPlayer())
        {
            return;
        }

        foreach (var customSlotName in Functions.customSlotItemData[__instance].Keys.ToList())
        {
            if (Functions.AlreadyQuiverredUp(__instance, customSlotName))
            {
                if (Functions.GetQuiverSlot(__instance, customSlotName)?.m_shared.m_setName == setName)
                {
                    __result += 1;
                }
            }
        }
    }
}
