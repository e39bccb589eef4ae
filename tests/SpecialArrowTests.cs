/*
 * Checks the special arrows by actually shooting them. The constructor strips the player, turns
 * effect logging on and equips a bow. Shoot adds one arrow of the given kind, aims at a point,
 * draws, releases and steps frames until the arrow lands. Loose fires a projectile prefab from any
 * owner, and Shown counts the messages a test expects. Dispose puts back what the tests change:
 * bow damage, effects, health, skills, eitr, pose, water level and settings. It also destroys
 * top-level clones and the boxes built here.
 */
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
    /// <summary>
    /// Field initializers run before the constructor body, so the player already exists when the
    /// constructor strips it.
    /// </summary>
    private readonly Player me = Session.Start();
    private readonly List<GameObject> built = new();
    private readonly ItemDrop.ItemData bow;

    public SpecialArrowTests()
    {
        MessageHud.instance.m_messages.Clear();
        me.UnequipAllItems();
        me.GetInventory().m_inventory.Clear();
        // Logging is on so tests can count effect messages; one test turns it off to check that a
        // shot says nothing.
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.On;
        me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BowSpineSnap"), 1);
        // The bow is kept so Dispose can clear the damage one test gives it.
        me.EquipItem(bow = me.GetInventory().GetAllItems().Last());
    }

    public void Dispose()
    {
        me.UnequipAllItems();
        me.GetInventory().m_inventory.Clear();
        bow.m_shared.m_damages = default;
        me.GetSEMan().m_statusEffects.ToList().ForEach(e => e.Stop());
        me.GetSEMan().m_statusEffects.Clear();
        me.SetHealth(me.m_health);
        me.m_skills.m_levels.Clear();
        me.m_maxEitr = 0f;
        // With max eitr set to 0, spending 100 drains whatever the rift test left.
        me.UseEitr(100f);
        me.transform.position = Vector3.zero;
        me.transform.rotation = Quaternion.identity;
        // A level of -10 keeps the ground at height 0 dry; tests raise it to 0.5 to put their
        // landing points in water.
        ZoneSystem.instance.m_waterLevel = -10f;
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 0.5f;
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.Off;
        // Only parentless clones other than the player are destroyed; children go with their
        // roots.
        foreach (Transform t in Live<Transform>().Where(t => t.parent == null && t.name.EndsWith("(Clone)") && t != me.transform))
            Object.Destroy(t.gameObject);
        built.ForEach(Object.Destroy);
        // Object.Destroy takes effect at the end of a frame, so one tick clears everything before
        // the next test.
        Engine.Tick();
    }

    // Draws the bow fully with one arrow of the kind, looses it at the point and runs a frame past
    // its landing; null if the bow wouldn't draw.
    private Projectile Shoot(string arrow, Vector3 at)
    {
        Inventory bag = me.GetInventory();
        bag.AddItem(ObjectDB.instance.GetItemPrefab(arrow), 1);
        me.EquipItem(bag.GetAllItems().First(i => i.m_dropPrefab.name == arrow));
        // The direction runs from a point 1.5 m above the player's feet to the target, so the
        // arrow heads straight for it.
        me.transform.rotation = Quaternion.LookRotation(at - me.transform.position - Vector3.up * 1.5f);
        ZInput.Press("Attack");
        Engine.Run(1.1f);
        ZInput.Release("Attack");
        Engine.Tick();
        // The newest projectile of this player that hasn't hit yet is the one just loosed.
        Projectile shot = Live<Projectile>().LastOrDefault(p => p.m_owner == me && !p.m_didHit);
        // Unity's bool conversion turns false once the projectile is destroyed, which also ends
        // the wait.
        while (shot && !shot.m_didHit)
            Engine.Tick();
        Engine.Tick();
        return shot;
    }

    private static Vector3 At(float x, float z) => new(x, 0f, z);

    private static Character Spawn(string name, Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(name), at, Quaternion.identity).GetComponent<Character>();

    private static Character Dummy(float x, float z, bool boss = false)
    {
        Character dummy = Spawn("TrainingDummy", At(x, z));
        dummy.m_boss = boss;
        return dummy;
    }

    private GameObject Box(Vector3 at, Vector3 size, bool moving = false)
    {
        var box = new GameObject("box");
        box.transform.position = at;
        box.AddComponent<BoxCollider>().size = size;
        if (moving)
            box.AddComponent<Rigidbody>();
        built.Add(box);
        return box;
    }

    private static Vector3 Center(Component c) => c.transform.position + Vector3.up;

    /// <summary>
    /// Looks an effect up by the stable hash of its name, so both game effects like Burning and the
    /// SE_BBH_ effects can be found.
    /// </summary>
    private static StatusEffect Effect(Character c, string name) => c.GetSEMan().GetStatusEffect(name.GetStableHashCode());

    /// <summary>
    /// Localizes before matching, so both $ tokens and plain text can be passed.
    /// </summary>
    private static int Shown(string text) => MessageHud.instance.m_messages.Count(m => m.Text.Contains(Localization.instance.Localize(text)));

    private static T[] Live<T>() where T : Object => Object.FindObjectsOfType<T>();

    private static void Loose(GameObject projectile, Character owner, Vector3 from, Vector3 velocity, float damage)
    {
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = damage } };
        // Spawns the projectile with only a pierce hit and lets it fly for 1.5 s, so its landing
        // runs without any bow or player.
        Object.Instantiate(projectile, from, Quaternion.identity).GetComponent<Projectile>().Setup(owner, velocity, -1f, hit, null, null);
        Engine.Run(1.5f);
    }

    /// <summary>
    /// Keeps the last hit it takes so a test can read the damage types an arrow dealt.
    /// </summary>
    private sealed class Stump : MonoBehaviour, IDestructible
    {
        public HitData Hit;

        public void Damage(HitData hit) => Hit = hit;
    }

    [Fact]
    public void ASignalArrowPingsRevealsAndLightsAFlareWhereItLands()
    {
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.Off;
        Shoot("SignalArrow", At(0f, 15f));
        // The ping is placed where the arrow came down, 15 m ahead along z.
        Assert.Equal(15f, Chat.instance.m_pings.Last().z, 0.5f);
        // A point 35 m to the side of the landing lies inside the 40 m reveal radius.
        Assert.True(Minimap.instance.IsExplored(At(35f, 15f)));
        Assert.NotNull(GameObject.Find("BBH_SignalFlare(Clone)").GetComponentInChildren<Light>());
        Assert.NotNull(GameObject.Find("vfx_arrowhit(Clone)"));
        Assert.Empty(MessageHud.instance.m_messages);

        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.On;
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Console output is captured to read the [ArrowTest] log line, and it is restored even if
        // the shot throws.
        Console.SetOut(log);
        try { Shoot("SignalArrow", At(0f, -15f)); }
        finally { Console.SetOut(console); }
        Assert.Contains("[ArrowTest] Signal: pinged and revealed 40 m around a spot 15 m away, flare lit", log.ToString());
        Assert.Equal(1, Shown("Signal: pinged"));

        int pings = Chat.instance.m_pings.Count;
        // Loosed with a dummy as its owner instead of the player, the signal arrow adds no ping.
        Loose(SpecialArrows.ProjectileOf(ObjectDB.instance.GetItemPrefab("SignalArrow")), Dummy(0f, 9f), new Vector3(0f, 2f, 5f), Vector3.down * 20f, 0f);
        Assert.Equal(pings, Chat.instance.m_pings.Count);
    }

    [Fact]
    public void EffectsAreAddedOnceAndTheTargetReturnsArrowsNotSpent()
    {
        ObjectDB db = ObjectDB.instance;
        // Copying the database onto itself checks that registering again doesn't duplicate the
        // plug-in's status effects.
        db.CopyOtherDB(db);
        foreach (string name in new[] { "Aegis", "AegisSpent", "Rimeward", "RimewardSpent", "Mending", "MendingSpent", "BulwarkSpent", "Pinned", "Poise" })
            Assert.Single(db.m_StatusEffects, e => e.name == "SE_BBH_" + name);

        Vector3 target = new(0f, 1.5f, 8f);
        Object.Instantiate(ZNetScene.instance.GetPrefab("piece_ArcheryTarget"), target, Quaternion.identity);
        foreach (string arrow in new[] { "PinningArrow", "TorchArrow", "SignalArrow" })
            Shoot(arrow, target);
        // Skip(1) passes over the bow; the pinning and torch arrows come back from the target, but
        // the signal arrow does not.
        Assert.Equal(new[] { "$item_pinningarrow", "$item_torcharrow" }, me.GetInventory().GetAllItems().Skip(1).Select(i => i.m_shared.m_name));
    }

    [Fact]
    public void SnaresArmThenBlastAnEnemyAtOnceInWaterOrABodyThreeLive()
    {
        Character near = Dummy(2f, 10f);
        Projectile snare = Shoot("SnareArrow", At(0f, 10f));
        // At 0.5 s the snare is still arming and the dummy 2 m away is untouched; by 1.3 s it has
        // gone off, leaving the dummy at 30, burning, and the snare gone.
        Engine.Run(0.5f);
        Assert.Equal(100f, near.GetHealth());
        Engine.Run(0.8f);
        Assert.Equal(30f, near.GetHealth());
        Assert.NotNull(Effect(near, "Burning"));
        Assert.False(snare);

        Character hit = Dummy(-4f, 12f);
        // A snare that strikes a body goes off at once.
        Shoot("SnareArrow", Center(hit));
        Assert.Equal(30f, hit.GetHealth());
        ZoneSystem.instance.m_waterLevel = 0.5f;
        // Water at 0.5 covers the landing spot, and the snare still goes off and hurts the nearby
        // dummy.
        Character swimmer = Dummy(1.5f, -6.7f);
        Shoot("SnareArrow", At(0f, -10f));
        Assert.Equal(30f, swimmer.GetHealth());
        ZoneSystem.instance.m_waterLevel = -10f;

        // After four snares only three remain: the first is gone once the fourth is set.
        Projectile first = Shoot("SnareArrow", At(-15f, 5f));
        foreach (float z in new[] { 0f, -5f, -10f })
            Shoot("SnareArrow", At(-15f, z));
        Engine.Run(0.2f);
        Assert.False(first);
        Assert.Equal(3, Live<SnareShot>().Length);
    }

    [Fact]
    public void FriendlyBurstsDoNotRestartAndWaitForTheirSpentMarker()
    {
        Character wolf = Spawn("Wolf", At(2f, 2f));
        // Once tamed, the wolf counts as friendly and the training dummy doesn't, so only the wolf
        // shares the mending burst.
        wolf.GetComponent<Tameable>().Tame();
        Character dummy = Dummy(-2f, 2f);
        Vector3 near = At(0f, 2f);
        me.SetHealth(50f);
        Shoot("MendingArrow", near);
        Assert.NotNull(Effect(wolf, "SE_BBH_Mending"));
        Assert.Null(Effect(dummy, "SE_BBH_Mending"));
        // After 4.5 s the player has healed from 50 to 90 and carries the spent marker.
        Engine.Run(4.5f);
        Assert.Equal(90f, me.GetHealth(), 1);
        Assert.NotNull(Effect(me, "SE_BBH_MendingSpent"));
        // While the spent marker is on, a new burst doesn't start, and the cooldown message is
        // shown twice for this shot.
        Shoot("MendingArrow", near);
        Assert.Null(Effect(me, "SE_BBH_Mending"));
        Assert.Equal(2, Shown("Blocked by Mending cooldown"));

        // At a Bows skill of 20, the Aegis shield absorbs 70 damage.
        me.m_skills.m_levels[Skills.SkillType.Bows] = 20f;
        Shoot("AegisArrow", near);
        var aegis = (SE_Shield)Effect(me, "SE_BBH_Aegis");
        Assert.Equal(70f, aegis.m_totalAbsorbDamage);
        Assert.NotNull(Effect(wolf, "SE_BBH_Aegis"));
        Shoot("RimewardArrow", near);
        StatusEffect rimeward = Effect(me, "SE_BBH_Rimeward");
        Engine.Run(5f);
        // Shooting again 5 s later doesn't restart either effect, so their remaining times stay
        // below 23 s and 53 s.
        Shoot("AegisArrow", near);
        Shoot("RimewardArrow", near);
        Assert.InRange(aegis.GetRemainingTime(), 0f, 23f);
        Assert.InRange(rimeward.GetRemainingTime(), 0f, 53f);

        // A 100 pierce hit ends Aegis and removing Rimeward ends it early; each leaves a spent
        // marker that keeps a new cast from starting.
        me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_pierce = 100f } });
        me.GetSEMan().RemoveStatusEffect(rimeward.NameHash());
        Engine.Tick();
        Shoot("AegisArrow", near);
        Shoot("RimewardArrow", near);
        foreach (string name in new[] { "Aegis", "Rimeward" })
        {
            Assert.NotNull(Effect(me, $"SE_BBH_{name}Spent"));
            Assert.Null(Effect(me, $"SE_BBH_{name}"));
        }
    }

    [Fact]
    public void RiftBlinksForEitrCoolsDownAndSaysWhyItRefuses()
    {
        me.m_maxEitr = 100f;
        me.AddEitr(100f);
        Shoot("RiftArrow", At(0f, 10f));
        // A blink towards a point 10 m away lands the player between 7 and 9.6 m along z and costs
        // 20 of the 100 eitr.
        Assert.InRange(me.transform.position.z, 7f, 9.6f);
        Assert.Equal(80f, me.GetEitr());
        me.transform.position = Vector3.zero;
        // A second rift right after the first moves nothing, costs nothing and shows no center
        // message; 3 s then pass before the next checks.
        Refused(null, At(0f, 10f));
        Engine.Run(3f);

        // A point 45 m away is too far for a rift.
        Refused("$msg_bbh_rift_toofar", At(0f, 45f));
        me.m_maxCarryWeight = 0f;
        Refused("$msg_bbh_rift_encumbered", At(0f, 10f));
        me.m_maxCarryWeight = 300f;
        me.UseEitr(100f);
        Refused("$msg_bbh_rift_noeitr", At(0f, 10f));
        me.AddEitr(100f);
        // A slab 1 m up over the landing spot leaves no room to arrive there.
        Box(new Vector3(0f, 1f, 8f), new Vector3(4f, 0.2f, 4f));
        Refused("$msg_bbh_rift_blocked", At(0f, 10f));
        me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("OrbFrostFire"), 1);
        ItemDrop.ItemData.SharedData orb = me.GetInventory().GetAllItems().Last().m_shared;
        // A non-teleportable item in the bag blocks the rift with the game's own teleport message.
        orb.m_teleportable = false;
        try { Refused("$msg_noteleport", At(0f, -10f)); }
        finally { orb.m_teleportable = true; }
        // A slab at 3000 m with the player standing on it makes the rift refuse with its interior
        // message.
        Box(new Vector3(0f, 3000.5f, 0f), new Vector3(40f, 1f, 40f));
        me.transform.position = new Vector3(0f, 3001f, 0f);
        Refused("$msg_bbh_rift_interior", new Vector3(0f, 3001f, 10f));
    }

    // A rift shot that leaves the shooter and their eitr as they were, saying why (or nothing).
    private void Refused(string message, Vector3 at)
    {
        Vector3 from = me.transform.position;
        float eitr = me.GetEitr();
        int said = MessageHud.instance.m_messages.Count;
        Shoot("RiftArrow", at);
        Assert.Equal(from, me.transform.position);
        Assert.Equal(eitr, me.GetEitr());
        // Counts only the center-screen messages added during this shot: one when a reason is
        // given, none when it isn't.
        Assert.Equal(message == null ? 0 : 1, MessageHud.instance.m_messages.Skip(said).Count(m => m.Type == MessageHud.MessageType.Center));
        if (message != null)
            Assert.Equal(1, Shown(message));
    }

    [Fact]
    public void BulwarkDomeIsOnePerShooterEndsAndRecharges()
    {
        Shoot("BulwarkArrow", At(0f, 12f));
        ShieldGenerator first = Live<ShieldGenerator>().Single();
        // While the first dome stands, the same shooter's next bulwark shot doesn't fire, so Shoot
        // returns null.
        Assert.Null(Shoot("BulwarkArrow", At(0f, -12f)));
        Assert.NotEqual(0, Shown("$msg_bbh_bulwark_recharging"));
        // After 30 s the first dome has expired; another 30 s pass before the next dome is tried.
        Engine.Run(30f);
        Assert.False(first);
        Assert.Equal(1, Shown("Bulwark: dome expired"));
        Engine.Run(30f);

        Shoot("BulwarkArrow", At(0f, -12f));
        ShieldGenerator second = Live<ShieldGenerator>().Single();
        // With the recharge marker removed, a new dome can be cast while the second stands, and
        // the new one takes its place.
        me.GetSEMan().RemoveStatusEffect(SpecialArrows.BulwarkSpentHash);
        Shoot("BulwarkArrow", At(12f, 0f));
        Assert.False(second);
        ShieldGenerator third = Live<ShieldGenerator>().Single();

        // A 500 pierce arrow fired by a dummy towards the third dome breaks it.
        Loose(ZNetScene.instance.GetPrefab("ArrowWood_projectile"), Dummy(30f, 3f), new Vector3(30f, 1f, 0f), Vector3.left * 20f, 500f);
        Assert.False(third);
        Assert.Equal(1, Shown("Bulwark: dome broke"));
    }

    [Fact]
    public void BossesAreTarredAsPinnedPinnedLessAndNeverHarpooned()
    {
        Character grunt = Dummy(1.5f, -10f);
        Character boss = Dummy(-1.5f, -10f, true);
        // The tar splash lands between the two dummies: the grunt gets Tared and the boss gets
        // Pinned instead.
        Shoot("TarArrow", At(0f, -10f));
        Assert.NotNull(Effect(grunt, "Tared"));
        Assert.Null(Effect(boss, "Tared"));
        Assert.NotNull(Effect(boss, "SE_BBH_Pinned"));
        Assert.Equal(1, Shown("Tar splash: Training dummy, Training dummy"));

        grunt = Dummy(3f, 10f);
        boss = Dummy(-3f, 10f, true);
        // Pinning slows a grunt by 75% but a boss by only 20%, and the harpoon takes hold of the
        // grunt only.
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
    public void GrappleHooksOnlyIntoStillUnblockedSolids()
    {
        Shoot("GrappleArrow", At(0f, 10f));
        Assert.Same(me, Live<GrapplingPoint>().Single().m_owner);

        Shoot("GrappleArrow", Center(Dummy(0f, -10f)));
        Shoot("GrappleArrow", Box(new Vector3(10f, 1f, 0f), Vector3.one, true).transform.position);
        ZoneSystem.instance.m_waterLevel = 0.5f;
        Shoot("GrappleArrow", At(0f, 10f));
        ZoneSystem.instance.m_waterLevel = -10f;
        Assert.Equal(3, Shown("Grapple: needs something solid that isn't moving"));

        GameObject wall = Box(new Vector3(-10f, 1f, 0f), Vector3.one);
        wall.AddComponent<GrapplingBlocker>();
        Shoot("GrappleArrow", wall.transform.position);
        Assert.Equal(1, Shown("Grapple: that surface has a GrapplingBlocker"));
        Assert.Single(Live<GrapplingPoint>());
    }

    [Fact]
    public void SapperChopsSpiritsScaleWithBowsMistTorchLightsOnBodies()
    {
        // Stump receives the sapper's hit as 40 chop and 60 pickaxe damage.
        Stump stump = Box(new Vector3(1f, 0.5f, 10f), Vector3.one).AddComponent<Stump>();
        Shoot("SapperArrow", At(0f, 10f));
        Assert.Equal((40f, 60f), (stump.Hit.m_damage.m_chop, stump.Hit.m_damage.m_pickaxe));

        // At a Bows skill of 60, the spirit spawns at level 2.
        me.m_skills.m_levels[Skills.SkillType.Bows] = 60f;
        Shoot("SpiritArrow", At(0f, -10f));
        Assert.Equal(2, GameObject.Find("Spirit(Clone)").GetComponent<Character>().m_level);

        // A mist torch on bare ground lights no flare; one on a body and one on a moving box light
        // two in all.
        Shoot("MistTorchArrow", At(0f, -10f));
        Assert.Null(GameObject.Find("BBH_MistTorchFlare(Clone)"));
        Shoot("MistTorchArrow", Center(Dummy(10f, 0f)));
        Shoot("MistTorchArrow", Box(new Vector3(-10f, 1f, 0f), Vector3.one, true).transform.position);
        Assert.Equal(2, Live<Transform>().Count(t => t.name == "BBH_MistTorchFlare(Clone)"));
    }

    [Fact]
    public void HelpingArrowsDealNoDamageAndSpentArrowsNeverDrop()
    {
        // The bow gets 10 pierce, and a spawn chance of 1 makes every arrow that can drop do so.
        bow.m_shared.m_damages.m_pierce = 10f;
        BowsBeforeHoesPlugin.SpawnArrowChance.Value = 1f;
        Character dummy = Dummy(0f, 10f);
        foreach (string arrow in new[] { "MendingArrow", "AegisArrow", "RimewardArrow", "GrappleArrow", "SpiritArrow", "SignalArrow" })
            Shoot(arrow, Center(dummy));
        Assert.Equal(90f, dummy.GetHealth());
        // The pinning arrow deals the bow's 10 pierce, 90 - 10 = 80, and it is the only one of the
        // seven arrows that drops as an item.
        Shoot("PinningArrow", Center(dummy));
        Assert.Equal(80f, dummy.GetHealth());
        Assert.Equal("PinningArrow(Clone)", Live<ItemDrop>().Single().name);
    }
}
