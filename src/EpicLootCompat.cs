/*
 * Links this mod to the Epic Loot plugin when that plugin is loaded, using reflection and Harmony.
 * Init finds the plugin and caches its loot-roller config and its socket overlay modifier key. It
 * then applies the attribute-declared postfixes in this class, and patches the socket hint method
 * if that method exists. The cached config feeds IsRestrictedByEpicLoot, which the CanBeMagicItem
 * postfix checks before letting quiver-slot items be enchanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BowsBeforeHoes.QuiverFunctionality;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes;

public class EpicLootCompat
{
    public const string Guid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Becomes true only after the socket hint postfix is applied, and stays false if Epic Loot or
    /// that method is absent.
    /// </summary>
    public static bool OwnsTooltip { get; private set; } = false;
    private static object? _lootRollerConfigInstance;
    private static FieldInfo? _restrictedItemsField;
    /// <summary>
    /// Set only when every reflection lookup in InitializeLootRollerConfig succeeded; without it,
    /// IsRestrictedByEpicLoot treats every item as unrestricted.
    /// </summary>
    private static bool _restrictedItemsInitialized;
    private static ConfigEntry<KeyCode>? _socketOverlayModifier;

    public static void Init()
    {
        // Returns before any patching when Epic Loot is not loaded, so every cached field stays
        // unset and SocketModifierHeld returns false.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var epicLootPlugin))
            return;

        if (epicLootPlugin?.Instance == null)
            return;
        
        InitializeLootRollerConfig(epicLootPlugin);

        // The null-conditional chain leaves the modifier null if the type or field is missing or
        // its value is not a KeyCode entry; SocketHintPostfix then skips the key substitution.
        _socketOverlayModifier = epicLootPlugin.Instance.GetType().Assembly
            .GetType("EpicLoot.Config.ELConfig")?
            .GetField("SocketOverlayModifier", BindingFlags.Public | BindingFlags.Static)?
            .GetValue(null) as ConfigEntry<KeyCode>;
        
        BowsBeforeHoesPlugin.Context._harmony.PatchAll(typeof(EpicLootCompat));
        
        var socketHintMethod = AccessTools.Method("EpicLoot.MagicTooltipPatches:GetSocketOpenHint");
        // Without this method the hint is left unpatched and OwnsTooltip stays false.
        if (socketHintMethod == null)
            return;

        BowsBeforeHoesPlugin.Context._harmony.Patch(socketHintMethod, postfix: new HarmonyMethod(typeof(EpicLootCompat), nameof(SocketHintPostfix)));
        OwnsTooltip = true;
    }

    private static void SocketHintPostfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!item.IsQuiverSlot())
            return;

        // Gamepad hints are left unchanged. With a keyboard and a modifier of LeftAlt,
        // "<b>$KEY_Use</b>" becomes "<b>LeftAlt + $KEY_Use</b>".
        if (_socketOverlayModifier != null && !ZInput.IsGamepadActive())
            __result = __result.Replace("<b>$KEY_Use</b>", $"<b>{_socketOverlayModifier.Value} + $KEY_Use</b>");

        // The prompt is prepended after the replacement, so the substitution only changes Epic
        // Loot's own hint text.
        __result = "\n\n" + QuiverContainerGui.OpenPrompt() + __result;
    }

    public static bool SocketModifierHeld()
    {
        // Returns false when the modifier entry could not be resolved.
        return _socketOverlayModifier != null && Input.GetKey(_socketOverlayModifier.Value);
    }

    private static void InitializeLootRollerConfig(PluginInfo epicLootPlugin)
    {
        try
        {
            var epicLootType = epicLootPlugin.Instance.GetType().Assembly.GetType("EpicLoot.LootRoller");
            if (epicLootType == null)
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("Could not find LootRoller type in EpicLoot");
                return;
            }

            var configField = epicLootType.GetField("Config", BindingFlags.Public | BindingFlags.Static);
            if (configField == null)
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("Could not find LootRoller.Config field in EpicLoot");
                return;
            }

            // The field is static, so GetValue takes null. The config object is cached, and its
            // list is read again on every check, so later changes to that list are seen.
            _lootRollerConfigInstance = configField.GetValue(null);
            if (_lootRollerConfigInstance == null)
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("LootRoller.Config is null");
                return;
            }

            _restrictedItemsField = _lootRollerConfigInstance.GetType().GetField("RestrictedItems", BindingFlags.Public | BindingFlags.Instance);
            if (_restrictedItemsField == null)
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("Could not find RestrictedItems field in EpicLoot LootConfig");
                return;
            }

            _restrictedItemsInitialized = true;
        }
        catch (Exception ex)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Failed to initialize EpicLoot LootRoller config: {ex.Message}");
        }
    }

    private static bool IsRestrictedByEpicLoot(ItemDrop.ItemData item)
    {
        if (!_restrictedItemsInitialized || _restrictedItemsField == null)
            return false;

        try
        {
            // If the field holds anything other than a List<string>, the result is null and the
            // item counts as unrestricted.
            var restrictedItems = _restrictedItemsField.GetValue(_lootRollerConfigInstance) as List<string>;
            if (restrictedItems == null)
                return false;

            // Check prefab name first
            if (item.m_dropPrefab != null && restrictedItems.Contains(item.m_dropPrefab.name))
                return true;

            // Fall back to item name
            return restrictedItems.Contains(item.m_shared.m_name);
        }
        catch (Exception ex)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Error checking EpicLoot restricted items: {ex.Message}");
            return false;
        }
    }

    [HarmonyPatch("EpicLoot.PlayerExtensions, EpicLoot", "GetEquipment")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    public static void EpicLootGetEquipment(object __0, ref List<ItemDrop.ItemData> __result)
    {
        // __0 is the patched method's first argument. A non-player, or a player with no inventory,
        // leaves the result unchanged.
        if (__0 is not Player player || player.GetInventory() == null)
            return;
        
        // Add the player's equipped items that are not already in the result
        foreach (var item in player.GetInventory().GetEquippedItems())
        {
            // Contains keeps items that Epic Loot already returned from being added twice.
            if (!__result.Contains(item))
                __result.Add(item);
        }
    }

    /// <summary>
    /// Running last lets this postfix only turn a false result true. For example, an unrestricted
    /// quiver-slot item with at least one icon and a max stack of 1 becomes eligible.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    [HarmonyPatch("EpicLoot.EpicLoot, EpicLoot", "CanBeMagicItem")]
    public static void EpicLootCanBeMagicItem(ItemDrop.ItemData item, ref bool __result)
    {
        // If the result is already true, we don't need to do anything
        if (__result) return;
        
        // Only quiver items are handled here
        if (item == null || !item.IsQuiverSlot()) return;
        
        // But exclude if it's in the Epic Loot restricted items list
        if (IsRestrictedByEpicLoot(item)) return;
        
        // Only enchant items that have an icon and don't stack
        if (item.m_shared.m_icons.Length != 0 && item.m_shared.m_maxStackSize == 1)
            __result = true;
    }
}
