// Stand-in for EpicLoot, a mod that makes gear magic: its plug-in, the loot settings with the items it
// never enchants, the socket modifier key, a player's equipment list and the socket hint in item tooltips.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static ItemDrop.ItemData.ItemType;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "EpicLoot", "0.10.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private readonly Harmony harmony = new("randyknapp.mods.epicloot");

        private void Awake()
        {
            global::EpicLoot.Config.ELConfig.SocketOverlayModifier = Config.Bind("Input", "Socket Overlay Modifier", KeyCode.LeftAlt,
                "Held with the use key on an item to open its sockets.");
            harmony.PatchAll(typeof(EpicLoot).Assembly);
        }

        private void OnDestroy() => harmony.UnpatchAll(harmony.Id);

        /// <summary>Weapons, armour and worn gear can be enchanted, unless the loot settings restrict them.</summary>
        public static bool CanBeMagicItem(ItemDrop.ItemData item) =>
            item != null && !LootRoller.Config.RestrictedItems.Contains(item.m_shared.m_name)
                         && item.m_shared.m_itemType is OneHandedWeapon or TwoHandedWeapon or TwoHandedWeaponLeft or Bow or Shield
                             or Helmet or Chest or Legs or Shoulder or Utility or Trinket;
    }

    public class LootConfig
    {
        public List<string> RestrictedItems = new();
    }

    public static class LootRoller
    {
        public static LootConfig Config = new();
    }

    public static class PlayerExtensions
    {
        /// <summary>The items worn in the player's equipment slots.</summary>
        public static List<ItemDrop.ItemData> GetEquipment(this Player player) =>
            new[] { player.m_rightItem, player.m_leftItem, player.m_helmetItem, player.m_chestItem, player.m_legItem, player.m_shoulderItem, player.m_utilityItem, player.m_trinketItem }
                .Where(item => item != null).ToList();
    }

    /// <summary>Item tooltips of gear that can be magic end with how to open its sockets.</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    public static class MagicTooltipPatches
    {
        public static string GetSocketOpenHint(ItemDrop.ItemData item) => "\n<color=#ADD8E6><b>$KEY_Use</b> Sockets</color>";

        private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (EpicLoot.CanBeMagicItem(item)) tooltip.Set(tooltip.m_topic, tooltip.m_text + GetSocketOpenHint(item), tooltip.m_anchor);
        }
    }
}

namespace EpicLoot.Config
{
    public static class ELConfig
    {
        public static ConfigEntry<KeyCode> SocketOverlayModifier;
    }
}
