/*
 * Checks how ammo gets into a quiver: by dragging a stack onto the quiver's bag slot, by picking
 * up dropped arrows while a quiver is worn, and by crafting. Each test starts from the
 * constructor's Reset. Dispose turns AutofillQuiver back on because one test turns it off. The
 * Drop helper creates real item drops at the player's feet and runs the engine so the arrows are
 * picked up before counts are read.
 */
using System;
using BowsBeforeHoes;
using BowsBeforeHoes.QuiverDisplay;
using UnityEngine;
using Xunit;
using static BowsBeforeHoes.BowsBeforeHoesPlugin;
using static QuiverPlay;

public class QuiverFillingTests : IDisposable
{
    public QuiverFillingTests()
    {
        Session.Start();
        Reset();
    }

    public void Dispose()
    {
        AutofillQuiver.Value = Toggle.On;
        Reset();
    }

    [Fact]
    public void AmmoDroppedOnAQuiverGoesIntoIt()
    {
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        ItemDrop.ItemData arrows = Give("ArrowWood", 40);
        UseOn(quiver);

        // Shift splits the 40 in half, so 20 are dropped onto the quiver's slot and 20 stay in the
        // bag. After the drop, nothing is left being dragged.
        Click(Gui.m_playerGrid, arrows.m_gridPos, KeyCode.LeftShift);
        Click(Gui.m_playerGrid, quiver.m_gridPos);
        Assert.Equal(20, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(20, InBag("Wood arrow"));
        Assert.Null(Gui.m_dragGo);

        // Stored wood becomes 20 + 70 = 90, and flint and iron are at 100. The 10 split off from
        // the bag's 20 bring the wood to 100, and the bag keeps the other 10.
        Inventory stored = DummyItemDataThingy.Get(quiver)!.Inventory;
        stored.AddItem(Prefab("ArrowWood"), 70);
        stored.AddItem(Prefab("ArrowFlint"), 100);
        stored.AddItem(Prefab("ArrowIron"), 100);
        Click(Gui.m_playerGrid, arrows.m_gridPos, KeyCode.LeftShift);
        Click(Gui.m_playerGrid, quiver.m_gridPos);
        Assert.Equal(100, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(10, InBag("Wood arrow"));
    }

    [Fact]
    public void PickedUpAndCraftedAmmoGoesIntoTheWornQuiver()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        UseOn(quiver);
        // Reset closes the window opened above before the quiver is put back in the bag and worn.
        Reset();
        Bag.AddItem(quiver);
        player.EquipItem(quiver);
        // Crystals are added until AddItem fails, so the bag is full.
        while (Bag.AddItem(Prefab("Crystal"), 30)) { }

        // With no room in the bag, the picked-up arrows go into the worn quiver.
        Drop("ArrowBloodGold", 5);
        Assert.Equal(5, InQuiver(quiver, "Blood gold arrow"));

        Bag.RemoveItem("Crystal", 30);
        Give("ArrowWood", 100);
        // Once room is freed, the 6 picked-up wood arrows still go to the quiver and the bag's 100
        // are unchanged.
        Drop("ArrowWood", 6);
        Assert.Equal(6, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(100, InBag("Wood arrow"));

        Bag.RemoveItem("Crystal", 120);
        Give("ArrowWood", 10);
        // After more room is freed, the 5 wood arrows end up in the bag (100 + 10 + 5 = 115),
        // while the 5 flint arrows go to the quiver.
        Drop("ArrowWood", 5);
        Drop("ArrowFlint", 5);
        Assert.Equal(115, InBag("Wood arrow"));
        Assert.Equal(5, InQuiver(quiver, "Flint arrow"));

        // With autofill off, picked-up iron arrows stay in the bag.
        AutofillQuiver.Value = Toggle.Off;
        Drop("ArrowIron", 5);
        Assert.Equal(5, InBag("Iron arrow"));

        Give("FlametalNew");
        // Crafting still fills the quiver with autofill off. The earlier 5 plus the crafted arrows
        // make 25, and none reach the bag.
        Gui.m_craftRecipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_ArrowBloodGold");
        Gui.DoCrafting(player);
        Assert.Equal(25, InQuiver(quiver, "Blood gold arrow"));
        Assert.Equal(0, InBag("Blood gold arrow"));
    }

    [Fact]
    public void ANewQuiverTakesArrowsWornOrDroppedOnAndNoArrowIsLostOrCopied()
    {
        ItemDrop.ItemData worn = Give("BBH_Leather_Quiver"), quiver = Give("BBH_Runed_Quiver");
        Player.m_localPlayer.EquipItem(worn);
        // Wearing the leather quiver gives the bar three slots.
        Assert.Equal(3, Quiver.HotkeysGrid!.m_elements.Count);
        Drop("ArrowFlint", 5);
        Assert.Equal(5, InQuiver(worn, "Flint arrow"));

        Tap("Inventory");
        // Drops of 20 and then 95 wood all go into the unworn quiver, making 115, and leave no
        // zero-size stack behind.
        foreach (int amount in new[] { 20, 95 })
        {
            Click(Gui.m_playerGrid, Give("ArrowWood", amount).m_gridPos);
            Click(Gui.m_playerGrid, quiver.m_gridPos);
        }
        Assert.Equal(115, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(0, InBag("Wood arrow"));
        Assert.DoesNotContain(DummyItemDataThingy.Get(quiver)!.Inventory.m_inventory, i => i.m_stack == 0);

        UseOn(quiver);
        // Lifting a stored stack and dropping it on the quiver itself leaves the count at 115.
        Click(Gui.m_containerGrid, new Vector2i(1, 0));
        Click(Gui.m_playerGrid, quiver.m_gridPos);
        Assert.Equal(115, InQuiver(quiver, "Wood arrow"));
        Gui.CloseContainer();

        var chest = new GameObject("Chest").AddComponent<Container>();
        chest.GetInventory().AddItem(Prefab("ArrowWood"), 100);
        Gui.Show(chest);
        Engine.Tick();
        // Dropping the chest's 100 wood arrows takes 85 of them, bringing the quiver to 200 and
        // leaving 15 in the chest.
        Click(Gui.m_containerGrid, new Vector2i(0, 0));
        Click(Gui.m_playerGrid, quiver.m_gridPos);
        Assert.Equal(200, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(15, chest.GetInventory().CountItems("Wood arrow"));
        UnityEngine.Object.Destroy(chest.gameObject);
    }

    // Drops the arrows at the player's feet and waits until they can be picked up.
    private static void Drop(string prefab, int amount)
    {
        // The prefab's item data is cloned and its drop prefab set, so the dropped item is tied to
        // the named prefab.
        var item = Prefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = Prefab(prefab);
        ItemDrop.DropItem(item, amount, Player.m_localPlayer.transform.position, Quaternion.identity);
        Engine.Run(0.6f);
    }
}
