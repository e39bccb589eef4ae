/*
 * Checks how many arrows a shot leaves lying: the plug-in's spawn chance is written onto each
 * arrow's projectile prefab, and the tests fire full draws, let them land and count the dropped
 * arrow clones. Both tests end by setting the chance to 0.5 and calling Ready again.
 */
using BowsBeforeHoes;
using BowsBeforeHoes.Util;
using UnityEngine;
using Xunit;
using static Shooting;

public class ArrowRecoveryTests
{
    /// <summary>
    /// Follows the arrow item to its attack's projectile prefab, where the chance and the spawned
    /// item are read.
    /// </summary>
    private static Projectile ProjectileOf(string arrow) =>
        ObjectDB.instance.GetItemPrefab(arrow).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();

    /// <summary>
    /// Write-only: each assignment goes straight to the config entry, and the asserts after it read
    /// the new value off the projectiles with no other call in between.
    /// </summary>
    private static float Chance { set => BowsBeforeHoesPlugin.SpawnArrowChance.Value = value; }

    // Shoots a full draw, lets it land and clears and counts the arrows it dropped.
    private static int Drops(string arrow)
    {
        Loose(1.1f);
        Engine.Run(1f);
        return Clear(arrow + "(Clone)");
    }

    [Fact]
    public void VanillaArrowsGetOwnProjectilesAndArrowsDropAtTheChance()
    {
        Player player = Ready(10f);
        Give(player, "ArrowFlint", 10);
        Give(player, "BowSpineSnap");
        Chance = 1f;
        Assert.Equal("bow_projectile_flintarrow(Clone)", Loose(1.1f).name);
        Engine.Run(1f);
        Assert.Equal(1, Clear("ArrowFlint(Clone)"));

        GameObject flint = ObjectDB.instance.GetItemPrefab("ArrowFlint");
        GameObject lying = Object.Instantiate(flint);
        // A flint arrow lying in the world during the refresh must not become the spawned item;
        // m_spawnOnHit still points at the prefab.
        Functions.UpdateArrowChances(true);
        Assert.Same(flint, ProjectileOf("ArrowFlint").m_spawnOnHit);
        Object.Destroy(lying);

        Chance = 0.8f;
        foreach (string arrow in new[] { "ArrowWood", "FrostfireArrow" })
            Assert.Equal(0.8f, ProjectileOf(arrow).m_spawnOnHitChance);
        foreach (string arrow in new[] { "SignalArrow", "EitrArrow" })
            Assert.Equal(0f, ProjectileOf(arrow).m_spawnOnHitChance);
        // At a setting of 0.8 the explosive TW arrow keeps its own 0.3.
        Assert.Equal(0.3f, ProjectileOf("ArrowBlast_TW").m_spawnOnHitChance);

        Chance = 0f;
        Assert.Equal(0, Drops("ArrowFlint"));
        Chance = 0.5f;
        Ready();
    }

    [Fact]
    public void ExplosiveTWArrowsDropAsGroundAndStaticRulesAllow()
    {
        Player player = Ready(10f);
        Projectile prefab = ProjectileOf("ArrowBlast_TW");
        Give(player, "ArrowBlast_TW", 10);
        Give(player, "BowSpineSnap");
        Chance = 1f;
        Assert.Equal(1, Drops("ArrowBlast_TW"));

        player.transform.rotation = Quaternion.identity;
        // From here the shot hits a dummy with a Rigidbody: with either ground-only or static-only
        // on no arrow drops, with both off one does.
        Dummy().gameObject.AddComponent<Rigidbody>();
        prefab.m_groundHitOnly = true;
        Assert.Equal(0, Drops("ArrowBlast_TW"));
        prefab.m_groundHitOnly = false;
        prefab.m_staticHitOnly = true;
        Assert.Equal(0, Drops("ArrowBlast_TW"));
        prefab.m_staticHitOnly = false;
        Assert.Equal(1, Drops("ArrowBlast_TW"));

        Chance = 0.5f;
        Clear("TrainingDummy(Clone)", "fx_siegebomb_explosion(Clone)");
        Ready();
    }
}
