/*
 * Checks that a worn quiver works as the player's ammunition source. Archer prepares the player:
 * WearQuiver fills the quiver's own inventory through DummyItemDataThingy before equipping it.
 * Shoot draws and releases the attack and counts the projectiles it spawned. Strip empties the
 * player at the start and end of each test. The tests cover which stack a shot takes and the
 * refusal when no usable arrow is left. They also cover the bag counting, finding and removing
 * arrows held in the quiver alongside its own.
 */
using System.Linq;
using BowsBeforeHoes;
using BowsBeforeHoes.Extensions;
using UnityEngine;
using Xunit;

// What a player wears and does with a bow, for the quiver's tests.
internal static class Archer
{
    internal static ItemDrop.ItemData Add(Player player, string prefab, int amount = 1)
    {
        Inventory bag = player.GetInventory();
        bag.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
        // Returns the bag's last entry, which is the new item as long as the bag held no stack of
        // the same prefab to add onto.
        return bag.m_inventory.Last();
    }

    /// <summary>Puts the quiver in the bag, fills it one stack a column and wears it.</summary>
    internal static ItemDrop.ItemData WearQuiver(Player player, string prefab, int quality, params (string Prefab, int Amount)[] stacks)
    {
        ItemDrop.ItemData quiver = Add(player, prefab);
        quiver.m_quality = quality;
        Inventory inside = DummyItemDataThingy.Get(quiver, true)!.Inventory;
        // Each stack goes into the quiver's own inventory before the quiver is equipped, landing
        // in the next free column.
        foreach (var (ammo, amount) in stacks) inside.AddItem(ObjectDB.instance.GetItemPrefab(ammo), amount);
        player.EquipItem(quiver);
        return quiver;
    }

    /// <summary>Draws for a second and a half and lets go; returns the projectiles that flew, destroyed.</summary>
    internal static int Shoot()
    {
        // Projectiles already in the scene are recorded so that only the ones this shot spawned
        // are counted and destroyed.
        var before = Object.FindObjectsOfType<Projectile>().ToHashSet();
        ZInput.Press("Attack");
        Engine.Run(1.5f);
        ZInput.Release("Attack");
        Engine.Tick();
        var flown = Object.FindObjectsOfType<Projectile>().Where(p => !before.Contains(p)).ToList();
        flown.ForEach(p => Object.Destroy(p.gameObject));
        return flown.Count;
    }

    internal static void Strip(Player player)
    {
        player.UnequipAllItems();
        player.GetInventory().m_inventory.Clear();
    }
}

public class ShootingTests
{
    [Fact]
    public void ABowShotTakesAnArrowFromTheWornQuiver()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("ArrowWood", 10));
        player.EquipItem(Archer.Add(player, "BowSpineSnap"));

        Assert.Equal(1, Archer.Shoot());
        // The shot took its arrow from quiver column 0, leaving 10 - 1 = 9.
        Assert.Equal(9, player.GetQuiverBarItem(0).m_stack);
        Archer.Strip(player);
    }

    [Fact]
    public void AShotTakesTheEquippedQuiverStackElseTheLowestColumnOfItsTypeAndNoneIsRefused()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("EitrArrow", 10), ("ArrowFlint", 10), ("ArrowWood", 10));
        player.EquipItem(Archer.Add(player, "BowSpineSnap"));
        ItemDrop.ItemData eitr = player.GetQuiverBarItem(0), flint = player.GetQuiverBarItem(1), wood = player.GetQuiverBarItem(2);

        Archer.Shoot();
        // With nothing chosen, the lowest column this bow can use is taken: flint in column 1,
        // passing over the eitr arrows in column 0.
        Assert.Equal((10, 9, 10), (eitr.m_stack, flint.m_stack, wood.m_stack));

        // Choosing the wood stack makes it the bag's equipped ammo, so the next shot takes from
        // column 2 instead.
        player.UseQuiverItem(wood, false);
        Archer.Shoot();
        Assert.Equal((10, 9, 9), (eitr.m_stack, flint.m_stack, wood.m_stack));
        Assert.Same(wood, player.GetInventory().GetAmmoItem("$ammo_arrows"));

        // Only the eitr arrows remain, which this bow doesn't take, so no projectile flies and the
        // out-of-arrows message is shown.
        player.GetQuiverBarInventory().m_inventory.RemoveAll(i => i != eitr);
        MessageHud.instance.m_messages.Clear();
        Assert.Equal(0, Archer.Shoot());
        Assert.Contains(MessageHud.instance.m_messages, m => m.Text.Contains("$msg_outof $ammo_arrows"));
        Archer.Strip(player);
    }

    [Fact]
    public void TheBagCountsHoldsAndPaysWithTheQuiversArrows()
    {
        Player player = Session.Start();
        Archer.Strip(player);
        Archer.WearQuiver(player, "BBH_Leather_Quiver", 1, ("ArrowWood", 10));
        ItemDrop.ItemData own = Archer.Add(player, "ArrowWood", 5), worn = player.GetQuiverBarItem(0);
        Inventory bag = player.GetInventory();

        // Counting by name adds the 10 in the quiver to the 5 in the bag.
        Assert.Equal(15, bag.CountItems("Wood arrow"));
        Assert.True(bag.ContainsItem(worn));
        // Removing the worn stack by reference reaches into the quiver: 10 - 3 = 7, with the bag's
        // own 5 untouched.
        Assert.True(bag.RemoveItem(worn, 3));
        Assert.Equal((5, 7), (own.m_stack, worn.m_stack));

        // Removing by name takes from the bag's own stack first: 5 - 4 = 1.
        bag.RemoveItem("Wood arrow", 4);
        Assert.Equal((1, 7), (own.m_stack, worn.m_stack));
        // Of 3 more, the last 1 comes from the bag, which drops that stack, and 2 from the quiver:
        // 7 - 2 = 5.
        bag.RemoveItem("Wood arrow", 3);
        Assert.Equal(5, worn.m_stack);
        Assert.DoesNotContain(own, bag.m_inventory);
        Archer.Strip(player);
    }
}
