using System.Collections.Generic;
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), "Awake")]
static class HumanoidAwakePatch
{
    private static void Postfix(Humanoid __instance)
    {
        if (!__instance.IsPlayer())
        {
            return;
        }

        Functions.customSlotItemData[__instance] = new Dictionary<string, ItemDrop.ItemData>();
    }
}
