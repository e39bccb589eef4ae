// What a player does with quivers in the inventory window, and putting the game back afterwards.
using System.Linq;
using UnityEngine;

internal static class QuiverPlay
{
    internal static InventoryGui Gui => InventoryGui.instance;

    internal static Inventory Bag => Player.m_localPlayer.GetInventory();

    internal static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

    /// <summary>Adds the items to the player's bag and returns the stack they went to.</summary>
    internal static ItemDrop.ItemData Give(string prefab, int amount = 1)
    {
        Bag.AddItem(Prefab(prefab), amount);
        return Bag.m_inventory.Last(i => i.m_dropPrefab.name == prefab);
    }

    internal static void Tap(string button)
    {
        ZInput.Press(button);
        Engine.Tick();
        ZInput.Release(button);
        Engine.Tick();
    }

    internal static InventoryGrid.Element Element(InventoryGrid grid, Vector2i pos) => grid.m_elements.First(e => e.m_pos == pos);

    /// <summary>Opens the inventory if needed, points at the item in the player grid and presses the use key.</summary>
    internal static void UseOn(ItemDrop.ItemData item)
    {
        if (!InventoryGui.IsVisible()) Tap("Inventory");
        Input.mousePosition = Element(Gui.m_playerGrid, item.m_gridPos).transform.position;
        Tap("Use");
    }

    /// <summary>A left click on a slot, with a modifier key held (Shift splits, Ctrl moves).</summary>
    internal static void Click(InventoryGrid grid, Vector2i pos, KeyCode held = KeyCode.None)
    {
        Input.SetKey(held, true);
        grid.OnLeftClick(pos);
        Input.SetKey(held, false);
        Engine.Tick();
    }

    // Counted by hand: the plug-in's count also takes in the worn quiver.
    internal static int InBag(string name) => Bag.m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    internal static int InQuiver(ItemDrop.ItemData quiver, string name) =>
        BowsBeforeHoes.DummyItemDataThingy.Get(quiver)!.Inventory.CountItems(name);

    /// <summary>Closes the window, takes everything off and empties the bag.</summary>
    internal static void Reset()
    {
        Gui.Hide();
        Gui.m_craftRecipe = null;
        Gui.m_craftUpgradeItem = null;
        Player.m_localPlayer.UnequipAllItems();
        Bag.m_inventory.Clear();
        Bag.Changed();
    }
}
