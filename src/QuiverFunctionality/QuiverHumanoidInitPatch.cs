using System.Collections.Generic;
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

/// every player gets an empty set of custom slots on creation
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Awake))]
internal static class HumanoidAwakePatch
{
    private static void Postfix(Humanoid __instance)
    {
        // Non-players get no entry; HumanoidUnequipAllItemsPatch copes with that through
        // TryGetValue.
        if (__instance.IsPlayer())
            Functions.customSlotItemData[__instance] = new Dictionary<string, ItemDrop.ItemData>();
    }
}

/// forgets a player's custom slots when the player is destroyed
[HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
internal static class PlayerOnDestroyPatch
{
    /// <summary>
    /// Keeps the dictionary from holding on to destroyed players.
    /// </summary>
    private static void Prefix(Player __instance) => Functions.customSlotItemData.Remove(__instance);
}
