/*
 * Drives the quiver hotkey bar with simulated key presses, grid clicks, GUI scale changes and
 * config edits, then checks its slots, labels, layout and visibility. Most tests start a session,
 * strip the player and put on a quiver through Archer. Each test that changes a bar setting puts
 * it back before it ends. The Keys, Labels and Shown helpers read the bar through
 * Quiver.HotkeysGrid and Quiver.HotkeysRect. The plug-in rebuilds the bar when its inputs change,
 * so these are read again after every change and never kept across one.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BowsBeforeHoes;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.QuiverDisplay;
using TMPro;
using UnityEngine;
using xPortal;
using Xunit;

public class QuiverBarTests
{
    /// <summary>
    /// The four bar settings are reset to their defaults at the end of the layout test, so later
    /// tests see the default modifier, scale and offsets.
    /// </summary>
    private static readonly ConfigEntryBase[] BarSettings =
    {
        BowsBeforeHoesPlugin.configHotkeysModifier, BowsBeforeHoesPlugin.configHotkeysScale,
        BowsBeforeHoesPlugin.configHotkeysOffsetX, BowsBeforeHoesPlugin.configHotkeysOffsetY
    };

    /// <summary>
    /// Holds every key down for one tick so the game sees them pressed together. It then releases
    /// them and ticks again, so the next press starts with all keys up.
    /// </summary>
    private static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Engine.Tick();
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Engine.Tick();
    }

    /// <summary>
    /// Reads the text of each slot's child named binding, in grid order, so index 0 is the first
    /// column's hotkey label, such as Ctrl+1.
    /// </summary>
    private static string[] Labels() =>
        Quiver.HotkeysGrid!.m_elements.Select(e => e.transform.Find("binding").GetComponent<TMP_Text>().text).ToArray();

    /// <summary>
    /// The null check comes first because the rect is gone between one HUD and the next.
    /// activeInHierarchy is also false when a parent object is hidden.
    /// </summary>
    private static bool Shown => Quiver.HotkeysRect != null && Quiver.HotkeysRect.gameObject.activeInHierarchy;

    [Fact]
    public void AHotkeyPicksTheSlotsAmmoAndTheBarShowsIt()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        // A quality 1 leather quiver holds wood in its first stack and flint in its second, so bar
        // index 1 is the flint.
        Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("ArrowWood", 10), ("ArrowFlint", 20));
        ItemDrop.ItemData flint = player.GetQuiverBarItem(1);

        Keys(KeyCode.LeftControl, KeyCode.Alpha2);

        Assert.True(flint.m_equipped);
        Assert.True(Shown);
        InventoryGrid.Element slot = Quiver.HotkeysGrid!.m_elements[1];
        Assert.True(slot.m_equiped.enabled);
        Assert.Equal("20/100", slot.m_amount.text);
        Assert.Equal("Ctrl+2", Labels()[1]);
        Archer.Strip(player);
    }

    [Fact]
    public void TheBarHasASlotAndLabelPerColumnUnderTheHudAndIsRebuiltByTheGuiScaleAndItsSettings()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        // The scale is set and a tick runs, so the bar is built at 1.5 before any quiver is worn;
        // it stays hidden without a quiver.
        GuiScaler.m_guiScale = 1.5f;
        Engine.Tick();
        Assert.False(Shown);
        Assert.Same(Hud.instance.m_rootObject.transform, Quiver.HotkeysRect!.parent);
        Assert.Equal(new Vector2(232f, 90f), Quiver.HotkeysRect.sizeDelta);

        Archer.WearQuiver(player, "BBH_Frostbound_Quiver", 3);
        // A quality 3 Frostbound quiver gives ten columns, and the bar widens from 232 to 750
        // while its height stays 90.
        Assert.Equal(new Vector2(750f, 90f), Quiver.HotkeysRect.sizeDelta);
        Assert.Equal(new[] { "Ctrl+1", "Ctrl+2", "Ctrl+3", "Ctrl+4", "Ctrl+5", "Ctrl+6", "Ctrl+7", "Ctrl+8", "Ctrl+9", "Ctrl+0" }, Labels());

        RectTransform before = Quiver.HotkeysRect;
        BowsBeforeHoesPlugin.configHotkeysModifier.Value = new KeyboardShortcut(KeyCode.LeftAlt);
        BowsBeforeHoesPlugin.configHotkeysScale.Value = 50f;
        BowsBeforeHoesPlugin.configHotkeysOffsetX.Value = 20f;
        // Unity's == treats a destroyed object as null, so this passes only if the old rect was
        // destroyed and a new bar was built. Assert.Null would fail here, because the C# reference
        // itself is still set.
        Assert.True(before == null);
        Assert.Equal("Alt+1", Labels()[0]);
        // A scale setting of 50 becomes a local scale of 0.5. An X offset of 20 moves the bar to x
        // 20, while y stays at 150.
        Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), Quiver.HotkeysRect.localScale);
        Assert.Equal(new Vector2(20f, 150f), Quiver.HotkeysRect.anchoredPosition);

        before = Quiver.HotkeysRect;
        GuiScaler.m_guiScale = 1f;
        Engine.Tick();
        // A change to the GUI scale on its own also rebuilds the bar.
        Assert.True(before == null);
        foreach (ConfigEntryBase setting in BarSettings) setting.BoxedValue = setting.DefaultValue;
        Archer.Strip(player);
    }

    [Fact]
    public void HotkeysAndRightClicksToggleOneQuiverStackAsTheAmmoAndLeftClicksPickItUp()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        ItemDrop.ItemData bow = Archer.Add(player, "BowSpineSnap");
        ItemDrop.ItemData quiver = Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("ArrowWood", 10), ("ArrowFlint", 20));
        ItemDrop.ItemData own = Archer.Add(player, "ArrowWood", 5);
        player.EquipItem(own);
        ItemDrop.ItemData wood = player.GetQuiverBarItem(0), flint = player.GetQuiverBarItem(1);

        // Turning on a bar stack takes off the bag's own wood arrows and leaves m_ammoItem null.
        // It does not equip the bow.
        Keys(KeyCode.LeftControl, KeyCode.Alpha1);
        Assert.True(wood.m_equipped);
        Assert.False(own.m_equipped);
        Assert.Null(player.m_ammoItem);
        Assert.False(bow.m_equipped);
        // Picking a second index swaps which bar stack is on, and picking the same index again
        // turns it off.
        Keys(KeyCode.LeftControl, KeyCode.Alpha2);
        Assert.Equal((false, true), (wood.m_equipped, flint.m_equipped));
        Keys(KeyCode.LeftControl, KeyCode.Alpha2);
        Assert.False(flint.m_equipped);

        BowsBeforeHoesPlugin.configHotkeysModifier.Value = new KeyboardShortcut(KeyCode.LeftAlt);
        // With Alt as the modifier, Ctrl+1 no longer reaches the bar; the game's own hotbar
        // handles it and equips the bow instead.
        Keys(KeyCode.LeftControl, KeyCode.Alpha1);
        Assert.Equal((true, false), (bow.m_equipped, wood.m_equipped));
        BowsBeforeHoesPlugin.configHotkeysModifier.Value = new KeyboardShortcut(KeyCode.LeftControl);

        // Right clicks on the bar grid toggle a stack the same way hotkeys do, here the flint in
        // column 1.
        Quiver.HotkeysGrid!.OnRightClick(new Vector2i(1, 0));
        Assert.True(flint.m_equipped);
        Quiver.HotkeysGrid.OnRightClick(new Vector2i(1, 0));
        Assert.False(flint.m_equipped);
        // A left click lifts the wood stack as the drag item. The drag is then cleared so it does
        // not carry into the next steps.
        Quiver.HotkeysGrid.OnLeftClick(new Vector2i(0, 0));
        Assert.Same(wood, InventoryGui.instance.m_dragItem);
        InventoryGui.instance.SetupDragItem(null, null, 1);

        // Passing the bag's own arrows to UseQuiverItem leaves them off and keeps the same quiver
        // worn.
        player.UseQuiverItem(own, false);
        Assert.False(own.m_equipped);
        Assert.Same(quiver, player.GetQuiverItemData());
        // The quiver holds only two stacks, so indexes 2 and 3 give null.
        Assert.Null(player.GetQuiverBarItem(2));
        Assert.Null(player.GetQuiverBarItem(3));
        Archer.Strip(player);
        Assert.Null(player.GetQuiverBarInventory());
        Assert.Null(player.GetQuiverItemData());
    }

    [Fact]
    public void TheBarShowsWithAWornQuiverAndTheHudAndHidesForBuildingXPortalAndAHiddenHud()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        // xPortal is loaded only if it is not already registered. Start then runs again, so the
        // plug-in's start-up sees xPortal present.
        if (!Chainloader.PluginInfos.ContainsKey("xPortal"))
        {
            Chainloader.LoadPlugin(typeof(XPortalUI).Assembly);
            BowsBeforeHoesPlugin.Context.Start();
        }
        Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("ArrowWood", 10));
        Assert.True(Shown);

        // Entering place mode with a piece table hides the bar, and leaving place mode shows it
        // again.
        var hammer = new GameObject("Hammer").AddComponent<PieceTable>();
        player.SetPlaceMode(hammer);
        Assert.False(Shown);
        player.SetPlaceMode(null);
        Assert.True(Shown);
        Object.Destroy(hammer.gameObject);

        var portal = new XPortalUI();
        portal.Show();
        Assert.False(Shown);
        portal.Hide();
        Assert.True(Shown);

        // While the HUD is user-hidden, opening the inventory leaves the bar hidden. Unhiding the
        // HUD and closing the inventory brings the bar back.
        Hud.instance.m_userHidden = true;
        ZInput.Press("Inventory");
        Engine.Tick();
        ZInput.Release("Inventory");
        Assert.True(InventoryGui.IsVisible());
        Assert.False(Shown);
        Hud.instance.m_userHidden = false;
        ZInput.Press("Inventory");
        Engine.Tick();
        ZInput.Release("Inventory");
        Assert.False(InventoryGui.IsVisible());
        Assert.True(Shown);

        // Adding to the bar inventory updates the slot's amount text without a tick in between.
        player.GetQuiverBarInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowFlint"), 7);
        Assert.Equal("7/100", Quiver.HotkeysGrid!.m_elements[1].m_amount.text);

        player.UnequipItem(player.GetQuiverItemData());
        Assert.False(Shown);
        Archer.Strip(player);
    }

    [Fact]
    public void EachCharacterStartsWithoutTheLastHudsBar()
    {
        Session.Start();
        Transform gui = Hud.instance.transform.parent;
        // Destroying the HUD and then starting a character clears the bar reference, so no rect
        // from the old HUD remains.
        Object.Destroy(Hud.instance.gameObject);
        var menu = new GameObject("Menu").AddComponent<FejdStartup>();
        menu.OnCharacterStart();
        Object.Destroy(menu.gameObject);
        Assert.Null(Quiver.HotkeysRect);

        // A new Hud placed under the old HUD's parent builds a fresh bar under its own root.
        var hud = new GameObject("Hud");
        hud.transform.SetParent(gui, false);
        hud.AddComponent<Hud>();
        Assert.Same(Hud.instance.m_rootObject.transform, Quiver.HotkeysRect!.parent);
    }
}
