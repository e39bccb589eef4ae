/*
 * Extension methods on Player for the equipped quiver's one-row inventory. They find the equipped
 * quiver, reach its inventory through DummyItemDataThingy, read single slots, and toggle which
 * quiver item is the active ammo. Every lookup yields null when there is no quiver or no
 * inventory, and UseQuiverItem then does nothing.
 */
using BowsBeforeHoes.QuiverDisplay;
using BowsBeforeHoes.Util;
using JetBrains.Annotations;
using System.Linq;

namespace BowsBeforeHoes.Extensions
{
    [PublicAPI]
    public static class PlayerExtensions
    {
        [CanBeNull]
        public static Inventory GetQuiverBarInventory(this Player __instance)
        {
            ItemDrop.ItemData equippedQuiver = Functions.GetEquippedQuiver(__instance);
            return DummyItemDataThingy.Get(equippedQuiver)?.Inventory;
        }

        [CanBeNull]
        public static ItemDrop.ItemData GetQuiverItemData(this Player __instance)
        {
            return Functions.GetEquippedQuiver(__instance);
        }

        [CanBeNull]
        public static ItemDrop.ItemData GetQuiverBarItem(this Player __instance, int index)
        {
            Inventory inventory = __instance.GetQuiverBarInventory();
            if (inventory == null)
            {
                return null;
            }

            // Slots form a single row, so only the column is range-checked: a width of 4 accepts
            // indexes 0 to 3.
            if (index < 0 || index >= inventory.GetWidth())
            {
                return null;
            }

            return inventory.GetItemAt(index, 0);
        }

        public static void UseQuiverItem([NotNull] this Player __instance, [NotNull] ItemDrop.ItemData item, bool fromInventoryGui)
        {
            Inventory inventory = __instance.GetQuiverBarInventory();
            if (inventory == null)
            {
                return;
            }

            if (!inventory.m_inventory.Contains(item))
            {
                return;
            }

            // Read before the loop clears every flag, so clicking the equipped item unequips it
            // and clicking any other item equips it. At most one quiver item stays equipped.
            bool equip = !item.m_equipped;
            foreach (ItemDrop.ItemData i in inventory.m_inventory.Where((ItemDrop.ItemData i) => i.m_equipped))
            {
                i.m_equipped = false;
            }

            item.m_equipped = equip;
            // The player's current ammo is dropped unless it is the very item just equipped, so
            // the quiver choice replaces it.
            if (__instance.m_ammoItem != null)
            {
                if (!equip || __instance.m_ammoItem != item)
                {
                    __instance.m_ammoItem.m_equipped = false;
                    __instance.m_ammoItem = null;
                }
            }

            Quiver.IsWaitingKeyRelease = false;
        }
    }
}
