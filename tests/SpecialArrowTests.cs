using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BowsBeforeHoes;
using BowsBeforeHoes.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SpecialArrowTests : IDisposable
{
    private readonly Player me = Session.Start();
    private readonly List<GameObject> built = new();
    private readonly ItemDrop.ItemData bow;

    public SpecialArrowTests()
    {
        MessageHud.instance.m_messages.Clear();
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.On;
        me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BowSpineSnap"), 1);
        me.EquipItem(bow = me.GetInventory().GetAllItems().Last());
    }

    public void Dispose()
    {
        me.UnequipAllItems();
        me.GetInventory().m_inventory.Clear();
        bow.m_shared.m_damages = default;
        foreach (StatusEffect effect in me.GetSEMan().m_statusEffects.ToList())
            effect.Stop();
        me.GetSEMan().m_statusEffects.Clear();
        me.SetHealth(me.m_health);
        me.m_skills.m_levels.Clear();
        me.transform.position = Vector3.zero;
        me.transform.rotation = Quaternion.identity;
        ZoneSystem.instance.m_waterLevel = -10f;
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.5f;
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.Off;
        foreach (Transform t in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name.EndsWith("(Clone)") && t != me.transform))
            Object.Destroy(t.gameObject);
        built.ForEach(Object.Destroy);
        Engine.Tick();
    }

    // Draws the bow fully with one arrow of the kind, looses it at the point and runs a frame past
    // its landing; null if the bow wouldn't draw.
    private Projectile Shoot(string arrow, Vector3 at)
    {
        Inventory bag = me.GetInventory();
        bag.AddItem(ObjectDB.instance.GetItemPrefab(arrow), 1);
        me.EquipItem(bag.GetAllItems().First(i => i.m_dropPrefab.name == arrow));
        me.transform.rotation = Quaternion.LookRotation(at - me.transform.position - Vector3.up * 1.5f);
        ZInput.Press("Attack");
        Engine.Run(1.1f);
        ZInput.Release("Attack");
        Engine.Tick();
        Projectile shot = Object.FindObjectsOfType<Projectile>().LastOrDefault(p => p.m_owner == me && !p.m_didHit);
        while (shot && !shot.m_didHit)
            Engine.Tick();
        Engine.Tick();
        return shot;
    }

    private static Character Spawn(string name, Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(name), at, Quaternion.identity).GetComponent<Character>();

    private GameObject Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("box");
        box.transform.position = at;
        box.AddComponent<BoxCollider>().size = size;
        built.Add(box);
        return box;
    }

    private static Vector3 Center(Component c) => c.transform.position + Vector3.up;

    private static StatusEffect Effect(Character c, string name) => c.GetSEMan().GetStatusEffect(name.GetStableHashCode());

    private static int Shown(string text) => MessageHud.instance.m_messages.Count(m => m.Text.Contains(Localization.instance.Localize(text)));

    private static T[] Live<T>() where T : Object => Object.FindObjectsOfType<T>();

    private sealed class Stump : MonoBehaviour, IDestructible
    {
        public HitData Hit;

        public void Damage(HitData hit) => Hit = hit;
    }

    [Fact]
    public void ASignalArrowPingsRevealsAndLightsAFlareWhereItLandsAndLogsIt()
    {
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.Off;
        Shoot("SignalArrow", new Vector3(0f, 0f, 15f));
        Assert.Equal(15f, Chat.instance.m_pings.Last().z, 0.5f);
        Assert.True(Minimap.instance.IsExplored(new Vector3(35f, 0f, 15f)));
        Assert.NotNull(GameObject.Find("BBH_SignalFlare(Clone)").GetComponentInChildren<Light>());
        Assert.NotNull(GameObject.Find("vfx_arrowhit(Clone)"));
        Assert.Empty(MessageHud.instance.m_messages);

        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.On;
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Shoot("SignalArrow", new Vector3(0f, 0f, -15f)); }
        finally { Console.SetOut(console); }
        Assert.Contains("[ArrowTest] Signal: pinged and revealed 40 m around a spot 15 m away, flare lit", log.ToString());
        Assert.Equal(1, Shown("Signal: pinged"));

        // Only the local player's arrows do anything: one the dummy looses only lands.
        int pings = Chat.instance.m_pings.Count;
        GameObject arrow = Object.Instantiate(SpecialArrows.ProjectileOf(ObjectDB.instance.GetItemPrefab("SignalArrow")), new Vector3(0f, 2f, 5f), Quaternion.identity);
        arrow.GetComponent<Projectile>().Setup(Spawn("TrainingDummy", new Vector3(0f, 0f, 9f)), Vector3.down * 20f, -1f, null, null, null);
        Engine.Run(0.3f);
        Assert.Equal(pings, Chat.instance.m_pings.Count);
    }

    [Fact]
    public void TheEffectsAreAddedOnceAndTheArcheryTargetHandsBackEveryArrowNotSpentOnHit()
    {
        ObjectDB db = ObjectDB.instance;
        db.CopyOtherDB(db);
        foreach (string name in new[] { "Aegis", "AegisSpent", "Rimeward", "RimewardSpent", "Mending", "MendingSpent", "BulwarkSpent", "Pinned", "Poise" })
            Assert.Single(db.m_StatusEffects, e => e.name == "SE_BBH_" + name);
        Assert.Equal("SE_BBH_Pinned", db.GetItemPrefab("PinningArrow").GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect.name);
        Assert.Equal("Harpooned", db.GetItemPrefab("HarpoonArrow").GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect.name);

        Vector3 at = new(0f, 1.5f, 8f);
        Object.Instantiate(ZNetScene.instance.GetPrefab("piece_ArcheryTarget"), at, Quaternion.identity);
        Shoot("PinningArrow", at);
        Shoot("TorchArrow", at);
        Shoot("SignalArrow", at);
        Inventory bag = me.GetInventory();
        Assert.Equal(1, bag.CountItems("$item_pinningarrow"));
        Assert.Equal(1, bag.CountItems("$item_torcharrow"));
        Assert.Equal(0, bag.CountItems("$item_signalarrow"));
    }

    [Fact]
    public void ASnareArmsAfterASecondBlastsTheFirstEnemyNearAtOnceInWaterOrABodyAndThreeStayLive()
    {
        Character near = Spawn("TrainingDummy", new Vector3(2f, 0f, 10f));
        Projectile snare = Shoot("SnareArrow", new Vector3(0f, 0f, 10f));
        Engine.Run(0.5f);
        Assert.Equal(100f, near.GetHealth());
        Engine.Run(0.8f);
        Assert.Equal(30f, near.GetHealth());
        Assert.NotNull(Effect(near, "Burning"));
        Assert.False(snare);

        Character hit = Spawn("TrainingDummy", new Vector3(-4f, 0f, 12f));
        Shoot("SnareArrow", Center(hit));
        Assert.Equal(30f, hit.GetHealth());
        ZoneSystem.instance.m_waterLevel = 0.5f;
        Character swimmer = Spawn("TrainingDummy", new Vector3(1.5f, 0f, -6.7f));
        Shoot("SnareArrow", new Vector3(0f, 0f, -10f));
        Assert.Equal(30f, swimmer.GetHealth());
        ZoneSystem.instance.m_waterLevel = -10f;

        Projectile first = Shoot("SnareArrow", new Vector3(-15f, 0f, 5f));
        foreach (float z in new[] { 0f, -5f, -10f })
            Shoot("SnareArrow", new Vector3(-15f, 0f, z));
        Engine.Run(0.2f);
        Assert.False(first);
        Assert.Equal(3, Live<SnareShot>().Length);
    }

    [Fact]
    public void MendingAegisAndRimewardReachFriendsInTheBurstOnceAndAreRefusedUntilTheirSpentMarkerGoes()
    {
        Character wolf = Spawn("Wolf", new Vector3(2f, 0f, 2f));
        wolf.GetComponent<Tameable>().Tame();
        Character dummy = Spawn("TrainingDummy", new Vector3(-2f, 0f, 2f));
        Vector3 near = new(0f, 0f, 2f);
        me.SetHealth(50f);
        Shoot("MendingArrow", near);
        Assert.NotNull(Effect(wolf, "SE_BBH_Mending"));
        Assert.Null(Effect(dummy, "SE_BBH_Mending"));
        Engine.Run(4.5f);
        Assert.Equal(90f, me.GetHealth(), 1);
        Assert.NotNull(Effect(me, "SE_BBH_MendingSpent"));
        Shoot("MendingArrow", near);
        Assert.Null(Effect(me, "SE_BBH_Mending"));
        Assert.Equal(2, Shown("Blocked by Mending cooldown"));

        me.m_skills.m_levels[Skills.SkillType.Bows] = 20f;
        Shoot("AegisArrow", near);
        var aegis = (SE_Shield)Effect(me, "SE_BBH_Aegis");
        Assert.Equal(70f, aegis.m_totalAbsorbDamage);
        Assert.NotNull(Effect(wolf, "SE_BBH_Aegis"));
        Shoot("RimewardArrow", near);
        StatusEffect rimeward = Effect(me, "SE_BBH_Rimeward");
        Engine.Run(5f);
        Shoot("AegisArrow", near);
        Shoot("RimewardArrow", near);
        Assert.InRange(aegis.GetRemainingTime(), 0f, 23f);
        Assert.InRange(rimeward.GetRemainingTime(), 0f, 53f);

        me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_pierce = 100f } });
        me.GetSEMan().RemoveStatusEffect(rimeward.NameHash());
        Engine.Tick();
        Assert.NotNull(Effect(me, "SE_BBH_AegisSpent"));
        Assert.NotNull(Effect(me, "SE_BBH_RimewardSpent"));
        Shoot("AegisArrow", near);
        Shoot("RimewardArrow", near);
        Assert.Null(Effect(me, "SE_BBH_Aegis"));
        Assert.Null(Effect(me, "SE_BBH_Rimeward"));
    }

    [Fact]
    public void RiftBlinksTheShooterNearTheHitForEitrCoolsDownAndSaysWhyItRefuses()
    {
        me.m_maxEitr = 100f;
        me.AddEitr(100f);
        Shoot("RiftArrow", new Vector3(0f, 0f, 10f));
        Vector3 there = me.transform.position;
        Assert.InRange(there.z, 7f, 9.6f);
        Assert.Equal(80f, me.GetEitr());
        Refused(null, there + new Vector3(0f, 0f, 10f));
        Engine.Run(3f);

        Refused("$msg_bbh_rift_toofar", there + new Vector3(0f, 0f, 45f));
        me.m_maxCarryWeight = 0f;
        Refused("$msg_bbh_rift_encumbered", there + new Vector3(0f, 0f, 10f));
        me.m_maxCarryWeight = 300f;
        me.UseEitr(100f);
        Refused("$msg_bbh_rift_noeitr", there + new Vector3(0f, 0f, 10f));
        me.AddEitr(100f);
        Box(there + new Vector3(0f, 1f, 8f), new Vector3(4f, 0.2f, 4f));
        Refused("$msg_bbh_rift_blocked", there + new Vector3(0f, 0f, 10f));
        me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("OrbFrostFire"), 1);
        me.GetInventory().GetAllItems().Last().m_shared.m_teleportable = false;
        try { Refused("$msg_noteleport", there + new Vector3(0f, 0f, -10f)); }
        finally { me.GetInventory().GetAllItems().Last().m_shared.m_teleportable = true; }
        Box(new Vector3(0f, 3000.5f, 0f), new Vector3(40f, 1f, 40f));
        me.transform.position = new Vector3(0f, 3001f, 0f);
        Refused("$msg_bbh_rift_interior", new Vector3(0f, 3001f, 10f));
        me.m_maxEitr = 0f;
    }

    private void Refused(string message, Vector3 at)
    {
        Vector3 from = me.transform.position;
        float eitr = me.GetEitr();
        int center = MessageHud.instance.m_messages.Count(m => m.Type == MessageHud.MessageType.Center);
        Shoot("RiftArrow", at);
        Assert.Equal(from, me.transform.position);
        Assert.Equal(eitr, me.GetEitr());
        if (message == null)
            Assert.Equal(center, MessageHud.instance.m_messages.Count(m => m.Type == MessageHud.MessageType.Center));
        else
            Assert.Equal(1, Shown(message));
    }

    [Fact]
    public void BulwarkRaisesOneDomePerShooterThatGoesAfterItsTimeOrAbsorbTotalAndRecharges()
    {
        Shoot("BulwarkArrow", new Vector3(0f, 0f, 12f));
        ShieldGenerator first = Live<ShieldGenerator>().Single();
        Assert.Null(Shoot("BulwarkArrow", new Vector3(0f, 0f, -12f)));
        Assert.NotEqual(0, Shown("$msg_bbh_bulwark_recharging"));
        Assert.Contains(first, ShieldGenerator.m_instances);
        Engine.Run(30f);
        Assert.False(first);
        Assert.Equal(1, Shown("Bulwark: dome expired"));
        Engine.Run(30f);

        Shoot("BulwarkArrow", new Vector3(0f, 0f, -12f));
        ShieldGenerator second = Live<ShieldGenerator>().Single();
        me.GetSEMan().RemoveStatusEffect(SpecialArrows.BulwarkSpentHash);
        Shoot("BulwarkArrow", new Vector3(12f, 0f, 0f));
        Assert.False(second);
        ShieldGenerator third = Live<ShieldGenerator>().Single();
        Assert.Equal(12f, third.transform.position.x, 0.5f);

        GameObject stone = Object.Instantiate(ZNetScene.instance.GetPrefab("ArrowWood_projectile"), new Vector3(30f, 1f, 0f), Quaternion.identity);
        stone.GetComponent<Projectile>().Setup(Spawn("TrainingDummy", new Vector3(30f, 0f, 3f)), Vector3.left * 20f, -1f,
            new HitData { m_damage = new HitData.DamageTypes { m_pierce = 500f } }, null, null);
        Engine.Run(1.5f);
        Assert.False(third);
        Assert.Equal(1, Shown("Bulwark: dome broke"));
    }

    [Fact]
    public void SapperBlastsForChopAndPickaxeAndTarTarsEnemiesButPinsBossesMoreWeakly()
    {
        Stump stump = Box(new Vector3(1f, 0.5f, 10f), Vector3.one).AddComponent<Stump>();
        Shoot("SapperArrow", new Vector3(0f, 0f, 10f));
        Assert.Equal(40f, stump.Hit.m_damage.m_chop);
        Assert.Equal(60f, stump.Hit.m_damage.m_pickaxe);

        Character grunt = Spawn("TrainingDummy", new Vector3(1.5f, 0f, -10f));
        Character boss = Spawn("TrainingDummy", new Vector3(-1.5f, 0f, -10f));
        boss.m_boss = true;
        Shoot("TarArrow", new Vector3(0f, 0f, -10f));
        Assert.NotNull(Effect(grunt, "Tared"));
        Assert.Null(Effect(boss, "Tared"));
        Assert.Equal(-0.2f, ((SE_Stats)Effect(boss, "SE_BBH_Pinned")).m_speedModifier);
        Assert.Equal(1, Shown("Tar splash: Training dummy, Training dummy"));
    }

    [Fact]
    public void PinningSlowsABossLessThanOthersAndABowHitNeverHarpoonsABoss()
    {
        Character grunt = Spawn("TrainingDummy", new Vector3(3f, 0f, 10f));
        Character boss = Spawn("TrainingDummy", new Vector3(-3f, 0f, 10f));
        boss.m_boss = true;
        foreach ((Character target, float slow) in new[] { (grunt, -0.75f), (boss, -0.2f) })
        {
            Shoot("PinningArrow", Center(target));
            Assert.Equal(slow, ((SE_Stats)Effect(target, "SE_BBH_Pinned")).m_speedModifier);
            Shoot("HarpoonArrow", Center(target));
        }
        Assert.NotNull(Effect(grunt, "Harpooned"));
        Assert.Null(Effect(boss, "Harpooned"));
    }

    [Fact]
    public void GrappleHooksOnlyIntoStillSolidSurfacesThatDoNotBlockIt()
    {
        Shoot("GrappleArrow", new Vector3(0f, 0f, 10f));
        Assert.Same(me, Live<GrapplingPoint>().Single().m_owner);

        Shoot("GrappleArrow", Center(Spawn("TrainingDummy", new Vector3(0f, 0f, -10f))));
        GameObject crate = Box(new Vector3(10f, 1f, 0f), Vector3.one);
        crate.AddComponent<Rigidbody>();
        Shoot("GrappleArrow", crate.transform.position);
        ZoneSystem.instance.m_waterLevel = 0.5f;
        Shoot("GrappleArrow", new Vector3(0f, 0f, 10f));
        ZoneSystem.instance.m_waterLevel = -10f;
        Assert.Equal(3, Shown("Grapple: needs something solid that isn't moving"));

        GameObject wall = Box(new Vector3(-10f, 1f, 0f), Vector3.one);
        wall.AddComponent<GrapplingBlocker>();
        Shoot("GrappleArrow", wall.transform.position);
        Assert.Equal(1, Shown("Grapple: that surface has a GrapplingBlocker"));
        Assert.Single(Live<GrapplingPoint>());
    }

    [Fact]
    public void SpiritsScaleWithBowsAndTheMistTorchLightsOnlyOnACharacterOrAMovingBody()
    {
        me.m_skills.m_levels[Skills.SkillType.Bows] = 60f;
        Shoot("SpiritArrow", new Vector3(0f, 0f, 10f));
        Assert.Equal(2, GameObject.Find("Spirit(Clone)").GetComponent<Character>().m_level);

        Shoot("MistTorchArrow", new Vector3(0f, 0f, -10f));
        Assert.Null(GameObject.Find("BBH_MistTorchFlare(Clone)"));
        Shoot("MistTorchArrow", Center(Spawn("TrainingDummy", new Vector3(10f, 0f, 0f))));
        GameObject crate = Box(new Vector3(-10f, 1f, 0f), Vector3.one);
        crate.AddComponent<Rigidbody>();
        Shoot("MistTorchArrow", crate.transform.position);
        Assert.Equal(2, Live<Transform>().Count(t => t.name == "BBH_MistTorchFlare(Clone)"));
    }

    [Fact]
    public void HelpingArrowsDealNoDamageAndArrowsSpentOnHitNeverDrop()
    {
        bow.m_shared.m_damages.m_pierce = 10f;
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 1f;
        Character dummy = Spawn("TrainingDummy", new Vector3(0f, 0f, 10f));
        foreach (string arrow in new[] { "MendingArrow", "AegisArrow", "RimewardArrow", "GrappleArrow", "SpiritArrow", "SignalArrow" })
            Shoot(arrow, Center(dummy));
        Assert.Equal(90f, dummy.GetHealth());
        Shoot("PinningArrow", Center(dummy));
        Assert.Equal(80f, dummy.GetHealth());
        Assert.Equal("PinningArrow(Clone)", Live<ItemDrop>().Single().name);
    }
}
