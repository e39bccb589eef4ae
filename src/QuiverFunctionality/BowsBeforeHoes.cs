/*
 * Harmony patches that make an equipped quiver count as part of the player's gear and act as a
 * second ammo store. Weight and set counts include the equipped quiver, and a quiver-slot item
 * also weighs its inner inventory's contents. While Player.AutoPickup runs, a shared flag widens
 * Inventory.CanAddItem so allowed ammo counts as fitting when the quiver has room. The Pickup
 * prefix then routes that ammo into the quiver unless the main inventory already holds a stack
 * with room. Crafting and drag-and-drop likewise move allowed ammo into the quiver inventory
 * returned by DummyItemDataThingy.Get.
 */
using System.Linq;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
internal static class HumanoidGetEquipmentWeightPatch
{
	/// <summary>
	/// Adds the equipped quiver's own base weight to the equipment total; with no quiver equipped
	/// the result is left as it was.
	/// </summary>
	private static void Postfix(Humanoid __instance, ref float __result)
	{
		ItemDrop.ItemData? equippedQuiver = __instance.GetEquippedQuiver();
		if (equippedQuiver != null)
		{
			__result += equippedQuiver.m_shared.m_weight;
		}
	}
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
internal static class ItemDataGetWeightPatch
{
	private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
	{
		DummyItemDataThingy thingy;
		// Only quiver-slot items that have a DummyItemDataThingy gain weight; the inner
		// inventory's total is added to whatever the base method returned.
		if (!__instance.IsQuiverSlot() || (thingy = DummyItemDataThingy.Get(__instance)) == null)
		{
			return;
		}
		__result += thingy.Inventory.GetTotalWeight();
	}
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetSetCount))]
internal static class HumanoidGetSetCountPatch
{
	private static void Postfix(Humanoid __instance, ref int __result, string setName)
	{
		// An equipped quiver counts as one more piece of the named set; an empty or null set name
		// never matches, so quivers without a set add nothing.
		if (!string.IsNullOrEmpty(setName) && __instance.GetEquippedQuiver()?.m_shared.m_setName == setName)
		{
			++__result;
		}
	}
}

[HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
internal static class CheckAutoPickupActive
{
	/// <summary>
	/// True only while Player.AutoPickup runs; the finalizer resets it even if AutoPickup throws,
	/// so CanAddItem is not left widened.
	/// </summary>
	internal static bool Active = false;

	private static void Prefix() => Active = true;

	private static void Finalizer() => Active = false;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
internal static class AllowAutoPickupIntoQuiver
{
	private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
	{
		// Only turns a false answer into true, and only during auto pickup with autofill on.
		if (__result || !CheckAutoPickupActive.Active || BowsBeforeHoesPlugin.AutofillQuiver.Value == BowsBeforeHoesPlugin.Toggle.Off)
		{
			return;
		}

		if (__instance != Player.m_localPlayer?.GetInventory() || !DummyItemDataThingy.isAllowed(item))
		{
			return;
		}

		DummyItemDataThingy? thingy = DummyItemDataThingy.Get(Player.m_localPlayer.GetQuiverItemData());
		if (thingy == null)
		{
			return;
		}

		// The item must fit both the quiver's grid and the quiver's own rules, checked in that
		// order.
		__result = thingy.Inventory.CanAddItem(item) && thingy.CanAddItem(item);
	}
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
[HarmonyPriority(Priority.LowerThanNormal)]
internal static class QuiverAutoPickup
{
	/// <summary>
	/// Returning false skips Humanoid.Pickup and reports success; every return of true leaves the
	/// pickup to the game.
	/// </summary>
	private static bool Prefix(Humanoid __instance, GameObject go, bool autoPickupDelay, ref bool __result)
	{
		if (BowsBeforeHoesPlugin.AutofillQuiver.Value == BowsBeforeHoesPlugin.Toggle.Off || __instance is not Player player || player.IsTeleporting())
		{
			return true;
		}

		if (go.GetComponent<ItemDrop>() is not { } item)
		{
			return true;
		}

		item.Load();
		if (!item.CanPickup(autoPickupDelay))
		{
			return true;
		}

		if (!DummyItemDataThingy.isAllowed(item.m_itemData))
		{
			return true;
		}

		Inventory inventory = player.GetInventory();
		string name = item.m_itemData.m_shared.m_name;

		// Ammo already stacked in the main inventory with room there goes there as usual. The room
		// is asked with the auto pickup widening off, so only the main inventory's own room counts.
		bool autoPickup = CheckAutoPickupActive.Active;
		CheckAutoPickupActive.Active = false;
		bool room = inventory.CanAddItem(item.m_itemData);
		CheckAutoPickupActive.Active = autoPickup;
		if (inventory.ContainsItemByName(name) && room)
		{
			return true;
		}

		DummyItemDataThingy? thingy = DummyItemDataThingy.Get(player.GetQuiverItemData());
		if (thingy == null)
		{
			return true;
		}

		if (!thingy.CanAddItem(item.m_itemData) || !thingy.Inventory.CanAddItem(item.m_itemData))
		{
			return true;
		}

		int stack = item.m_itemData.m_stack;
		// A missing drop prefab is filled from the world object's prefab name before the item is
		// stored, so the stored copy keeps a prefab reference.
		item.m_itemData.m_dropPrefab ??= ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));

		if (!thingy.Inventory.AddItem(item.m_itemData))
		{
			return true;
		}

		// A drop without a ZDO is destroyed locally; a networked one goes through ZNetScene.
		if (item.m_nview.GetZDO() == null)
		{
			UnityEngine.Object.Destroy(go);
		}
		else
		{
			ZNetScene.instance.Destroy(go);
		}

		player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
		// Uses the stack count read before AddItem for the pickup message.
		player.ShowPickupMessage(item.m_itemData, stack);
		__result = true;
		return false;
	}
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class MoveCraftedAmmoIntoQuiver
{
	private static void Postfix(Player player)
	{
		if (BowsBeforeHoesPlugin.CraftDirectlyToQuiver.Value == BowsBeforeHoesPlugin.Toggle.Off)
		{
			return;
		}

		DummyItemDataThingy? thingy = DummyItemDataThingy.Get(player.GetQuiverItemData());
		if (thingy == null)
		{
			return;
		}

		Inventory inventory = player.GetInventory();
		// ToArray takes a snapshot because MoveItemToThis changes m_inventory during the loop.
		foreach (ItemDrop.ItemData item in inventory.m_inventory.ToArray())
		{
			// Only ammo whose name the quiver already holds is moved, so freshly crafted arrows
			// join existing quiver stacks and nothing new is started there.
			if (DummyItemDataThingy.isAllowed(item) && thingy.Inventory.ContainsItemByName(item.m_shared.m_name) && thingy.Inventory.CanAddItem(item) && thingy.CanAddItem(item))
			{
				thingy.Inventory.MoveItemToThis(inventory, item);
			}
		}
	}
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class InventoryGuiOnSelectedItemPatch
{
	/// <summary>
	/// Dropping a dragged allowed item onto a quiver item puts the ammo into that quiver instead of
	/// the game's swap or move.
	/// </summary>
	private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData? item, Vector2i pos, InventoryGrid.Modifier mod)
	{
		if (__instance.m_dragGo == null)
		{
			return true;
		}

		if (item == null)
		{
			return true;
		}

		if (__instance.m_dragItem == null)
		{
			return true;
		}

		if (!DummyItemDataThingy.isAllowed(__instance.m_dragItem))
		{
			return true;
		}

		DummyItemDataThingy? thingy = DummyItemDataThingy.Get(item, item.IsQuiverSlot());
		// A drag out of this quiver's own inventory is left to the game.
		if (thingy == null || __instance.m_dragInventory == thingy.Inventory)
		{
			return true;
		}

		// Never more than the stack holds: a drag amount of 20 on a stack of 50 gives 20, and 80
		// on 50 gives 50.
		int amount = Mathf.Min(__instance.m_dragAmount, __instance.m_dragItem.m_stack);
		if (thingy.Inventory.CanAddItem(__instance.m_dragItem, amount))
		{
			// The quiver stores a clone with the dragged count, so the dragged item keeps its count
			// for the removal below. Dragging 20 of 50 stores a stack of 20.
			ItemDrop.ItemData itemData = __instance.m_dragItem.Clone();
			itemData.m_stack = amount;

			thingy.Inventory.AddItem(itemData);
			Functions.TrashItem(__instance, __instance.m_dragInventory, __instance.m_dragItem, amount);
			return false;
		}

		// When the split amount does not fit, the whole dragged item is unequipped and moved into
		// the quiver.
		Player localPlayer = Player.m_localPlayer;
		localPlayer.RemoveEquipAction(__instance.m_dragItem);
		localPlayer.UnequipItem(__instance.m_dragItem);
		thingy.Inventory.MoveItemToThis(__instance.m_dragInventory, __instance.m_dragItem);
		__instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
		return false;
	}
}
