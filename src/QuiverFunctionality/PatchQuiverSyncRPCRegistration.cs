/*
 * After ZNet wakes on a client, registers the quiver equip and unequip RPCs with ZRoutedRpc under
 * their names, each taking one string.
 */
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

// Register the quiver sync RPCs on clients
[HarmonyPatch(typeof(ZNet), "Awake")]
public static class PatchQuiverSyncRPCRegistration
{
    private static void Postfix(ZNet __instance)
    {
        // A server registers neither RPC.
        if (!__instance.IsServer())
        {
            ZRoutedRpc.instance.Register<string>("RPC_EquipQuiver", QuiverSyncRPCs.RPC_EquipQuiver);
            ZRoutedRpc.instance.Register<string>("RPC_UnEquipQuiver", QuiverSyncRPCs.RPC_UnEquipQuiver);
        }
    }
}
