/*
 * Lets the local player open a quiver from the inventory screen and browse it in the inventory
 * GUI's container panel, the way a world container is shown. Two static fields hold the shared
 * state: the quiver's container wrapper and the item it came from. Open sets them from the use key
 * or the gamepad binding, and Close saves and clears them. Every Harmony patch below checks that
 * state to decide whether to take over from vanilla or let it run. While a quiver is open,
 * drawing, weight, take-all, stack-all and quick-move all work on its inventory and save after
 * each change. Hiding the GUI, closing a container or changing the local player closes the quiver.
 */
using System.Collections.Generic;
using System.Reflection;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

internal static class QuiverContainerGui
{
    /// <summary>
    /// Non-null exactly while a quiver is shown, because Open sets it together with OpenItem and
    /// Close clears both. IsOpen and every patch read this field.
    /// </summary>
    private static DummyItemDataThingy OpenContainer;
    /// <summary>
    /// The player's item that the open container wraps. It is compared by reference, so opening the
    /// same item again toggles it shut, and it is checked against the player's inventory on each
    /// container update.
    /// </summary>
    private static ItemDrop.ItemData OpenItem;

    /// <summary>
    /// Turns the configured gamepad button into the input name ZInput expects by adding the prefix
    /// "Joy". Unset gives null, which callers treat as no binding.
    /// </summary>
    private static string ZName(BowsBeforeHoesPlugin.GamepadButton button)
        => button == BowsBeforeHoesPlugin.GamepadButton.Unset ? null : $"Joy{button}";

    private static string GamepadOpenButton => ZName(BowsBeforeHoesPlugin.QuiverOpenGamepadButton.Value);
    private static string GamepadOpenModifier => ZName(BowsBeforeHoesPlugin.QuiverOpenGamepadModifier.Value);

    // the button has to go down this frame; the modifier, if one is set, only has to be held
    private static bool GamepadOpenPressed()
    {
        var button = GamepadOpenButton;
        // A null button means no gamepad binding is set, so the gamepad can never open a quiver.
        if (button == null || !ZInput.GetButtonDown(button)) return false;
        var modifier = GamepadOpenModifier;
        // With no modifier configured, the button press alone is enough.
        return modifier == null || ZInput.GetButton(modifier);
    }

    private static bool IsOpen => OpenContainer != null;

    private static void Open(InventoryGui gui, ItemDrop.ItemData item)
    {
        // Asking to open the quiver that is already open acts as a toggle and closes it.
        if (ReferenceEquals(OpenItem, item))
        {
            Close(gui);
            return;
        }
        // one bag at a time, whichever came first
        if (gui.m_currentContainer != null) gui.CloseContainer();
        // Saves and clears any other open quiver before the fields are replaced.
        Close(gui);
        OpenContainer = DummyItemDataThingy.Get(item, true);
        OpenItem = item;
        // Resetting these makes the next DrawQuiverContainer pass reset the grid view and the hold
        // timers once.
        gui.m_firstContainerUpdate = true;
        gui.m_containerHoldTime = 0f;
        gui.m_containerHoldState = 0;
    }

    /// <summary>
    /// The gui parameter is optional so that the local-player reset can drop the state without
    /// touching the UI. The inventory is captured before the fields are cleared so that a drag
    /// still coming from it can be cancelled.
    /// </summary>
    private static void Close(InventoryGui gui = null)
    {
        var inventory = OpenContainer?.Inventory;
        // Saving happens before the fields are cleared, so every close keeps the bag's contents.
        OpenContainer?.Save();
        OpenContainer = null;
        OpenItem = null;
        if (gui == null) return;
        // drop a drag that still points at the closed bag
        if (ReferenceEquals(gui.m_dragInventory, inventory)) gui.SetupDragItem(null, null, 1);
        // Restores the vanilla panel: both buttons are visible again, the first-update flag is set
        // for the next real container, and the panel is hidden.
        gui.m_takeAllButton.gameObject.SetActive(true);
        gui.m_stackAllButton.gameObject.SetActive(true);
        gui.m_firstContainerUpdate = true;
        gui.m_container.gameObject.SetActive(false);
    }

    // which quiver, if any, an interaction involving this inventory concerns
    private static DummyItemDataThingy QuiverFor(Inventory inventory)
    {
        // The open quiver takes priority. Otherwise, if the inventory is the one behind the quiver
        // bar, the wrapper of the worn quiver is returned. Any other inventory gives null, which
        // means no quiver rules apply.
        if (ReferenceEquals(OpenContainer?.Inventory, inventory)) return OpenContainer;
        return ReferenceEquals(Player.m_localPlayer?.GetQuiverBarInventory(), inventory)
            ? DummyItemDataThingy.Get(Player.m_localPlayer.GetQuiverItemData(), false)
            : null;
    }

    /// <summary>
    /// Checked on each container update so the panel closes once the quiver has left the player's
    /// inventory.
    /// </summary>
    private static bool IsStillCarried(Player player) => OpenItem != null && player.GetInventory().ContainsItem(OpenItem);

    internal static string OpenPrompt()
    {
        // The gamepad binding is shown only when a gamepad is active and a button is configured.
        // Otherwise the keyboard use key is shown. Its text replaces the {0} placeholder in the
        // localized string.
        string binding = ZInput.IsGamepadActive() && GamepadOpenButton != null
            ? GamepadPrompt()
            : Localization.instance.Localize("$KEY_Use");
        return Localization.instance.Localize("$bbh_quiver_open").Replace("{0}", $"<color=yellow><b>{binding}</b></color>");
    }

    private static string GamepadPrompt()
    {
        var button = ZInput.instance.GetBoundKeyString(GamepadOpenButton);
        var modifier = GamepadOpenModifier;
        // With a modifier set, the prompt reads "modifier + button", using the bound key strings.
        return modifier == null ? button : $"{ZInput.instance.GetBoundKeyString(modifier)} + {button}";
    }

    /// <summary>
    /// The use key on a quiver in the inventory, or the configured gamepad binding, opens it as a container.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    [HarmonyBefore(EpicLootCompat.Guid)]
    [HarmonyPriority(Priority.First)]
    private static class OpenFromUseKey
    {
        /// <summary>
        /// This runs first, and before EpicLoot's patches, so the press is consumed here before
        /// vanilla Update sees it.
        /// </summary>
        private static void Prefix(InventoryGui __instance)
        {
            bool mouse = ZInput.GetButtonDown("Use");
            bool gamepad = GamepadOpenPressed();
            // Nothing happens unless the inventory is visible and one of the two inputs went down
            // this frame.
            if (!__instance.m_animator.GetBool("visible") || (!mouse && !gamepad)) return;
            // While the socket modifier is held, the use key is left to EpicLoot.
            if (mouse && EpicLootCompat.SocketModifierHeld()) return;
            ItemDrop.ItemData item;
            if (gamepad)
            {
                // When the open quiver's grid has gamepad focus, the binding closes the quiver
                // instead. The button status is reset so the same press isn't handled again.
                if (IsOpen && __instance.m_containerGrid.m_uiGroup.IsActive)
                {
                    ZInput.ResetButtonStatus(GamepadOpenButton);
                    Close(__instance);
                    return;
                }
                item = __instance.m_playerGrid.GetGamepadSelectedItem();
            }
            else
            {
                Vector2 mousePosition = Input.mousePosition;
                // The mouse position is rounded to whole pixels for the grid lookup.
                item = __instance.m_playerGrid.GetItem(new Vector2i(Mathf.RoundToInt(mousePosition.x), Mathf.RoundToInt(mousePosition.y)));
            }
            // Anything that isn't a quiver leaves the input untouched for vanilla.
            if (!item.IsQuiverSlot()) return;
            // Both inputs are reset so vanilla Update doesn't also act on this press.
            ZInput.ResetButtonStatus("Use");
            if (gamepad) ZInput.ResetButtonStatus(GamepadOpenButton);
            Open(__instance, item);
            // IsOpen is false when this press toggled the quiver shut, so focus moves to UI group
            // 0 only after an actual open.
            if (gamepad && IsOpen) __instance.SetActiveGroup(0, false);
        }
    }

    /// the hint under the cursor, unless epicloot owns the tooltip
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip), typeof(ItemDrop.ItemData), typeof(UITooltip))]
    private static class ShowOpenPrompt
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            // For quivers, the tooltip is the item's normal text plus the open prompt, and
            // returning false skips the vanilla tooltip. Other items, or cases where EpicLoot owns
            // tooltips, get vanilla behaviour.
            if (!item.IsQuiverSlot() || EpicLootCompat.OwnsTooltip) return true;
            tooltip.Set(item.m_shared.m_name, item.GetTooltip() + "\n\n" + OpenPrompt(), __instance.m_tooltipAnchor);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class DrawQuiverContainer
    {
        // draws the open quiver in the container panel instead of a world container
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // With no quiver open, vanilla draws world containers as usual.
            if (!IsOpen) return true;
            // a real container took over, or the quiver is no longer in the inventory
            if (__instance.m_currentContainer != null || !IsStillCarried(player))
            {
                // Closing and then returning true lets vanilla draw the real container in this
                // same call.
                Close(__instance);
                return true;
            }
            __instance.m_takeAllButton.gameObject.SetActive(true);
            __instance.m_stackAllButton.gameObject.SetActive(true);
            __instance.m_container.gameObject.SetActive(true);
            // The grid draws the quiver's inventory, and the current drag item is passed through
            // as vanilla does.
            __instance.m_containerGrid.UpdateInventory(OpenContainer.Inventory, null, __instance.m_dragItem);
            __instance.m_containerName.text = Localization.instance.Localize(OpenItem.m_shared.m_name);
            // Runs once after Open: the scroll view and the hold timers are reset.
            if (__instance.m_firstContainerUpdate)
            {
                __instance.m_containerGrid.ResetView();
                __instance.m_firstContainerUpdate = false;
                __instance.m_containerHoldTime = 0f;
                __instance.m_containerHoldState = 0;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainerWeight))]
    private static class DrawQuiverWeight
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Overwrites vanilla's label with the quiver inventory's total weight rounded up, so
            // 12.3 shows as 13.
            if (OpenContainer != null) __instance.m_containerWeight.text = Mathf.CeilToInt(OpenContainer.Inventory.GetTotalWeight()).ToString();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsContainerOpen))]
    private static class ReportQuiverOpen
    {
        /// <summary>
        /// OR-ing in IsOpen makes anything asking whether a container is open count an open quiver
        /// as one.
        /// </summary>
        private static void Postfix(ref bool __result) => __result |= IsOpen;
    }

    /// take all and stack all work between the open quiver and the player's inventory
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    private static class TakeAllQuiverAmmo
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (OpenContainer == null) return true;
            // Vanilla is skipped whenever a quiver is open. During a teleport nothing moves at
            // all.
            if (Player.m_localPlayer.IsTeleporting()) return false;
            __instance.SetupDragItem(null, null, 1);
            // The player's inventory pulls everything out of the quiver. The result is then saved
            // back to the quiver.
            Player.m_localPlayer.GetInventory().MoveAll(OpenContainer.Inventory);
            OpenContainer.Save();
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    private static class StackAllQuiverAmmo
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (OpenContainer == null) return true;
            if (Player.m_localPlayer.IsTeleporting()) return false;
            __instance.SetupDragItem(null, null, 1);
            // Stacks the player's matching items onto stacks already in the quiver, then saves.
            OpenContainer.Inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
            OpenContainer.Save();
            return false;
        }
    }

    /// quick-move between the open quiver and the player's inventory
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class MoveQuiverAmmo
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only a quick-move (the Move modifier) of a real item with no drag in progress is
            // handled here. Everything else falls through to vanilla.
            if (OpenContainer == null || item == null || mod != InventoryGrid.Modifier.Move || __instance.m_dragGo != null) return true;
            var from = grid.GetInventory();
            var to = Player.m_localPlayer.GetInventory();
            // Items from any inventory other than the quiver or the player's own also pass
            // through.
            if (!ReferenceEquals(from, OpenContainer.Inventory) && !ReferenceEquals(from, to)) return true;
            // nowhere to put it
            if (ReferenceEquals(from, to) && !OpenContainer.CanAddItemManually(item)) return false;
            // The item is unequipped first, in either direction, before it changes inventory.
            Player.m_localPlayer.RemoveEquipAction(item);
            Player.m_localPlayer.UnequipItem(item);
            // Moves quiver to player, or otherwise player to quiver.
            if (ReferenceEquals(from, OpenContainer.Inventory)) to.MoveItemToThis(from, item);
            else OpenContainer.Inventory.MoveItemToThis(from, item);
            __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
            OpenContainer.Save();
            return false;
        }
    }

    /// drops onto a quiver, and swaps that would push something into one, are rejected
    /// when the quiver can't take the item
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class RestrictQuiverContents
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            var toInventory = __instance.GetInventory();
            // Moving an item within one inventory is just rearranging it and is always allowed.
            if (ReferenceEquals(toInventory, fromInventory)) return true;
            var to = QuiverFor(toInventory);
            // A drop into a quiver, whether it is open or behind the quiver bar, fails with
            // __result false when the quiver can't take the item.
            if (to != null && !to.CanAddItemManually(item))
            {
                __result = false;
                return false;
            }
            var from = QuiverFor(fromInventory);
            if (from == null) return true;
            var bumped = toInventory.GetItemAt(pos.x, pos.y);
            // Dropping onto an occupied slot swaps the items, which sends the bumped item back to
            // the source. If the source is a quiver, it must be able to take that item. For
            // example, dragging arrows out of the quiver onto a sword is refused if the quiver
            // can't hold the sword.
            if (bumped == null || ReferenceEquals(bumped, item) || from.CanAddItemManually(bumped)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class CloseQuiverContainer
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.Hide));
            // Open itself calls CloseContainer, so this prefix also runs during Open, before the
            // new quiver is set.
            yield return AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.CloseContainer));
        }

        private static void Prefix(InventoryGui __instance) => Close(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    private static class ResetQuiverContainer
    {
        /// <summary>
        /// Clears the quiver state without a gui when the local player is set, so a quiver from a
        /// previous character isn't left open. Its contents are still saved.
        /// </summary>
        private static void Prefix() => Close();
    }
}
