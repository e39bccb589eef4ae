/*
 * Builds and drives a quiver hotkey bar on the HUD. The bar is an InventoryGrid that mirrors the
 * player's quiver bar inventory and gives each slot a modifier+digit shortcut. CreateArrowBar
 * creates the grid and registers its UI group with InventoryGui. SetInventoryGridAndAddTexts runs
 * from the player update: it rebuilds shortcuts when the width or modifier changes, then refreshes
 * grid contents and binding labels. ProcessQuiverHotkeys uses the item behind each pressed
 * shortcut, and IsVisible caches the bar's active state so toggles only act on a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Util;
using ItemDataType = ItemDrop.ItemData.ItemType;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverDisplay;

[PublicAPI]
public class Quiver
{
	/// <summary>
	/// Maps slot index to shortcut, with one entry per slot of the width in use.
	/// </summary>
	public static readonly Dictionary<int, Quivershortcut> Shortcuts = new();
	/// <summary>
	/// Per-slot label found under each grid element's "binding" child; entries that have become
	/// null are looked up again.
	/// </summary>
	private static readonly Dictionary<int, TMP_Text> BindingTexts = new();
	/// <summary>
	/// Width the current Shortcuts were built for; -1 until the first build.
	/// </summary>
	private static int shortcutCount = -1;

	public const int DefaultSlotCount = 3;

	private const string BarName = "QuiverHotkeyBar";
	public static InventoryGrid? HotkeysGrid = null;
	public static RectTransform? HotkeysRect = null;
	public static bool IsVisible = false;
	/// <summary>
	/// Every IsQuiverHotkeyPressed call overwrites this with that slot's key-down state, whatever
	/// the modifier; ProcessQuiverHotkeys clears it first.
	/// </summary>
	public static bool IsWaitingKeyRelease = false;
	private static KeyCode shortcutModifier = 0;

	/// <summary>
	/// Drops references without destroying objects, so the next CreateArrowBar finds no prior grid
	/// to remove.
	/// </summary>
	public static void ResetQuiverUIState()
	{
		HotkeysGrid = null;
		HotkeysRect = null;
		BindingTexts.Clear();
		IsVisible = false;
	}

	[PublicAPI]
	public static void RegisterKeybinds()
	{
		KeyCode newModifier = BowsBeforeHoesPlugin.configHotkeysModifier.Value.MainKey;

		int width = Util.Functions.GetInvWidthToUse();

		// This runs every frame, so shortcuts are rebuilt only when the width or modifier differs
		// from the last build.
		if (width == shortcutCount && newModifier == shortcutModifier)
		{
			return;
		}

		shortcutCount = width;
		shortcutModifier = newModifier;

		Shortcuts.Clear();

		for (int i = 0; i < width; i++)
		{
			// Slot i gets digit (i+1)%10: slot 0 is Alpha1, slot 9 is Alpha0, and slot 10 wraps
			// back to Alpha1.
			Shortcuts[i] = new Quivershortcut(newModifier, KeyCode.Alpha0 + (i + 1) % 10);
		}
	}

    //---------------------------------------------
	// Key handling
    //---------------------------------------------
	public static void ProcessQuiverHotkeys()
	{
		// Cleared before polling; the checks below set it again if a key went down.
		IsWaitingKeyRelease = false;
		Player player = Player.m_localPlayer;
		if (player == null) return;

		int quiverWidth = Util.Functions.GetInvWidthToUse();

		for (int i = 0; i < quiverWidth; i++)
		{
			// An unpressed shortcut or empty slot yields null and is skipped, so every pressed
			// slot's item gets used.
			ItemDrop.ItemData? quiverItem = GetQuiverHotKeyItem(player, i);
			if (quiverItem == null)
				continue;

			player.UseQuiverItem(quiverItem, false);
		}
	}

	private static string GetBindingLabel(int index)
	{
		// A slot without a shortcut shows "??".
		if (!Shortcuts.TryGetValue(index, out var shortcut))
			return "??";

		string mod = shortcut.modifier.ToString();
		string key = shortcut.key.ToString();

		// For example, LeftControl with Alpha3 gives "Ctrl+3"; any other modifier keeps its enum
		// name.
		if (mod == "LeftControl") mod = "Ctrl";
		if (mod == "LeftShift") mod = "Shift";
		if (mod == "LeftAlt") mod = "Alt";

		key = key.Replace("Alpha", "");

		return mod + "+" + key;
	}

	public static bool IsQuiverHotkeyPressed(int index)
	{
		if (!Shortcuts.TryGetValue(index, out var shortcut))
			return false;
		// The assignment runs before the modifier test, so a digit pressed without the modifier
		// still sets IsWaitingKeyRelease while returning false.
		return (IsWaitingKeyRelease = Input.GetKeyDown(shortcut.key)) && Input.GetKey(shortcut.modifier);
	}

	public static ItemDrop.ItemData? GetQuiverHotKeyItem(Player player, int index)
	{
		// The item is only looked up after the press check succeeds.
		return !IsQuiverHotkeyPressed(index) ? null : player.GetQuiverBarItem(index);
	}

	//---------------------------------------------
	// UI Management
	//---------------------------------------------
	/// <summary>
    /// part of postfix that toggle, update or register hotkeys
    /// </summary>
	public static void ToggleQuiverVisUI()
	{
		if (HotkeysRect == null)
		{
			return;
		}

		// A null Hud instance counts as visible, because null != false is true.
		ToggleQuiverVisUI(Util.Functions.QuiverEquipped() && Hud.instance?.IsVisible() != false);
	}

	public static void ToggleQuiverVisUI(bool visible)
	{
		// Relies on IsVisible matching the bar's real state, so SetActive runs only on a change.
		if (HotkeysRect == null || visible == IsVisible)
			return;

		IsVisible = visible;
		HotkeysRect.gameObject.SetActive(IsVisible);
	}

	/// <summary>
	/// part of postfix that toggle, update or register hotkeys
	/// </summary>
	[PublicAPI]
	public static void SetInventoryGridAndAddTexts()
	{
		// Shortcuts are refreshed first so the labels in UpdateGrid read the current bindings.
		RegisterKeybinds();
		UpdateGrid();
	}

	public static void ClearBindings()
	{
		BindingTexts.Clear();
	}

	private static void UpdateGrid()
	{
		Player player = Player.m_localPlayer;
		InventoryGui inventoryGui = InventoryGui.instance;
		if (HotkeysGrid == null || player == null || inventoryGui == null)
			return;

		Inventory? quiver = player.GetQuiverBarInventory();
		if (quiver is null) return;

		HotkeysGrid.UpdateInventory(quiver, player, inventoryGui.m_dragItem);

		// Labels cover slots present in both the quiver and the built elements; width 5 with 3
		// elements gives 3.
		int activeCount = Mathf.Min(
			quiver.GetWidth(),
			HotkeysGrid.m_elements.Count
		);

		for (int i = 0; i < activeCount; i++)
		{
			// Missing or destroyed cached labels are looked up again, and elements without a
			// binding label are skipped.
			if (!BindingTexts.TryGetValue(i, out var text) ||
				text == null)
			{
				InventoryGrid.Element elem = HotkeysGrid.m_elements[i];
				Transform trans = elem.transform.Find("binding");

				var label = trans?.GetComponent<TMP_Text>();
				if (label == null) continue;

				label.alignment = TextAlignmentOptions.MidlineLeft;
				label.overflowMode = TextOverflowModes.Overflow;
				label.enableWordWrapping = false;
				label.fontSize = 15;

				BindingTexts[i] = text = label;
			}

			// Re-enabled on every pass in case something else turned the label off.
			text.enabled = true;
			text.gameObject.SetActive(true);

			string next = GetBindingLabel(i);

			// The text is assigned only when it differs.
			if (text.text != next)
			{
				text.text = next;
			}
		}
	}

	public static void CreateArrowBar(Hud? hud)
	{
		// Cached labels belong to the previous grid's elements, so they are dropped.
		ClearBindings();

		GameObject? rootObject = (hud ?? Hud.instance)?.m_rootObject;
		if (rootObject == null || InventoryGui.instance is null) return;

		// Width is 74 per slot plus 10; three slots give 232 by 90.
		Vector2 gridSize = new(74 * Util.Functions.GetInvWidthToUse() + 10, 90f);
		// HotkeysGrid is passed by ref so any earlier grid is removed and the reference replaced.
		HotkeysRect = CreateGameObject(ref HotkeysGrid, InventoryGui.instance, rootObject, BarName, gridSize);
		// The new bar takes the state IsVisible tracks, so a later toggle to that state can be skipped.
		HotkeysRect.gameObject.SetActive(IsVisible);
	}

	private static RectTransform CreateGameObject(ref InventoryGrid? grid, InventoryGui inventoryGui, GameObject parent, string name, Vector2 size)
	{
		// Remove prior group to avoid duplicates if any
		if (grid != null)
		{
			UIGroupHandler oldGroup = grid.m_uiGroup;
			// The old grid's UI group is taken out of InventoryGui's list before the grid is
			// destroyed.
			inventoryGui.m_uiGroups = inventoryGui.m_uiGroups.Where(group => group != oldGroup).ToArray();
			UnityEngine.Object.Destroy(grid.gameObject);
			grid = null;
		}

		GameObject gameObject = new GameObject(name, typeof(RectTransform));
		gameObject.transform.SetParent(parent.transform, false);
		grid = gameObject.AddComponent<InventoryGrid>();
		grid.name = name + "Grid";

		GameObject rootObj = new GameObject("Root", typeof(RectTransform));
		rootObj.transform.SetParent(gameObject.transform, false);
		// The element prefab and spacing come from the player inventory grid, so the slots match
		// it.
		grid.m_elementPrefab = inventoryGui.m_playerGrid.m_elementPrefab;
		grid.m_gridRoot = (RectTransform)rootObj.transform;
		// Zero anchors-to-one with zero offsets stretch the root over the whole bar.
		grid.m_gridRoot.anchorMin = Vector2.zero;
		grid.m_gridRoot.anchorMax = Vector2.one;
		grid.m_gridRoot.offsetMin = Vector2.zero;
		grid.m_gridRoot.offsetMax = Vector2.zero;

		grid.m_elementSpace = inventoryGui.m_playerGrid.m_elementSpace;
		grid.ResetView();
		grid.m_onSelected = OnSelected(inventoryGui);
		grid.m_onRightClick = OnRightClicked;
		// Enable drag & drop onto this grid
		grid.CanDropDragOntoItem = _ => true;
		// A priority-1 UI group with a placeholder SelectedFrame object for gamepad focus,
		// appended to InventoryGui's groups below.
		grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
		grid.m_uiGroup.m_groupPriority = 1;
		grid.m_uiGroup.m_active = true;
		grid.m_uiGroup.m_enableWhenActiveAndGamepad = new GameObject("SelectedFrame", typeof(RectTransform));

		inventoryGui.m_uiGroups = inventoryGui.m_uiGroups.Append(grid.m_uiGroup).ToArray();

		RectTransform win = (RectTransform)gameObject.transform;
		// The config scale is a percent: 80 gives 0.8.
		float scale = BowsBeforeHoesPlugin.configHotkeysScale.Value / 100f;
		win.localScale = new Vector3(scale, scale, scale);
		// Anchored and pivoted at bottom center, so the config offsets move the bar from there.
		win.anchorMin = new Vector2(0.5f, 0);
		win.anchorMax = new Vector2(0.5f, 0);
		win.pivot = new Vector2(0.5f, 0);
		win.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
		win.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
		win.anchoredPosition = new Vector2(BowsBeforeHoesPlugin.configHotkeysOffsetX.Value, BowsBeforeHoesPlugin.configHotkeysOffsetY.Value);
		return win;
	}

	private static Action<InventoryGrid, ItemDrop.ItemData?, Vector2i, InventoryGrid.Modifier> OnSelected(InventoryGui inventoryGui)
	{
		return (grid, item, pos, mod) =>
		{
			// Move-modifier clicks, empty slots and a missing local player are ignored; everything
			// else goes to the inventory's own selection handler.
			if (mod == InventoryGrid.Modifier.Move || item == null || Player.m_localPlayer == null) return;
			inventoryGui.OnSelectedItem(grid, item, pos, mod);
		};
	}

	private static void OnRightClicked(InventoryGrid grid, ItemDrop.ItemData? item, Vector2i pos)
	{
		// Right-clicking a filled slot uses that item.
		if (item != null)
			Player.m_localPlayer?.UseQuiverItem(item, true);
	}

	/// <summary>
    /// Postfix for XPortalUI.Show to hide quiver UI when the portal UI is shown
    /// </summary>
	public static void XPortalUI_Show_Postfix() => ToggleQuiverVisUI(false);
	/// <summary>
	/// Postfix for XPortalUI.Hide to show quiver UI when the portal UI is hidden
	/// </summary>
	public static void XPortalUI_Hide_Postfix() => ToggleQuiverVisUI(Util.Functions.QuiverEquipped());
}
