/*
 * Exercises the style feature end to end through the real game objects: applying and removing a
 * style by dropping an infusion onto a quiver in the inventory grid, showing the style on worn,
 * equipped and dropped gear, in tooltips and icons, and checking the infusion recipes and the icon
 * tinting done at the title screen. Each test starts a session, builds a known inventory, and
 * undoes what it changed in a finally block, so later tests see a clean player and unchanged
 * shared item data.
 */
using System;
using System.Linq;
using BowsBeforeHoes.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class StyleTests
{
    /// <summary>
    /// Unequips and empties the session player's bag before adding the items, because the tests
    /// read slots by position and rely on the items landing in the first row in the order given.
    /// </summary>
    private static Inventory Fresh(out Player player, params (string Name, int Amount)[] items)
    {
        player = Session.Start();
        player.UnequipAllItems();
        Inventory bag = player.GetInventory();
        bag.m_inventory.Clear();
        foreach ((string name, int amount) in items) bag.AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
        return bag;
    }

    // Left clicks on the bag's first row: the first picks an item up, the next drops it.
    private static void Click(params int[] slots)
    {
        foreach (int x in slots) InventoryGui.instance.m_playerGrid.OnLeftClick(new Vector2i(x, 0));
    }

    /// <summary>
    /// Text of the newest HUD message; Last throws if nothing has been shown yet.
    /// </summary>
    private static string Said => MessageHud.instance.m_messages.Last().Text;

    [Fact]
    public void AnInfusionDroppedOntoAQuiverGivesItsStyleAndIsUsedUp()
    {
        Inventory bag = Fresh(out Player player, ("BBH_Runed_Quiver", 1), ("BBH_InfusionStorm", 2), ("BBH_InfusionCleanse", 2));
        ItemDrop.ItemData quiver = bag.GetItemAt(0, 0);
        // Pressing and releasing the inventory key around a tick opens the inventory screen, which
        // the clicks below need because they go through its player grid.
        ZInput.Press("Inventory");
        Engine.Tick();
        ZInput.Release("Inventory");
        try
        {
            // Picks up the storm infusion stack in slot 1 and drops it on the quiver in slot 0;
            // the test expects variant 2 and one of the two infusions to be used up.
            Click(1, 0);
            Assert.Equal(2, quiver.m_variant);
            Assert.Equal(1, bag.CountItems("$item_bbh_infusion_storm"));
            Assert.Equal("Style applied", Said);
            // A second drop of the same infusion is refused, and Click(1) then puts the held stack
            // back in slot 1; the count still being 1 shows the refused drop used nothing.
            Click(1, 0);
            Assert.Equal("It already has that style", Said);
            Click(1);
            Assert.Equal(1, bag.CountItems("$item_bbh_infusion_storm"));

            // Dropping a cleanse resets the variant to 0; the refused second cleanse leaves one
            // cleanse in the bag, so only a cleanse that removed a style is used up.
            Click(2, 0);
            Assert.Equal(0, quiver.m_variant);
            Assert.Equal("Style taken off", Said);
            Click(2, 0);
            Assert.Equal("It has no style to take off", Said);
            Assert.Equal(1, bag.CountItems("$item_bbh_infusion_cleanse"));
        }
        finally
        {
            InventoryGui.instance.Hide();
            bag.m_inventory.Clear();
        }
    }

    [Fact]
    public void AStyledBowAndQuiverShowTheirStyleWornDroppedInTheTooltipAndByIcon()
    {
        Inventory bag = Fresh(out Player player, ("BBH_Eitr_Bow", 1), ("BBH_Frostbound_Quiver", 1));
        ItemDrop.ItemData bow = bag.GetItemAt(0, 0), quiver = bag.GetItemAt(1, 0);
        bow.m_variant = 1;
        quiver.m_variant = 3;
        ItemDrop dropped = null;
        try
        {
            // Hotbar slots 1 and 2 are the first two bag slots, so this equips the bow, then the
            // quiver; the run afterwards gives the equipped models time to be built.
            player.UseHotbarItem(1);
            player.UseHotbarItem(2);
            Engine.Run(1.1f);
            Assert.NotNull(player.m_visEquipment.m_leftItemInstance.transform.Find("body/BBH_StyleFx/sparks(Clone)"));
            Transform body = player.GetComponentInChildren<QuiverFiller>().transform.Find("attach(Clone)/body");
            Assert.NotNull(body.Find("BBH_StyleFx/sparks(Clone)"));
            // The style glow's push value is expected to be 0.01 divided by 0.95, compared to four
            // decimal places.
            Assert.Equal(0.01f / 0.95f, body.Find("BBH_StyleGlow").GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_VertPush"), 4);

            dropped = ItemDrop.DropItem(quiver, 1, new Vector3(0f, 0f, 40f), Quaternion.identity);
            Engine.Tick();
            Assert.NotNull(dropped.transform.Find("attach/body/BBH_StyleFx/sparks(Clone)"));

            // Variant 1 is expected to read as the blood style on the bow and variant 3 as primal
            // on the quiver, with the icon taken from the same index of m_icons.
            Assert.Contains("$bbh_quiver_style: <color=yellow>$bbh_style_blood</color>", bow.GetTooltip());
            Assert.Contains("$bbh_style_primal", quiver.GetTooltip());
            Assert.Same(quiver.m_shared.m_icons[3], quiver.GetIcon());
            bow.m_variant = 0;
            // Variant 7 has no icon in m_icons, and the test expects it to fall back to the first
            // icon, while variant 0 removes the style line from the tooltip.
            quiver.m_variant = 7;
            Assert.DoesNotContain("$bbh_quiver_style", bow.GetTooltip());
            Assert.Same(quiver.m_shared.m_icons[0], quiver.GetIcon());
        }
        finally
        {
            if (dropped != null) Object.Destroy(dropped.gameObject);
            player.UnequipAllItems();
            bag.m_inventory.Clear();
        }
    }

    [Fact]
    public void TheTitleScreenTintsOneIconPerStyleAndEveryInfusionHasARecipeAtItsMacesStation()
    {
        Session.Start();
        // Every infusion is expected to have exactly one recipe, at the mage table with station
        // level 2, costing one of its gem and three FlametalNew, in that order.
        foreach ((string infusion, string gem) in new[] { ("Blood", "GemstoneRed"), ("Storm", "GemstoneBlue"), ("Primal", "GemstoneGreen"), ("Cleanse", "Crystal") })
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "BBH_Infusion" + infusion);
            Assert.Equal("piece_magetable", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            Assert.Equal(new[] { $"{gem} 1", "FlametalNew 3" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));
        }

        ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab("BBH_Bonecrest_Quiver").GetComponent<ItemDrop>().m_itemData.m_shared;
        Sprite[] icons = shared.m_icons;
        // An 8 by 8 texture with one white pixel at (4, 4) makes the tint visible: pixels around
        // it show how far the coloured edge spreads.
        var texture = new Texture2D(8, 8);
        texture.SetPixel(4, 4, Color.white);
        texture.Apply();
        Sprite plain = Sprite.Create(texture, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        // The quiver starts with only the plain icon, so the four icons expected after the title
        // screen comes up must have been made from it, one per style after the plain one.
        shared.m_icons = new[] { plain };
        var title = new GameObject("StartGui");
        try
        {
            title.AddComponent<FejdStartup>();
            Engine.Tick();
            Assert.Equal(4, shared.m_icons.Length);
            Assert.Same(plain, shared.m_icons[0]);
            Texture2D blood = shared.m_icons[1].texture, storm = shared.m_icons[2].texture;
            Assert.True(blood.GetPixel(4, 4).r > blood.GetPixel(4, 4).g);
            // The tint alpha falls off with distance from the white pixel: one pixel away it is
            // 0.85 times 2/3, two pixels away 0.85 times 1/3, and at (7, 7) it is 0.
            Assert.Equal(new Color(1f, 0.3f, 0.25f, 0.85f * 2f / 3f), blood.GetPixel(5, 4));
            Assert.Equal(new Color(0.45f, 0.7f, 1f, 0.85f / 3f), storm.GetPixel(4, 6));
            Assert.Equal(0f, storm.GetPixel(7, 7).a);
        }
        finally
        {
            Object.Destroy(title);
            // Puts the prefab's own icons back, since the shared data is the same object every
            // later test reads.
            shared.m_icons = icons;
        }
    }
}
