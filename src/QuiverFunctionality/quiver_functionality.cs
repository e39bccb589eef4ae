/*
 * Keeps a quiver item equipped in its own slot on the local player, shows it as a view-only model
 * parented to a back bone, and tells peers through routed RPCs so they can mirror or remove that
 * model on their copy of the player. Equipping runs through HumanoidEquipItemPatch, which clears
 * the quiver slots, fills the chosen one, builds the model into the shared
 * BowsBeforeHoesPlugin.QuiverGo and broadcasts its scale, rotation and bone;
 * HumanoidUnEquipItemQuiverSyncPatch does the reverse. The other patches react to teleports,
 * deaths, destruction, logouts, disconnects, network errors and newly awoken players by destroying
 * the local model, sending an unequip or re-sending the current quiver. QuiverGo,
 * CurrentBackboneName and QuiverDataCache are the state these paths share.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using HarmonyLib;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BowsBeforeHoes.QuiverFunctionality;

// Handles cleanup of arrow instances when a player is teleporting, we don't want the items being spawned as models when going through a portal
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class TeleportPatch
{
    /// <summary>
    /// Gets past the guards only when some player other than the local one is teleported; that then
    /// broadcasts an unequip for the local player's own quiver, built by
    /// QuiverSyncRPCs.RPC_UnEquipQuiver from the live model. VeryHigh priority places it ahead of
    /// lower-priority prefixes on the same method.
    /// </summary>
    [UsedImplicitly]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(TeleportWorld __instance, Player player)
    {
        if (Player.m_localPlayer == null) return;
        if (!__instance) return;
        if (!player) return;
        if (player == Player.m_localPlayer) return;
        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }
}

/// <summary>
/// Handles cleanup of arrow instances when a player is entering a teleportation zone,
/// we don't want the items being spawned as models when going through a portal
/// </summary>
[HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
internal static class TeleportWorldTriggerOnTriggerEnterPatch
{
    [UsedImplicitly]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
    {
        if (Player.m_localPlayer == null) return;
        // Colliders without a Player component, and the local player's own collider, stop here;
        // only another player entering the trigger sends the broadcast.
        if (colliderIn.GetComponent<Player>() is not { } player || Player.m_localPlayer == player) return;
        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }
}

/// <summary>
/// Handles quiver cleanup when a player's character object is being destroyed
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
internal static class PlayerOnDestroyPatch
{
    /// <summary>
    /// Prefix and Postfix do the same work, before and after the body runs: for the local player's
    /// own character the worn model is destroyed locally and nothing is sent, while for any other
    /// player the local quiver's unequip is broadcast. Both return at once when there is no local
    /// player.
    /// </summary>
    [UsedImplicitly]
    private static void Prefix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance == Player.m_localPlayer)
        {
            QuiverCleanup.DestroyQuiver();
            return;
        }

        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }
    [UsedImplicitly]
    private static void Postfix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance == Player.m_localPlayer)
        {
            QuiverCleanup.DestroyQuiver();
            return;
        }

        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }
}

/// <summary>
/// Handles quiver cleanup when a player dies and their character object is being destroyed
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class PlayerOnDeathPatch
{
    /// <summary>
    /// Same split as PlayerOnDestroyPatch around Player.OnDeath: the local player's death only
    /// removes the local model, and another player's death broadcasts the local quiver's unequip.
    /// </summary>
    [UsedImplicitly]
    private static void Prefix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance == Player.m_localPlayer)
        {
            QuiverCleanup.DestroyQuiver();
            return;
        }

        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }

    [UsedImplicitly]
    private static void Postfix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;

        if (__instance == Player.m_localPlayer)
        {
            QuiverCleanup.DestroyQuiver();
            return;
        }

        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }
}

/// <summary>
/// Handles cleanup operations for quivers when various game events occur (logout, disconnect, errors)
/// </summary>
// Prevents the quiver model from being left behind in the world when:
// - Players log out or disconnect
// - Errors occur that force a logout
// - Game is closed
[HarmonyPatch]
internal static class QuiverCleanup
{
    /// <summary>
    /// One prefix and one postfix are bound to each of the four exit paths below. Each destroys the
    /// local model and then asks QuiverSyncRPCs.RPC_UnEquipQuiver to notify peers; because
    /// DestroyQuiver detaches the model first, if that call still finds the model it has no parent,
    /// so the bone name comes from CurrentBackboneName.
    /// </summary>
    [UsedImplicitly]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_Error))]
    [HarmonyPatch(typeof(Menu), nameof(Menu.Logout))]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    private static void Prefix()
    {
        DestroyQuiver();
        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(Menu), nameof(Menu.Logout))]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_Error))]
    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    private static void Postfix()
    {
        DestroyQuiver();
        QuiverSyncRPCs.RPC_UnEquipQuiver();
    }

    // Undoes changes to the quiver GameObject to remove it from the player's character
    // Used when the player quits the game in various ways
    public static void DestroyQuiver()
    {
        // Returns when no model is held. The reference is never reassigned afterwards, so later
        // checks depend on Unity's == null for destroyed objects.
        if (BowsBeforeHoesPlugin.QuiverGo == null) return;
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo($"Destroying Quiver");
        // Unparenting first takes the model off the bone at once, so it no longer follows the
        // character while destruction is pending.
        BowsBeforeHoesPlugin.QuiverGo.transform.parent = null;
        try
        {
            // ZNetScene.Destroy is tried first; when it throws, for example because no ZNetScene
            // instance exists during shutdown, DestroyImmediate removes the object right away.
            ZNetScene.instance.Destroy(BowsBeforeHoesPlugin.QuiverGo);
        }
        catch
        {
            Object.DestroyImmediate(BowsBeforeHoesPlugin.QuiverGo);
        }
    }
}

// Patch for loading quiver items from saved character data
[HarmonyPatch(typeof(Player), nameof(Player.Load))]
[SuppressMessage("ReSharper", "UnusedMember.Local")]
internal static class PlayerLoadPatch
{
    // Reapplied saved quiver slots per the `m_equipped` attribute of the loaded quiver item
    private static void Postfix(ref Player __instance)
    {
        // Runs after the saved inventory is loaded: each equipped item that belongs in a quiver
        // slot is put back into the slot named by GetQuiverSlotName. With no local player every
        // item is skipped. HumanoidEquipItemPatch returns early while the local player is loading,
        // so slots are restored here.
        foreach (ItemDrop.ItemData equippedItem in __instance.m_inventory.GetEquippedItems())
        {
            if (!equippedItem.IsQuiverSlot()) continue;
            if (Player.m_localPlayer == null) continue;
            string quiverSlotName = equippedItem.GetQuiverSlotName();
            __instance.SetQuiverSlot(quiverSlotName, equippedItem);
        }
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
[SuppressMessage("ReSharper", "UnusedMember.Local")]
internal static class ItemDropItemDataPatch
{
    [UsedImplicitly]
    private static void Postfix(ref ItemDrop.ItemData __instance, ref bool __result)
    {
        // Quiver-slot items count as equipable even when the base check says no; an already true
        // result is kept.
        __result = __result || __instance.IsQuiverSlot();
    }
}

// This does the heavy-lifting of making the item equipped, re-equipping the items to handle overlap for multiple slots
// using a do-while to re-assign items that will get unequipped due to the way default Humanoid's stop multiple item
// equipment.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
[SuppressMessage("ReSharper", "UnusedMember.Local"), UsedImplicitly]
public static class HumanoidEquipItemPatch
{
    /// <summary>
    /// Acts only for player characters, with a local player present and done loading, and only for
    /// quiver-slot items. RecreateUI runs first, then every quiver-slot item equipped in the local
    /// player's inventory is unequipped without effects, and finally the requested item is put in
    /// its slot and attached.
    /// </summary>
    [UsedImplicitly]
    public static void Postfix(ref Humanoid __instance, ref bool __result, ItemDrop.ItemData? item, bool triggerEquipEffects = true)
    {
        if (Player.m_localPlayer == null || !__instance.IsPlayer() || Player.m_localPlayer.m_isLoading) return;
        if (!item.IsQuiverSlot()) return;
        string customSlotName = item.GetQuiverSlotName();

        Functions.RecreateUI();
        UnequipAllQuiverSlots(__instance, item);
        EquipQuiverSlot(__instance, item, customSlotName, triggerEquipEffects);
    }

    private static void UnequipAllQuiverSlots(Humanoid __instance, ItemDrop.ItemData? item)
    {
        // Clearing goes through UnequipItem, so HumanoidUnEquipItemQuiverSyncPatch runs for each
        // item; for the item held in its slot it broadcasts an unequip and destroys the current
        // model before the new one is built.
        foreach (ItemDrop.ItemData? equippedItem in Player.m_localPlayer.GetInventory().GetEquippedItems().Where(Functions.IsQuiverSlot))
        {
            __instance.UnequipItem(equippedItem, false);
        }
    }

    [UsedImplicitly]
    private static void EquipQuiverSlot(Humanoid __instance, ItemDrop.ItemData? item, string customSlotName, bool triggerEquipEffects)
    {
        // The body repeats only when HandleQuiverAttachment sets reattach because the new model
        // ended up under a parent other than the bone; a missing bone or a hidden own quiver
        // leaves it false and ends after one pass.
        bool reattach;
        do
        {
            reattach = false;
            // Per-player check and modification
            if (__instance.AlreadyQuiverredUp(customSlotName))
            {
                // An item already in the same slot is unequipped first, using the caller's effect
                // flag.
                __instance.UnequipItem(__instance.GetQuiverSlot(customSlotName), triggerEquipEffects);
            }

            __instance.SetQuiverSlot(customSlotName, item);

            // The flag is set only when IsItemEquiped already reports the item; a null item skips
            // it.
            if (__instance.IsItemEquiped(item) && item != null)
            {
                item.m_equipped = true;
            }

            // SetupEquipment refreshes the character's visuals with the new slot contents before
            // the quiver model is attached.
            __instance.SetupEquipment();

            if (Functions.IsValidCustomSlotName(customSlotName))
            {
                HandleQuiverAttachment(__instance, item, customSlotName, ref reattach);
            }

            if (triggerEquipEffects)
            {
                __instance.TriggerEquipEffect(item);
            }
        } while (reattach);
    }

    [UsedImplicitly]
    private static void HandleQuiverAttachment(Humanoid __instance, ItemDrop.ItemData? item, string customSlotName, ref bool reattach)
    {
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Quiver equipped");
        // The bone is looked up under the character by the name in the QuiverAttachPoint config
        // entry.
        Transform newBackBone = Utils.FindChild(__instance.transform, BowsBeforeHoesPlugin.QuiverAttachPoint.Value);

        // This can happen if a player logs in with a bag on already, backbone does not get populated in time.
        // A retry in the same frame can't find it, so the quiver is not attached.
        if (newBackBone == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Backbone couldn't be found yet, quiver not attached");
            return;
        }

        // A model from an earlier pass or item is removed, and the quiver visibility UI hidden,
        // before QuiverGo is replaced below.
        if (BowsBeforeHoesPlugin.QuiverGo != null)
        {
            try
            {
                ZNetScene.instance.Destroy(BowsBeforeHoesPlugin.QuiverGo);
            }
            catch
            {
                Object.DestroyImmediate(BowsBeforeHoesPlugin.QuiverGo);
            }

            QuiverDisplay.Quiver.ToggleQuiverVisUI(false);
        }

        // With HideOwnQuiver on, the method stops after removing the old model: no model is
        // created, nothing is cached and no equip is broadcast, so peers get no quiver for this
        // player from here.
        if (BowsBeforeHoesPlugin.HideOwnQuiver.Value == BowsBeforeHoesPlugin.Toggle.On) return;

        // The model is the prefab named after the item's drop prefab plus "ViewOnly", created at
        // the bone's pose as its child. Scale is the QuiverScale config times 0.01 per axis, so a
        // setting of (100, 100, 100) gives a local scale of (1, 1, 1); QuiverRotation is then
        // applied as Euler angles in degrees in the model's local space.
        BowsBeforeHoesPlugin.QuiverGo = Object.Instantiate(ZNetScene.instance.GetPrefab($"{item?.m_dropPrefab.gameObject.name}ViewOnly"), newBackBone.position, newBackBone.rotation, newBackBone);
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug($"Quiver GO  {item?.m_dropPrefab.gameObject.name}ViewOnly created");
        BowsBeforeHoesPlugin.QuiverGo.transform.localScale = new Vector3(0.01f * BowsBeforeHoesPlugin.QuiverScale.Value.x, 0.01f * BowsBeforeHoesPlugin.QuiverScale.Value.y, 0.01f * BowsBeforeHoesPlugin.QuiverScale.Value.z);
        BowsBeforeHoesPlugin.QuiverGo.transform.Rotate(BowsBeforeHoesPlugin.QuiverRotation.Value.x, BowsBeforeHoesPlugin.QuiverRotation.Value.y, BowsBeforeHoesPlugin.QuiverRotation.Value.z);
        // Every collider on the model and its children is removed at once so the worn model does
        // not act as a physical object on the character.
        foreach (Collider collider in BowsBeforeHoesPlugin.QuiverGo.GetComponentsInChildren<Collider>())
        {
            Object.DestroyImmediate(collider);
        }

        // Instantiate was given the bone as parent; if the model reports a different one, reattach
        // makes EquipQuiverSlot run the whole equip again.
        if (BowsBeforeHoesPlugin.QuiverGo.transform.parent != newBackBone.transform)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Going to reattach, parent is wrong");
            reattach = true;
        }

        // Kept for PlayerAwakePatch and for unequips sent after the model has lost its parent.
        BowsBeforeHoesPlugin.CurrentBackboneName = newBackBone.name;
        // Gather per-player data quiverDataYaml
        QuiverData currentQuiver = new()
        {
            Size = SerializableVector3.FromVector3(BowsBeforeHoesPlugin.QuiverGo.transform.localScale),
            Rotation = SerializableQuaternion.FromQuaternion(BowsBeforeHoesPlugin.QuiverGo.transform.localRotation),
            BoneName = newBackBone.name,
            QuiverName = $"{item?.m_dropPrefab.gameObject.name}ViewOnly",
            PlayerID = Player.m_localPlayer.GetPlayerID(),
        };
        // The values read back from the model, after the config scale and rotation, are cached and
        // sent as "RPC_EquipQuiver" to every peer; on receipt FindPlayerById skips the local
        // player's own ID, so the sender does not build a second model.
        QuiverDataCache.UpdateQuiverData(currentQuiver);

        string quiverData = QuiverSyncRPCs.SerializeQuiverData(currentQuiver);

        // Send per-player data quiverDataYaml to all peers
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_EquipQuiver", quiverData);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
static class PlayerAwakePatch
{
    /// <summary>
    /// When another player's character wakes while the local player wears a quiver, the current
    /// model's scale, rotation and recorded bone are broadcast again so that the new character can
    /// be given the model too. It goes to every peer, not just the newcomer, and VeryLow priority
    /// lets other Awake postfixes run first.
    /// </summary>
    [HarmonyPriority(Priority.VeryLow)]
    private static void Postfix(Player __instance)
    {
        if (Player.m_localPlayer == null) return;
        if (__instance == Player.m_localPlayer) return;
        if (!BowsBeforeHoes.Util.Functions.QuiverEquipped()) return;
        ItemDrop.ItemData itemData = Player.m_localPlayer.GetQuiverItemData();
        // Without a quiver item or its drop prefab there is no prefab name to send.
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

// The older sync's part of taking off a quiver: tells the peers and destroys the worn model.
// Runs before HumanoidUnEquipItemPatch (QuiverEquipmentPatch.cs), which then clears the slot.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
static class HumanoidUnEquipItemQuiverSyncPatch
{
    /// <summary>
    /// Acts only when a player unequips the very item held in its quiver slot while the local model
    /// exists. It clears CurrentBackboneName, broadcasts "RPC_UnEquipQuiver" with the model's
    /// scale, rotation, parent bone and prefab name, hides the quiver UI and destroys the model,
    /// falling back to DestroyImmediate if ZNetScene.Destroy throws.
    /// </summary>
    [HarmonyPriority(Priority.First)]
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
                if (BowsBeforeHoesPlugin.QuiverGo != null)
                {
                    BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Quiver " +
                                                                       BowsBeforeHoesPlugin.QuiverGo.name +
                                                                       " unequipped");
                    BowsBeforeHoesPlugin.CurrentBackboneName = string.Empty;
                    // With no local player the data comes from QuiverDataCache, built from the
                    // model and the profile's player ID only when nothing is cached yet; an entry
                    // already cached is sent as it is, and any exception is logged rather than
                    // thrown so the destroy below still runs.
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
                    else if (item.m_dropPrefab != null)
                    {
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
    }
}
