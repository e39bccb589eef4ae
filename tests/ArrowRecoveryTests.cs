using BowsBeforeHoes;
using BowsBeforeHoes.Util;
using UnityEngine;
using Xunit;

public class ArrowRecoveryTests
{
    private static Projectile ProjectileOf(string arrow) =>
        ObjectDB.instance.GetItemPrefab(arrow).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();

    // Looses a full draw, lets it land and clears the arrows it dropped, returning how many.
    private static int Drops(string arrow)
    {
        Shooting.Loose(1.1f);
        Engine.Run(1f);
        return Shooting.Clear(arrow + "(Clone)");
    }

    [Fact]
    public void AVanillaArrowFliesOnItsOwnProjectileAndDropsWhereItHitsAtTheSpawnArrowChance()
    {
        Player player = Shooting.Ready(10f);
        Shooting.Give(player, "ArrowFlint", 10);
        Shooting.Give(player, "BowSpineSnap");
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 1f;
        Projectile shot = Shooting.Loose(1.1f);
        Assert.Equal("bow_projectile_flintarrow(Clone)", shot.name);
        Engine.Run(1f);
        Assert.Equal(1, Shooting.Clear("ArrowFlint(Clone)"));

        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0f;
        Assert.Equal(0, Drops("ArrowFlint"));
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.5f;
        Shooting.Ready();
    }

    [Fact]
    public void EveryArrowsChanceFollowsTheSettingSaveArrowsSpentOnHitAndTWProjectiles()
    {
        Session.Start();
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.8f;
        foreach (string arrow in new[] { "ArrowWood", "ArrowFlint", "FrostfireArrow", "ThunderbloodArrow" })
            Assert.Equal(0.8f, ProjectileOf(arrow).m_spawnOnHitChance);
        foreach (string arrow in new[] { "SignalArrow", "BulwarkArrow", "EitrArrow" })
            Assert.Equal(0f, ProjectileOf(arrow).m_spawnOnHitChance);
        Assert.Equal(0.3f, ProjectileOf("ArrowBlast_TW").m_spawnOnHitChance);
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.5f;
        Assert.Equal(0.5f, ProjectileOf("ArrowFlint").m_spawnOnHitChance);
    }

    [Fact]
    public void AnExplosiveTWArrowDropsItsArrowOnlyWhereItsGroundAndStaticRulesAndTheChanceAllow()
    {
        Projectile prefab = ProjectileOf("ArrowBlast_TW");
        Assert.NotNull(prefab.GetComponent<CustomProjectileBehaviour>());
        Player player = Shooting.Ready(10f);
        Shooting.Give(player, "ArrowBlast_TW", 10);
        Shooting.Give(player, "BowSpineSnap");
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 1f;
        Assert.Equal(1, Drops("ArrowBlast_TW"));

        player.transform.rotation = Quaternion.identity;
        Character dummy = Shooting.Dummy(8f);
        dummy.gameObject.AddComponent<Rigidbody>();
        prefab.m_groundHitOnly = true;
        Assert.Equal(0, Drops("ArrowBlast_TW"));
        prefab.m_groundHitOnly = false;
        prefab.m_staticHitOnly = true;
        Assert.Equal(0, Drops("ArrowBlast_TW"));
        prefab.m_staticHitOnly = false;
        Assert.Equal(1, Drops("ArrowBlast_TW"));
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0f;
        Assert.Equal(0, Drops("ArrowBlast_TW"));

        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.5f;
        Shooting.Clear("TrainingDummy(Clone)", "fx_siegebomb_explosion(Clone)");
        Shooting.Ready();
    }
}
