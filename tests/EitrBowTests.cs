using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BowsBeforeHoes.Managers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class EitrBowTests
{
    // The eitr the player's food gives.
    private static void SetEitr(Player player, float eitr) => AccessTools.Field(typeof(Character), "m_eitr").SetValue(player, eitr);

    private static string LastMessage() => MessageHud.instance.m_messages.Last().Text;

    private static void AssertEitrLook(GameObject go)
    {
        Renderer renderer = go.GetComponentInChildren<MeshRenderer>();
        Assert.Equal("Lux Lit Particles/ Bumped", renderer.sharedMaterial.shader.name);
        Assert.EndsWith(" (Eitr)", renderer.sharedMaterial.name);
        Assert.Equal("Transparent", renderer.sharedMaterial.GetTag("RenderType", false));
        Assert.Equal(ShadowCastingMode.Off, renderer.shadowCastingMode);
    }

    [Fact]
    public void TheEitrBowLooksLikeEitrAndShootsEitrArrowsWhateverArrowsAreEquipped()
    {
        Player player = Shooting.Ready();
        Shooting.Give(player, "ArrowWood", 10);
        ItemDrop.ItemData eitrArrows = Shooting.Give(player, "EitrArrow", 10, equip: false);
        Shooting.Give(player, "BBH_Eitr_Bow");
        SetEitr(player, 20f);
        Engine.Tick();
        AssertEitrLook(player.m_visEquipment.m_leftItemInstance);

        Projectile shot = Shooting.Loose(2.1f);
        Assert.Equal("bow_projectile_eitrarrow(Clone)", shot.name);
        Assert.Same(eitrArrows, shot.m_ammo);
        AssertEitrLook(shot.gameObject);
        Shooting.Clear(shot.name);
        Shooting.Ready();
    }

    [Fact]
    public void TheModsBowsPlayTheSpinesnapBowsEffects()
    {
        Player player = Shooting.Ready();
        Shooting.Give(player, "EitrArrow", 10);
        ItemDrop.ItemData bow = Shooting.Give(player, "BBH_Eitr_Bow");
        SetEitr(player, 20f);
        Shooting.Clear(Shooting.Loose(2.1f).name);
        Assert.Equal(1, Shooting.Clear("sfx_bow_fire(Clone)"));

        var spinesnap = ObjectDB.instance.GetItemPrefab("BowSpineSnap").GetComponent<ItemDrop>().m_itemData.m_shared;
        foreach (string effect in new[] { "m_triggerEffect", "m_blockEffect", "m_startEffect", "m_holdStartEffect", "m_hitEffect", "m_hitTerrainEffect", "m_trailStartEffect" })
            Assert.Same(AccessTools.Field(spinesnap.GetType(), effect).GetValue(spinesnap), AccessTools.Field(spinesnap.GetType(), effect).GetValue(bow.m_shared));
        Shooting.Ready();
    }

    [Fact]
    public void TheEquippedEitrArrowsGoFirstAndALooseWithoutAnyIsOutOfThem()
    {
        Player player = Shooting.Ready();
        Shooting.Give(player, "EitrArrow", 100, equip: false);
        ItemDrop.ItemData second = Shooting.Give(player, "EitrArrow", 100);
        Shooting.Give(player, "BBH_Eitr_Bow");
        SetEitr(player, 100f);
        Projectile shot = Shooting.Loose(2.1f);
        Assert.Same(second, shot.m_ammo);
        Shooting.Clear(shot.name);

        ZInput.Press("Attack");
        Engine.Run(1f);
        player.GetInventory().m_inventory.RemoveAll(i => i.m_dropPrefab.name == "EitrArrow");
        Assert.Null(Shooting.Loose(0f));
        Assert.Equal(Localization.instance.Localize("$msg_outof $ammo_eitrarrows"), LastMessage());
        Shooting.Ready();
    }

    [Fact]
    public void ADrawNeedsEitrForTheShotAndTheDrainOverTheDrawAndNoBulwarkRecharging()
    {
        Player player = Shooting.Ready();
        player.m_skills.m_levels[Skills.SkillType.Bows] = 50f;
        Shooting.Give(player, "EitrArrow", 10);
        Shooting.Give(player, "BBH_Eitr_Bow");
        // 10 for the shot and 5 a second over a draw of 1.2 s at half skill.
        SetEitr(player, 15.9f);
        ZInput.Press("Attack");
        Engine.Tick();
        Assert.Equal(0f, player.m_attackDrawTime);
        Assert.Equal(Time.time, Hud.instance.m_eitrBarFlashTime);
        Assert.Equal("Not enough eitr to draw the eitr bow", LastMessage());
        ZInput.Release("Attack");
        Engine.Tick();

        SetEitr(player, 16f);
        ZInput.Press("Attack");
        Engine.Tick();
        Assert.True(player.m_attackDrawTime > 0f);
        Shooting.Clear(Shooting.Loose(1.2f).name);

        Shooting.Give(player, "BulwarkArrow", 10);
        Shooting.Give(player, "BowSpineSnap");
        player.GetSEMan().AddStatusEffect(SpecialArrows.BulwarkSpentHash);
        ZInput.Press("Attack");
        Engine.Tick();
        Assert.Equal(0f, player.m_attackDrawTime);
        Assert.Equal("The bulwark is still recharging", LastMessage());
        player.GetSEMan().RemoveStatusEffect(SpecialArrows.BulwarkSpentHash);
        Engine.Tick();
        Assert.True(player.m_attackDrawTime > 0f);
        ZInput.Release("Attack");
        player.m_attackDrawTime = 0f;
        player.m_skills.m_levels.Remove(Skills.SkillType.Bows);
        Shooting.Ready();
    }

    [Fact]
    public void WithoutItsShaderTheEitrLookWarnsAndIsTriedAgainLater()
    {
        Session.Start();
        var ghosted = (List<GameObject>)AccessTools.Field(typeof(EitrBow), "Ghosted").GetValue(null);
        var cache = (Dictionary<Material, Material>)AccessTools.Field(typeof(EitrBow), "Cache").GetValue(null);
        var plain = cache.ToDictionary(pair => pair.Value, pair => pair.Key);
        var renderers = ghosted.SelectMany(go => go.GetComponentsInChildren<MeshRenderer>(true)).ToList();
        var looks = renderers.ToDictionary(r => r, r => r.sharedMaterials);
        foreach (MeshRenderer renderer in renderers)
        {
            renderer.sharedMaterials = renderer.sharedMaterials.Select(m => m == null ? null : plain[m]).ToArray();
            renderer.shadowCastingMode = ShadowCastingMode.On;
        }

        Shader lux = Shader.Find("Lux Lit Particles/ Bumped");
        lux.name = "Lux (not loaded yet)";
        AccessTools.Field(typeof(EitrBow), "applied").SetValue(null, false);
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        EitrBow.ApplyLook();
        Console.SetOut(console);
        lux.name = "Lux Lit Particles/ Bumped";
        Assert.Contains("Lux Lit Particles/ Bumped not found, the eitr bow is gonna look like a stick", log.ToString());
        Assert.All(renderers, r => Assert.Equal(ShadowCastingMode.On, r.shadowCastingMode));

        EitrBow.ApplyLook();
        Assert.All(renderers, r => Assert.Equal(looks[r], r.sharedMaterials));
        Assert.All(renderers, r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
    }
}
