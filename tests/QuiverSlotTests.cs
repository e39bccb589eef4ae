/*
 * Tests the quiver's equipment slot. It covers equipping and unequipping with hotbar number keys,
 * and the effect on weight, set counts and the worn model stored in the player's ZDO. It also
 * covers restoring the slot from a save, the per-player data in Functions.customSlotItemData, and
 * the extra slot added when the AzuEPI plug-in loads. Fresh starts a session, takes everything
 * off, empties the bag and adds one of each named item, and the tests then read those items from
 * row 0 in the order given. Press taps one key for a tick, and WornModel reads the ZDO value that
 * the tests compare with the prefab name's stable hash.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BowsBeforeHoes;
using BowsBeforeHoes.QuiverDisplay;
using BowsBeforeHoes.QuiverFunctionality;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class QuiverSlotTests
{
    private static Player Fresh(params string[] items)
    {
        Player player = Session.Start();
        player.UnequipAllItems();
        player.GetInventory().m_inventory.Clear();
        foreach (string item in items) player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
        return player;
    }

    private static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Tick();
        Input.SetKey(key, false);
        Engine.Tick();
    }

    /// <summary>
    /// Gives 0 when no quiver model is set, which the tests check after taking the quiver off.
    /// </summary>
    private static int WornModel(Player player) => player.m_nview.GetZDO().GetInt(QuiverVisual.ZdoQuiverItem);

    [Fact]
    public void EquippingASecondQuiverTakesOffTheFirst()
    {
        Player player = Fresh("BBH_Runed_Quiver", "BBH_Leather_Quiver");
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData runed = bag.GetItemAt(0, 0), leather = bag.GetItemAt(1, 0);
        // Twenty wood arrows and quality 3 are set on the leather quiver before either quiver is
        // worn, so the weight and width checks below include them.
        Inventory stored = DummyItemDataThingy.Get(leather, true).Inventory;
        stored.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20);
        leather.m_quality = 3;

        // Number key 1 uses the item in column 0 of the first row, which is the runed quiver.
        Press(KeyCode.Alpha1);
        Assert.Same(runed, player.GetEquippedQuiver());
        Assert.True(runed.m_equipped);
        // Using the second quiver moves the slot to it and takes the first one fully off.
        Press(KeyCode.Alpha2);

        Assert.Same(leather, player.GetEquippedQuiver());
        Assert.Null(player.GetQuiverSlot("BBH_Runed_Quiver"));
        Assert.False(runed.m_equipped);
        Assert.False(player.IsItemEquiped(runed));
        Assert.True(leather.m_equipped);
        Assert.True(player.IsItemEquiped(leather));
        // Equipment weight counts 1, while the leather quiver with its stored arrows weighs 3 and
        // the bag 4 in total.
        Assert.Equal(1f, player.GetEquipmentWeight());
        Assert.Equal(3f, leather.GetWeight(), 3);
        Assert.Equal(4f, bag.GetTotalWeight(), 3);
        // At quality 3, the stored inventory is four columns wide.
        Assert.Equal(4, stored.GetWidth());
        Assert.Equal("BBH_Leather_Quiver".GetStableHashCode(), WornModel(player));
        Assert.True(Quiver.IsVisible);

        player.UnequipItem(leather);
    }

    [Fact]
    public void UnequippingClearsOnlyTheSlotHoldingTheItemAndUnequipAllTakesOffTheQuiver()
    {
        Player player = Fresh("BBH_Runed_Quiver", "BBH_Runed_Quiver", "BBH_Eitr_Bow");
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData worn = bag.GetItemAt(0, 0), spare = bag.GetItemAt(1, 0), bow = bag.GetItemAt(2, 0);
        Press(KeyCode.Alpha1);

        // Unequipping the spare quiver, which is not in the slot, leaves the worn one in place.
        player.UnequipItem(spare);
        Assert.Same(worn, player.GetEquippedQuiver());
        Assert.True(Quiver.IsVisible);

        // Pressing 1 again takes the worn quiver off, sets the model value to 0 and hides the
        // quiver.
        Press(KeyCode.Alpha1);
        Assert.Null(player.GetEquippedQuiver());
        Assert.False(worn.m_equipped);
        Assert.False(player.IsItemEquiped(worn));
        Assert.Equal(0, WornModel(player));
        Assert.False(Quiver.IsVisible);

        Press(KeyCode.Alpha1);
        Press(KeyCode.Alpha3);
        // UnequipAllItems takes off the quiver along with the bow, bringing equipment weight to 0.
        player.UnequipAllItems();
        Assert.Null(player.GetEquippedQuiver());
        Assert.False(worn.m_equipped);
        Assert.False(bow.m_equipped);
        Assert.Equal(0f, player.GetEquipmentWeight());
    }

    [Fact]
    public void AWornQuiverCountsTowardsItsSetAndAnEmptySetNeverMatches()
    {
        Player player = Fresh("BBH_Ranger_Quiver");
        ItemDrop.ItemData quiver = player.GetInventory().GetItemAt(0, 0);
        try
        {
            // Only once the quiver is worn does it add to its set's count, which goes from 0 to 1.
            quiver.m_shared.m_setName = "bbh_rangers";
            Assert.Equal(0, player.GetSetCount("bbh_rangers"));
            Press(KeyCode.Alpha1);
            Assert.Equal(1, player.GetSetCount("bbh_rangers"));
            // An empty set name counts 0, even while the quiver carries that empty name.
            quiver.m_shared.m_setName = "";
            Assert.Equal(0, player.GetSetCount(""));
        }
        finally
        {
            // The set name is put back in the finally block so it does not outlive the test.
            quiver.m_shared.m_setName = "";
            player.UnequipItem(quiver);
        }
    }

    [Fact]
    public void LoadingASaveRestoresTheQuiverSlotFromTheEquippedFlags()
    {
        Player player = Fresh("BBH_Seeker_Quiver");
        Press(KeyCode.Alpha1);
        var save = new ZPackage();
        // The saved package holds the inventory, including the worn quiver's equipped flag, and
        // loading it has to rebuild the slot and the worn model from that flag.
        player.GetInventory().Save(save);

        player.Load(new ZPackage(save.GetArray()));

        ItemDrop.ItemData loaded = player.GetInventory().GetItemAt(0, 0);
        Assert.Same(loaded, player.GetEquippedQuiver());
        Assert.True(loaded.m_equipped);
        Assert.True(player.IsItemEquiped(loaded));
        Assert.Equal("BBH_Seeker_Quiver".GetStableHashCode(), WornModel(player));
        Assert.True(Quiver.IsVisible);
        player.UnequipItem(loaded);
    }

    [Fact]
    public void EveryPlayerGetsAnEmptySlotSetThatGoesWithIt()
    {
        Session.Start();
        // A player made from the scene's prefab gets an empty entry in customSlotItemData.
        var other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
        Assert.Empty(Functions.customSlotItemData[other]);

        // Destroying that player removes its entry.
        Object.Destroy(other.gameObject);
        Assert.DoesNotContain(other, Functions.customSlotItemData.Keys);
    }

    [Fact]
    public void WithTheInventoryModTheSceneAddsOneQuiverSlotTakingAQuiverOnlyWhileNoneIsWorn()
    {
        Player player = Fresh("BBH_Runed_Quiver", "BBH_Leather_Quiver", "ArrowWood");
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData runed = bag.GetItemAt(0, 0), leather = bag.GetItemAt(1, 0);
        // The slot count before loading marks where new slots start, so Skip finds them and the
        // finally block trims them off.
        int before = AzuEPI.API.Slots.Count;
        PluginInfo info = Assert.Single(Chainloader.LoadPlugin(typeof(AzuEPI.API).Assembly));
        try
        {
            // ZNetScene.Awake is invoked through reflection to rerun scene start-up now that
            // AzuEPI is loaded.
            AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(ZNetScene.instance, null);

            AzuEPI.API.Slot slot = Assert.Single(AzuEPI.API.Slots.Skip(before));
            Assert.Equal(Localization.instance.Localize("$bbh_slot_quiver"), slot.Name);
            Assert.Null(slot.GetItem(player));
            // The slot accepts a quiver but not the wood arrows in column 2.
            Assert.True(slot.IsValid(runed));
            Assert.False(slot.IsValid(bag.GetItemAt(2, 0)));

            Press(KeyCode.Alpha1);
            // Once a quiver is worn, the slot reports it and refuses the second quiver.
            Assert.Same(runed, slot.GetItem(player));
            Assert.False(slot.IsValid(leather));
        }
        finally
        {
            // Unregisters the plug-in, destroys its instance and removes the added slots, so later
            // tests see the state from before this test.
            Chainloader.PluginInfos.Remove(info.Metadata.GUID);
            Object.Destroy(info.Instance);
            AzuEPI.API.Slots.RemoveRange(before, AzuEPI.API.Slots.Count - before);
            player.UnequipItem(runed);
        }
    }
}
