using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
static class HumanoidUnEquipItemPatch
{
    private static void Postfix(ref Humanoid __instance,
        ItemDrop.ItemData? item,
        bool triggerEquipEffects = true
    )
    {
        if (item == null)
        {
            return;
        }
        if (!__instance.IsPlayer() || !Functions.IsQuiverSlot(item)) return;
        string slotName = Functions.GetQuiverSlotName(item);

        if (Functions.IsValidCustomSlotName(slotName))
        {
            ItemDrop.ItemData quiverItem = Functions.GetQuiverSlot(__instance, slotName);
            if (item == quiverItem)
            {
                Functions.SetQuiverSlot(__instance, slotName, null!);
                if (BowsBeforeHoesPlugin.QuiverGo != null)
                {
                    BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Quiver " +
                                                                       BowsBeforeHoesPlugin.QuiverGo.name +
                                                                       " unequipped");
                    BowsBeforeHoesPlugin.CurrentBackboneName = string.Empty;
                    if (Player.m_localPlayer == null)
                    {
                        try
                        {
                            if (QuiverDataCache.CurrentQuiverData == null)
                            {
                                QuiverDataCache.UpdateQuiverData(new QuiverData
                                {
                                    Size = SerializableVector3.FromVector3(BowsBeforeHoesPlugin.QuiverGo.transform
                                        .localScale),
                                    Rotation =
                                        SerializableQuaternion.FromQuaternion(BowsBeforeHoesPlugin.QuiverGo.transform
                                            .localRotation),
                                    BoneName = BowsBeforeHoesPlugin.QuiverGo.transform.parent.name,
                                    QuiverName = item.m_dropPrefab.gameObject.name + "ViewOnly",
                                    PlayerID = Game.instance.GetPlayerProfile().m_playerID
                                });
                            }

                            string data = QuiverSyncRPCs.SerializeQuiverData(QuiverDataCache.CurrentQuiverData);
                            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_UnEquipQuiver", data);
                        }
                        catch (Exception ex)
                        {
                            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogErrorIfDebug(
                                $"Error while trying to send RPC_EquipQuiver: {ex}");
                        }
                    }
                    else
                    {
                        if (item.m_dropPrefab == null)
                        {
                            return;
                        }

                        string data = QuiverSyncRPCs.SerializeQuiverData(new QuiverData
                        {
                            Size = SerializableVector3.FromVector3(BowsBeforeHoesPlugin.QuiverGo.transform.localScale),
                            Rotation =
                                SerializableQuaternion.FromQuaternion(
                                    BowsBeforeHoesPlugin.QuiverGo.transform.localRotation),
                            BoneName = BowsBeforeHoesPlugin.QuiverGo.transform.parent.name,
                            QuiverName = item.m_dropPrefab.gameObject.name + "ViewOnly",
                            PlayerID = Player.m_localPlayer.GetPlayerID()
                        });
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_UnEquipQuiver", data);
                    }

                    QuiverDisplay.Quiver.ToggleQuiverVisUI(false);
                    try
                    {
                        ZNetScene.instance.Destroy(BowsBeforeHoesPlugin.QuiverGo);
                    }
                    catch
                    {
                        UnityEngine.Object.DestroyImmediate(BowsBeforeHoesPlugin.QuiverGo);
                    }
                }
            }
        }

        __instance.UpdateEquipmentStatusEffects();
    }
}
