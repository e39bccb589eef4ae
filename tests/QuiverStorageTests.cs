/*
 * Checks how a quiver item holds its ammunition. Only ammo may be moved into it. Its contents are
 * written into the item's custom data under Key and survive a save and reload of the player, and
 * the stored grid grows with the quiver's quality. Data found under LegacyKey is moved to Key, and
 * a stored width shrinks only as far as the contents allow. Session.Start runs before each test,
 * and Reset from QuiverPlay runs both before and after it.
 */
using System;
using System.Linq;
using BowsBeforeHoes;
using UnityEngine;
using Xunit;
using static QuiverPlay;

public class QuiverStorageTests : IDisposable
{
    /// <summary>
    /// Custom-data key the quiver contents live under; the value starts with the grid's width and
    /// height, as in the 3;1; and 4;1; prefixes checked below.
    /// </summary>
    private const string Key = "BowsBeforeHoes.BowsBeforeHoes#BowsBeforeHoes.DummyItemDataThingy";
    /// <summary>
    /// Older storage key; Legacy writes contents here, and the test expects it to be gone once the
    /// quiver has been read.
    /// </summary>
    private const string LegacyKey = "org.bepinex.plugins.backpacks#BowsBeforeHoes.DummyItemDataThingy";

    public QuiverStorageTests()
    {
        Session.Start();
        Reset();
    }

    public void Dispose() => Reset();

    [Fact]
    public void AQuiverTakesOnlyAmmoAndKeepsItInTheItemThroughASaveAndLoad()
    {
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        ItemDrop.ItemData arrows = Give("ArrowWood", 50);
        ItemDrop.ItemData crystal = Give("Crystal", 5);
        UseOn(quiver);

        Click(Gui.m_playerGrid, arrows.m_gridPos, KeyCode.LeftControl);
        Click(Gui.m_playerGrid, crystal.m_gridPos, KeyCode.LeftControl);

        Assert.Equal(50, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(5, InBag("Crystal"));
        Assert.Equal("$msg_cantplace", MessageHud.instance.m_messages.Last().Text);
        // A level 1 leather quiver keeps a 3-wide, 1-high grid, so the stored value begins with
        // those two numbers.
        Assert.StartsWith("3;1;", quiver.m_customData[Key]);
        Assert.Equal(6f, quiver.GetWeight(), 3);

        var save = new ZPackage();
        Bag.Save(save);
        // Reloading from the package bytes rebuilds the bag, so the quiver found afterwards is a
        // new item whose arrows were read back from custom data.
        Player.m_localPlayer.Load(new ZPackage(save.GetArray()));
        ItemDrop.ItemData loaded = Bag.m_inventory.Single(i => i.m_shared.m_name == quiver.m_shared.m_name);
        Assert.NotSame(quiver, loaded);
        Assert.Equal(50, InQuiver(loaded, "Wood arrow"));
    }

    [Fact]
    public void TheSizeFollowsTheQuiverAndItsQualityAndShrinksOnlyWhenTheContentsFit()
    {
        ItemDrop.ItemData upgraded = Give("BBH_Leather_Quiver");
        UseOn(upgraded);
        Gui.m_craftUpgradeItem = upgraded;
        // Two upgrade crafts widen the stored grid from 3 columns to 4.
        Gui.DoCrafting(Player.m_localPlayer);
        Gui.DoCrafting(Player.m_localPlayer);
        Assert.StartsWith("4;1;", upgraded.m_customData[Key]);

        ItemDrop.ItemData full = Legacy("ArrowWood", "ArrowFlint", "ArrowIron", "ArrowSilver");
        ItemDrop.ItemData sparse = Legacy("ArrowWood", "ArrowFlint");
        // Reading the legacy value moves it to Key and removes LegacyKey; the old width of 5 is
        // kept in the string even though only two stacks are inside.
        Assert.False(sparse.m_customData.ContainsKey(LegacyKey));
        Assert.StartsWith("5;1;", sparse.m_customData[Key]);

        Player.m_localPlayer.EquipItem(full);
        // full still has a stack in column 4, so equipping keeps the width at 5 and leaves that
        // stack where it was.
        Assert.Equal(5, DummyItemDataThingy.Get(full)!.Inventory.m_width);
        Assert.Equal(new Vector2i(4, 0), DummyItemDataThingy.Get(full)!.Inventory.m_inventory.Last().m_gridPos);

        Player.m_localPlayer.EquipItem(sparse);
        Inventory stored = DummyItemDataThingy.Get(sparse)!.Inventory;
        // sparse uses only columns 0 and 1, so equipping shrinks it to the level 1 width of 3
        // without moving either stack.
        Assert.Equal(3, stored.m_width);
        Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(1, 0) }, stored.m_inventory.Select(i => i.m_gridPos));

        DummyItemDataThingy data = DummyItemDataThingy.Get(sparse)!;
        // A value whose height isn't a number doesn't load, and the two stacks already in the
        // inventory stay as they were.
        data.Value = "3;one;AAAA";
        data.Load();
        Assert.Equal(2, data.Inventory.m_inventory.Count);
    }

    // A leather quiver carrying contents saved by the older backpack storage, 5 wide, the last stack in the last slot.
    private static ItemDrop.ItemData Legacy(params string[] arrows)
    {
        var old = new Inventory("old", null, 5, 1);
        foreach (string arrow in arrows) old.AddItem(Prefab(arrow), 10);
        // Moves the last stack to column 4 so the saved grid needs all five columns.
        old.m_inventory.Last().m_gridPos = new Vector2i(4, 0);
        var pkg = new ZPackage();
        old.Save(pkg);
        var quiver = Prefab("BBH_Leather_Quiver").GetComponent<ItemDrop>().m_itemData.Clone();
        quiver.m_dropPrefab = Prefab("BBH_Leather_Quiver");
        // Legacy values are width;height; followed by the base64 of the saved inventory.
        quiver.m_customData[LegacyKey] = "5;1;" + Convert.ToBase64String(pkg.GetArray());
        Bag.AddItem(quiver);
        return quiver;
    }
}
