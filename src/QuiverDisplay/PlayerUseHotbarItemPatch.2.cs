using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
public static class PlayerUseHotbarItemPatch
{
    public static bool Prefix(Player __instance, int index)
    {
        if (Quiver.IsWaitingKeyRelease)
            return false;
        return Quiver.GetQuiverHotKeyItem(__instance, index - 1, false) == null;
    }
}

[HarmonyPatch(typeof(Player), "SetPlaceMode")]
public static class PlayerSetPlaceModePatch
{
    public static void Postfix(Player __instance, PieceTable buildPieces)
    {
        Quiver.ToggleQuiverVisUI(buildPieces == null);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
static class PlayerUpdatePatch
{
    private static void Postfix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance != Player.m_localPlayer) return;
        if (Player.m_localPlayer.TakeInput())
        {
            Quiver.ProcessQuiverHotkeys();
        }

        Quiver.SetInventoryGridAndAddTexts();
    }
}


[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
static class PlayerAwakePatch
{
    [HarmonyPriority(Priority.VeryLow)]
    private static void Postfix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance == Player.m_localPlayer) return;
        if (!BowsBeforeHoes.Util.Functions.QuiverEquipped()) return;
        ItemDrop.ItemData itemData = Player.m_localPlayer.GetQuiverItemData();
        if (itemData == null) return;
        if (itemData.m_dropPrefab == null) return;
        string data = QuiverSyncRPCs.SerializeQuiverData(new QuiverData
        {
            Size = SerializableVector3.FromVector3(BowsBeforeHoesPlugin.QuiverGo!.transform.localScale),
            Rotation =
                SerializableQuaternion.FromQuaternion(
                    BowsBeforeHoesPlugin.QuiverGo.transform.localRotation),
            BoneName = BowsBeforeHoesPlugin.CurrentBackboneName,
            QuiverName = itemData?.m_dropPrefab.gameObject.name + "ViewOnly",
            PlayerID = Player.m_localPlayer.GetPlayerID()
        });
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_EquipQuiver", data);
    }
}
