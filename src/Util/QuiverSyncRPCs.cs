/*
 * Carries quiver state between peers as YAML strings over ZRoutedRpc. The two receiving handlers
 * decode a QuiverData, accept it only when it names a remote player whose network object is owned
 * by the sender, then either build or adjust that player's view-only model or find and destroy it.
 * The parameterless RPC_UnEquipQuiver is the sending side used by the cleanup patches, and
 * SerializeQuiverData is shared with them so both ends use the same camel-case keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BowsBeforeHoes.Extensions;
using JetBrains.Annotations;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Object = UnityEngine.Object;

namespace BowsBeforeHoes.Util;

public class QuiverSyncRPCs
{
    /// <summary>
    /// Handler for "RPC_EquipQuiver". The player must be a remote player found by ID whose ZDO is
    /// owned by the sending peer, so a peer cannot change another's model; the prefab name must end
    /// in "ViewOnly" under ordinal comparison, which limits the prefab lookup to view-only
    /// variants.
    /// </summary>
    [UsedImplicitly]
    internal static void RPC_EquipQuiver(long sender, string quiverDataYaml)
    {
        // Deserialize the per-player data
        QuiverData data = DeserializeQuiverData(quiverDataYaml);
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Received RPC_EquipQuiver from {data.PlayerID}");

        // Find other player by ID
        Player player = FindPlayerById(data.PlayerID);
        if (player == null || !IsOwnedBySender(player, sender))
        {
            return;
        }

        if (data.QuiverName == null || !data.QuiverName.EndsWith("ViewOnly", StringComparison.Ordinal))
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarningIfDebug($"Ignoring quiver {data.QuiverName} from {sender}");
            return;
        }

        // Apply updates to the player's quiver
        ApplyQuiverChanges(player, data);
    }

    /// <summary>
    /// Handler for "RPC_UnEquipQuiver" with the same sender checks. It looks for the model under
    /// the named bone without creating one; a missing bone logs every transform name on the player,
    /// and a missing model just returns.
    /// </summary>
    [UsedImplicitly]
    internal static void RPC_UnEquipQuiver(long sender, string quiverDataYaml)
    {
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Received RPC_UnEquipQuiver from {sender}");
        QuiverData data = DeserializeQuiverData(quiverDataYaml);
        Player player = FindPlayerById(data.PlayerID);
        if (player == null || !IsOwnedBySender(player, sender))
        {
            return;
        }

        Transform bone = Utils.FindChild(player.transform, data.BoneName);
        if (bone == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarningIfDebug($"Could not find bone {data.BoneName} on player {player.GetPlayerID()}");
            foreach (Transform child in player.transform.GetComponentsInChildren<Transform>())
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Bones on the player were: {child.name}");
            }
            return;
        }

        GameObject quiver = FindOrCreateQuiver(player, bone, data.QuiverName, false);
        if (quiver == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarningIfDebug($"Could not find quiver {data.QuiverName} on player {player.GetPlayerID()}");
            return;
        }
        try
        {
            ZNetScene.instance.Destroy(quiver);
        }
        catch
        {
            Object.DestroyImmediate(quiver);
        }
    }
    
    /// <summary>
    /// Sends an unequip for the local player's quiver. Without a local player the cached entry is
    /// serialized, or an empty QuiverData if nothing is cached, and errors are logged instead of
    /// thrown. Otherwise both an equipped quiver item and a live model are needed; the bone comes
    /// from the model's parent, or from CurrentBackboneName when the model has been detached as
    /// QuiverCleanup.DestroyQuiver does.
    /// </summary>
    public static void RPC_UnEquipQuiver()
    {
        if (Player.m_localPlayer == null)
        {
            try
            {
                string quiverDataYaml = SerializeQuiverData(QuiverDataCache.CurrentQuiverData);
                // Send per-player data to all peers
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_EquipQuiver", quiverDataYaml);
            }
            catch (Exception ex)
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogErrorIfDebug($"Error while trying to send RPC_EquipQuiver: {ex}");
            }
            return;
        }
        ItemDrop.ItemData? quiver = Player.m_localPlayer.GetQuiverItemData();
        if (quiver == null || BowsBeforeHoesPlugin.QuiverGo == null)
        {
            return;
        }
        Transform? quiverParent = BowsBeforeHoesPlugin.QuiverGo.transform.parent;
        // Gather per-player data quiverDataYaml
        QuiverData currentQuiver = new()
        {
            Size = SerializableVector3.FromVector3(BowsBeforeHoesPlugin.QuiverGo.transform.localScale),
            Rotation = SerializableQuaternion.FromQuaternion(BowsBeforeHoesPlugin.QuiverGo.transform.localRotation),
            BoneName = quiverParent != null ? quiverParent.name : BowsBeforeHoesPlugin.CurrentBackboneName,
            QuiverName = quiver?.m_dropPrefab.gameObject.name + "ViewOnly",
            PlayerID = Player.m_localPlayer.GetPlayerID()
        };
        string quiverData = SerializeQuiverData(currentQuiver);

        // Send per-player data quiverDataYaml to all peers
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_UnEquipQuiver", quiverData);
    }

    internal static string SerializeQuiverData([AllowNull] QuiverData data)
    {
        // A null argument is replaced by a default QuiverData instead of failing. Both builders
        // use CamelCaseNamingConvention so keys match on each side, for example PlayerID is
        // written as playerID.
        data ??= new QuiverData();
        ISerializer serializer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
        return serializer.Serialize(data);
    }

    private static QuiverData DeserializeQuiverData(string yamlData)
    {
        IDeserializer deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
        return deserializer.Deserialize<QuiverData>(yamlData);
    }

    private static bool IsOwnedBySender(Player player, long sender)
    {
        // A player without a network view or ZDO is rejected; otherwise the sender's ID must equal
        // the ZDO owner.
        ZDO? zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
        return zdo != null && zdo.GetOwner() == sender;
    }

    private static Player FindPlayerById(long playerId)
    {
        // Returns the first player with the given ID that is not the local player, so messages
        // about the local player, including its own broadcasts, find nothing. Returns null with no
        // local player or no match.
        if (Player.m_localPlayer is null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug("Local player is null");
            return null;
        }
        foreach (Player player in Player.GetAllPlayers())
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Checking player {player.GetPlayerName()} with ID {player.GetPlayerID()}");
            if (player.GetPlayerID() == playerId && player.GetPlayerID() != Player.m_localPlayer.GetPlayerID())
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Found player with ID {player.GetPlayerName()} ({playerId}), returning that player's information.");
                return player;
            }
            if (player.GetPlayerID() != Player.m_localPlayer.GetPlayerID())
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Player ID {player.GetPlayerName()} ({player.GetPlayerID()}) does not match {playerId} that was the sender");
            }
        }
        return null;
    }

    private static void ApplyQuiverChanges(Player player, QuiverData quiverData)
    {
        // The received scale and rotation overwrite what the model got at creation, both in the
        // bone's local space.
        Transform bone = Utils.FindChild(player.transform, quiverData.BoneName);
        if (bone == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarningIfDebug($"Could not find bone {quiverData.BoneName} on player {player.GetPlayerID()}");
            foreach (Transform child in player.transform.GetComponentsInChildren<Transform>())
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Bones on the player were: {child.name}");
            }
            return;
        }
        GameObject quiver = FindOrCreateQuiver(player, bone, quiverData.QuiverName, true);
        if (quiver == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarningIfDebug($"Could not find quiver {quiverData.QuiverName} on player {player.GetPlayerID()}");
            return;
        }
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Found quiver {quiverData.QuiverName}, applying changes");

        // Set quiver size and rotation based on received data
        quiver.transform.localScale = quiverData.Size.ToVector3();
        quiver.transform.localRotation = quiverData.Rotation.ToQuaternion();
    }

    private static GameObject FindOrCreateQuiver(Player player, Transform bone, string quiverName, bool createQuiver = true)
    {
        // Unity names instantiated copies after the prefab plus "(Clone)", so that is the child
        // name searched for; Transform.Find with a plain name checks only direct children of the
        // bone. With createQuiver false a missing model returns null; with it true the prefab is
        // instantiated under the bone and looked up again by the same name.
        string quiverNameObj = quiverName + "(Clone)";
        // Check if the quiver already exists on the bone
        Transform existingQuiver = bone.Find(quiverNameObj);
        GameObject quiverGameObject = null;

        if (existingQuiver != null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Found existing quiver {quiverNameObj}");
            quiverGameObject = existingQuiver.gameObject;
        }
        else if (createQuiver)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebugIfDebug($"Could not find existing quiver {quiverName}, creating one");
            Object.Instantiate(ZNetScene.instance.GetPrefab(quiverName), bone.position, bone.rotation, bone);
            quiverGameObject = bone.Find(quiverNameObj).gameObject;
        }
        return quiverGameObject;
    }
}
