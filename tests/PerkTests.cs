/*
 * Checks each quiver perk by wearing that quiver with 50 arrows inside and shooting from the
 * origin along z at targets spawned ahead. Shoot returns only projectiles born on the release
 * frame, and counts of arrows in the bag or on the ground show what a perk spends or leaves.
 * Dispose resets inputs, gear, eitr, poise, the spawn chance and every drop, projectile and
 * spawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BowsBeforeHoes;
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BowsBeforeHoes.BowsBeforeHoesPlugin;
using static BowsBeforeHoes.QuiverFunctionality.QuiverPerks;

public class PerkTests : IDisposable
{
    private readonly List<GameObject> spawned = new();

    private static Player P => Player.m_localPlayer;

    // The player at the origin facing along z, wearing the quiver with 50 arrows in it and holding a bow.
    private static Player Wear(string quiver, int quality = 1, string arrows = "ArrowFlint")
    {
        Player p = Shooting.Ready();
        ItemDrop.ItemData worn = Give(quiver);
        worn.m_quality = quality;
        p.EquipItem(worn);
        p.EquipItem(Give("BowSpineSnap"));
        Fill(arrows);
        return p;
    }

    // Empties the worn quiver and puts 50 of the arrows in it.
    private static void Fill(string arrows)
    {
        // The worn quiver's inner inventory; it fails unless a quiver is equipped.
        Inventory inside = DummyItemDataThingy.Get(P.GetEquippedQuiver(), true)!.Inventory;
        inside.m_inventory.Clear();
        inside.AddItem(ObjectDB.instance.GetItemPrefab(arrows), 50);
    }

    private static ItemDrop.ItemData Give(string prefab, int amount = 1)
    {
        P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
        return P.GetInventory().m_inventory.Last();
    }

    // Draws for the seconds and lets go; returns the projectiles that flew off.
    private static List<Projectile> Shoot(float draw = 1f)
    {
        ZInput.Press("Attack");
        Engine.Run(draw);
        ZInput.Release("Attack");
        // Projectiles already in flight are set aside, so only those the release frame made come
        // back.
        var before = UnityEngine.Object.FindObjectsOfType<Projectile>().ToHashSet();
        Engine.Tick();
        return UnityEngine.Object.FindObjectsOfType<Projectile>().Where(p => !before.Contains(p)).ToList();
    }

    // The prefab, or a plain wall for "", at the place; destroyed after the test.
    private GameObject Spawn(string prefab, float x, float z, float y = 0f)
    {
        GameObject go = prefab == "" ? new GameObject("Wall", typeof(BoxCollider)) : UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
        go.transform.position = new Vector3(x, y, z);
        spawned.Add(go);
        return go;
    }

    private Character Dummy(float x, float z) => Spawn("TrainingDummy", x, z).GetComponent<Character>();

    private static int Arrows(string name = "Flint arrow") => P.GetInventory().CountItems(name);

    // Arrows lying in the world.
    private static int Dropped() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.Contains("Arrow"));

    // The tooltip of the first slot of the bag, as the open inventory shows it.
    private static string Tooltip()
    {
        ZInput.Press("Inventory");
        Engine.Tick();
        ZInput.Release("Inventory");
        string text = InventoryGui.instance.m_playerGrid.m_elements[0].m_tooltip.m_text;
        InventoryGui.instance.Hide();
        return text;
    }

    public void Dispose()
    {
        ZInput.Release("Attack");
        ZInput.Release("Crouch");
        ZInput.Release("Jump");
        P.UnequipAllItems();
        P.GetInventory().m_inventory.Clear();
        P.GetSEMan().RemoveStatusEffect(SpecialArrows.PoiseHash);
        P.m_maxEitr = 0f;
        // Zeroing the pool and spending more than any test gave leaves the player with no eitr.
        P.UseEitr(1000f);
        SpawnArrowChance.BoxedValue = SpawnArrowChance.DefaultValue;
        foreach (Component c in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Concat<Component>(UnityEngine.Object.FindObjectsOfType<Projectile>()))
            UnityEngine.Object.Destroy(c.gameObject);
        spawned.ForEach(go => UnityEngine.Object.Destroy(go));
        // Unity's Destroy takes effect at the end of the frame, so one tick removes everything
        // before the next test.
        Engine.Tick();
    }

    [Fact]
    public void AQuiversTooltipShowsItsPerkAndAFullShotFromItPushesHarder()
    {
        Wear(PlainsLox, 2);
        Assert.Contains("\n<color=orange>Stampede</color>\nFully drawn shots push their targets back harder.\nExtra push: <color=yellow>80</color>  <color=#999999>(at max quality: 100)</color>"
                        + "\nSlots: <color=yellow>6</color>  <color=#999999>(at quality 3: 7)</color>", Tooltip());
        // At quality 2 a full draw pushes 80; a 0.5 s draw has an attack force of 0.
        Assert.Equal(80f, Shoot()[0].m_attackForce);
        Assert.Equal(0f, Shoot(0.5f)[0].m_attackForce);
    }

    [Fact]
    public void TheTooltipLeavesOutTheTopValueAtTopQualityAndTheCountAtThreeFromThreeAndShowsTheStyle()
    {
        ItemDrop.ItemData quiver = Wear(Runed, 3).GetEquippedQuiver()!;
        quiver.m_variant = 1;
        // At quality 3 the slot count has no next-quality note and variant 1 shows as Blood; at
        // quality 4 the top-value note goes too.
        Assert.Contains("15%</color>  <color=#999999>(at max quality: 30%)</color>\nSlots: <color=yellow>3</color>\nStyle: <color=yellow>Blood</color>", Tooltip());
        quiver.m_quality = 4;
        Assert.Contains("30%</color>\nSlots: <color=yellow>3</color>\n", Tooltip());
    }

    [Fact]
    public void RunedRaisesTheDropChanceOnCharactersAndAnyOtherSurfaceAlwaysDrops()
    {
        Wear(Runed, 4);
        SpawnArrowChance.Value = 0.75f;
        // A fixed seed makes the roll repeat; with Runed at quality 4 added to 0.75, the arrow
        // hitting the dummy drops.
        UnityEngine.Random.InitState(2);
        Dummy(0f, 10f);
        Shoot();
        Engine.Run(1f);
        Assert.Equal(1, Dropped());

        SpawnArrowChance.Value = 0f;
        spawned.ForEach(go => UnityEngine.Object.Destroy(go));
        Spawn("", 0f, 10f, 1.5f);
        Shoot();
        Engine.Run(1f);
        // The chance is 0 now, yet the arrow hitting the wall drops: two lie, the earlier one and
        // this one.
        Assert.Equal(2, Dropped());
    }

    [Fact]
    public void ArrowsTheArcheryTargetCatchesDropNothing()
    {
        Wear(Runed, 1, SpecialArrows.Pinning);
        SpawnArrowChance.Value = 1f;
        // The target gets a collider to catch the arrow; even at chance 1 nothing lies afterwards.
        Spawn("piece_ArcheryTarget", 0f, 10f, 1.5f).AddComponent<BoxCollider>();
        Shoot();
        Engine.Run(1f);
        Assert.Equal(0, Dropped());
    }

    [Fact]
    public void LeatherShotsAreSilentAndBackstabHarderWhileCrouching()
    {
        Wear(Leather, 4);
        ZInput.Press("Crouch");
        Projectile shot = Shoot()[0];
        // Shots are silent either way; the backstab bonus is 1.5 only while crouching and 1
        // otherwise.
        Assert.Equal((0f, 1.5f), (shot.m_hitNoise, shot.m_backstabBonus));
        ZInput.Release("Crouch");
        shot = Shoot()[0];
        Assert.Equal((0f, 1f), (shot.m_hitNoise, shot.m_backstabBonus));
    }

    [Fact]
    public void BlackForestPinsAnEnemyHitFollowingItUntilItsTimeRunsOutOrItDiesAndANewHitExtendsIt()
    {
        Wear(BlackForest);
        Character dummy = Dummy(0f, 10f);
        List<Minimap.PinData> pins = Minimap.instance.m_pins;
        Shoot();
        Engine.Run(1f);
        Minimap.PinData pin = pins.Single(p => p.m_name == "Training dummy");
        dummy.transform.position = new Vector3(2f, 0f, 10f);
        Engine.Run(0.3f);
        // The pin follows the dummy within 0.3 s.
        Assert.Equal(dummy.transform.position, pin.m_pos);

        dummy.transform.position = new Vector3(0f, 0f, 10f);
        Engine.Run(40f, 1f);
        Shoot();
        Engine.Run(1f);
        // Hit again some 40 s after the first; 10 s on there is still exactly one pin and it is
        // the same one, so the hit renewed it.
        Engine.Run(9f, 1f);
        Assert.Same(pin, pins.Single(p => p.m_name == "Training dummy"));
        Engine.Run(40f, 1f);
        // 40 s more with no hit and the pin is gone; below, a pin also goes within 0.3 s of its
        // target dying.
        Assert.DoesNotContain(pin, pins);

        Shoot();
        Engine.Run(1f);
        pin = pins.Single(p => p.m_name == "Training dummy");
        dummy.SetHealth(0f);
        Engine.Run(0.3f);
        Assert.DoesNotContain(pin, pins);
    }

    [Fact]
    public void BonecrestReturnsAnArrowThatDidNotDropWhenTheTargetDiesElseByChance()
    {
        Wear(Bonecrest);
        SpawnArrowChance.Value = 0f;
        Character dummy = Dummy(0f, 10f);
        Shoot();
        Engine.Run(1.5f);
        // With the chance at 0, an arrow that hit a living dummy is spent: 50 − 1 = 49.
        Assert.Equal(49, Arrows());
        Shoot();
        Engine.Run(0.6f);
        dummy.SetHealth(0f);
        Engine.Run(1f);
        // The dummy dies 0.6 s after the second release and that arrow comes back, so the count
        // stays 49.
        Assert.Equal(49, Arrows());

        SpawnArrowChance.Value = 1f;
        dummy = Dummy(0f, 10f);
        Shoot();
        Engine.Run(0.6f);
        dummy.SetHealth(0f);
        Engine.Run(1f);
        // At chance 1 the arrow drops instead and none comes back: 49 − 1 = 48 in the bag, 1 on
        // the ground.
        Assert.Equal((48, 1), (Arrows(), Dropped()));
    }

    [Fact]
    public void RangerCountsAPartShotRightAfterADodgeAsFullAndAnyShotUsesTheWindowUp()
    {
        Wear(Ranger);
        ZInput.Press("Dodge");
        Engine.Run(0.6f);
        ZInput.Release("Dodge");
        // A 0.3 s draw right after a dodge flies at full speed, 20; the next such draw is slower
        // than 10, the window being used.
        Assert.Equal(20f, Shoot(0.3f)[0].m_vel.magnitude, 0.01f);
        Assert.True(Shoot(0.3f)[0].m_vel.magnitude < 10f);

        ZInput.Press("Dodge");
        Engine.Run(2.2f);
        ZInput.Release("Dodge");
        // After holding dodge 2.2 s the window has closed before the shot.
        Assert.True(Shoot(0.3f)[0].m_vel.magnitude < 10f);
    }

    [Fact]
    public void YagluthFiresASecondBurstEveryFifthShotWhichDoesNotCount()
    {
        Wear(Yagluth);
        // Zeroes the perk's static shot counter so the fifth burst falls on the fifth call.
        volleyCount = 0;
        Assert.Equal(new[] { 1, 1, 1, 1, 2, 1, 1, 1, 1, 2 }, Enumerable.Range(0, 10).Select(_ => Shoot(0.2f).Count));
        // Ten shots give twelve projectiles yet take ten arrows: 50 − 10 = 40, so the extra bursts
        // cost nothing.
        Assert.Equal(40, Arrows());
    }

    [Fact]
    public void SeekerSteersTowardsAnEnemyWithinItsCone()
    {
        Wear(Seeker);
        // Along z from the origin, x = 7 at z = 20 lies about 19° off the aim and is missed; x =
        // 3, about 8.5° off, is hit.
        Character dummy = Dummy(7f, 20f);
        Projectile shot = Shoot()[0];
        Engine.Run(1.5f);
        Assert.False(shot.m_didHit);
        dummy.transform.position = new Vector3(3f, 0f, 20f);
        shot = Shoot()[0];
        Engine.Run(1.2f);
        Assert.True(shot.m_didHit);
    }

    [Fact]
    public void OdinPlusKeepsPoiseOnWhileDrawingInTheAirCappingTheFallSpeed()
    {
        Player p = Wear(OdinPlus);
        ZInput.Press("Attack");
        Engine.Run(0.3f);
        Assert.False(p.GetSEMan().HaveStatusEffect(SpecialArrows.PoiseHash));
        ZInput.Press("Jump");
        float fall = 0f;
        do
        {
            Engine.Tick();
            // Keeps the most negative vertical speed until landing; it reaches −3, the poise
            // effect's cap, and no lower.
            fall = Mathf.Min(fall, p.m_body.velocity.y);
        } while (!p.IsOnGround());
        Assert.Equal(3f, ((SE_Stats)p.GetSEMan().GetStatusEffect(SpecialArrows.PoiseHash)).m_maxMaxFallSpeed);
        Assert.Equal(-3f, fall);
    }

    [Fact]
    public void EitrPaysForArrowsWhileThePlayerHasTheCostAndHalfThePoolButNotForArrowsSpentOnHit()
    {
        Player p = Wear(Eitr);
        p.m_maxEitr = 100f;
        FieldInfo eitr = AccessTools.Field(typeof(Character), "m_eitr");
        eitr.SetValue(p, 58f);
        Shoot();
        Shoot();
        // Each paid shot costs 8 with no arrow taken: 58 → 50 → 42. At 42, below half the 100
        // pool, the arrow is used instead.
        Assert.Equal((42f, 50), (p.GetEitr(), Arrows()));
        Shoot();
        Assert.Equal((42f, 49), (p.GetEitr(), Arrows()));

        eitr.SetValue(p, 100f);
        Fill(SpecialArrows.Signal);
        Shoot();
        // Signal arrows are not paid for with eitr: it stays 100 and one arrow goes.
        Assert.Equal((100f, 49), (p.GetEitr(), Arrows("$item_signalarrow")));
    }

    [Fact]
    public void FrostboundShotsDrawnToTheThresholdCarryFrostUnlessTheyCarryAnEffect()
    {
        Wear(Frostbound, 4);
        // At quality 4 a 0.9 s draw reaches the threshold and carries frost; 0.8 s falls short and
        // carries none.
        Assert.Equal(FrostHash, Shoot(0.9f)[0].m_statusEffectHash);
        Assert.Equal(0, Shoot(0.8f)[0].m_statusEffectHash);
        Fill(SpecialArrows.Pinning);
        // An arrow with its own effect keeps it: pinning arrows carry the pinned effect, not
        // frost.
        Assert.Equal(SpecialArrows.PinnedSE.GetStableHashCode(), Shoot()[0].m_statusEffectHash);
    }
}
