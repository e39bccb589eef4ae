/*
 * Checks the eitr bow: its transparent, shadowless look on the held bow and its shots, which ammo
 * it fires, the eitr a draw needs before it may start, and how ApplyLook warns and recovers when
 * its shader cannot be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BowsBeforeHoes.Managers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Shooting;

public class EitrBowTests
{
    private static string LastMessage() => MessageHud.instance.m_messages.Last().Text;

    private static void AssertEitrLook(GameObject go)
    {
        Renderer r = go.GetComponentInChildren<MeshRenderer>();
        Assert.Equal(("Lux Lit Particles/ Bumped", "Transparent", ShadowCastingMode.Off),
            (r.sharedMaterial.shader.name, r.sharedMaterial.GetTag("RenderType", false), r.shadowCastingMode));
    }

    // Presses attack for a frame and lets go without loosing: whether the draw began.
    private static bool Draws(Player player)
    {
        ZInput.Press("Attack");
        Engine.Tick();
        ZInput.Release("Attack");
        // Draw time is zeroed before any further frame, so the release never becomes a shot and
        // the next call starts fresh.
        bool drawing = player.m_attackDrawTime > 0f;
        player.m_attackDrawTime = 0f;
        return drawing;
    }

    [Fact]
    public void TheEitrBowLooksEitrShootsOnlyEitrArrowsAndSoundsLikeSpinesnap()
    {
        Player player = Ready();
        Give(player, "ArrowWood", 10);
        // Wood arrows are given first, yet the shot takes the first eitr stack.
        ItemDrop.ItemData first = Give(player, "EitrArrow", 100, false), second = Give(player, "EitrArrow", 100, false);
        Give(player, "BBH_Eitr_Bow");
        SetEitr(player, 100f);
        Engine.Tick();
        AssertEitrLook(player.m_visEquipment.m_leftItemInstance);

        Projectile shot = Loose(2.1f);
        Assert.Same(first, shot.m_ammo);
        AssertEitrLook(shot.gameObject);
        Assert.Equal(1, Clear("sfx_bow_fire(Clone)"));
        player.EquipItem(second);
        Assert.Same(second, Loose(2.1f).m_ammo);

        ZInput.Press("Attack");
        Engine.Run(1f);
        player.GetInventory().m_inventory.Clear();
        // With the bag emptied mid-draw no projectile leaves and the out-of-eitr-arrows message
        // shows.
        Assert.Null(Loose(0f));
        Assert.Equal(Localization.instance.Localize("$msg_outof $ammo_eitrarrows"), LastMessage());
        Ready();
    }

    [Fact]
    public void ADrawNeedsEitrForShotAndDrainAndNoRechargingBulwark()
    {
        Player player = Ready();
        player.m_skills.m_levels[Skills.SkillType.Bows] = 50f;
        Give(player, "EitrArrow", 10);
        Give(player, "BBH_Eitr_Bow");
        // 10 for the shot and 5 a second over a draw of 1.2 s at half skill.
        SetEitr(player, 15.9f);
        // At 15.9 the draw is refused, the eitr bar flashes this very frame and a message shows;
        // 16 is just enough.
        Assert.False(Draws(player));
        Assert.Equal(Time.time, Hud.instance.m_eitrBarFlashTime);
        Assert.Equal("Not enough eitr to draw the eitr bow", LastMessage());
        SetEitr(player, 16f);
        Assert.True(Draws(player));

        Give(player, "BulwarkArrow", 10);
        Give(player, "BowSpineSnap");
        // The spent-bulwark effect refuses a draw of bulwark arrows, even on an ordinary bow,
        // until it is removed.
        player.GetSEMan().AddStatusEffect(SpecialArrows.BulwarkSpentHash);
        Assert.False(Draws(player));
        Assert.Equal("The bulwark is still recharging", LastMessage());
        player.GetSEMan().RemoveStatusEffect(SpecialArrows.BulwarkSpentHash);
        Assert.True(Draws(player));
        player.m_skills.m_levels.Remove(Skills.SkillType.Bows);
        Ready();
    }

    [Fact]
    public void WithoutItsShaderTheEitrLookWarnsAndIsRetried()
    {
        Session.Start();
        T Field<T>(string name) => (T)AccessTools.Field(typeof(EitrBow), name).GetValue(null);
        // Inverts the cache so each look material maps back to the plain material it was made
        // from.
        var plain = Field<Dictionary<Material, Material>>("Cache").ToDictionary(p => p.Value, p => p.Key);
        var looks = Field<List<GameObject>>("Ghosted").SelectMany(go => go.GetComponentsInChildren<MeshRenderer>(true))
            .ToDictionary(r => r, r => r.sharedMaterials);
        // Puts plain materials back on every ghosted renderer, as if no look had been applied.
        foreach (MeshRenderer r in looks.Keys) r.sharedMaterials = r.sharedMaterials.Select(m => plain[m]).ToArray();
        Shader lux = Shader.Find("Lux Lit Particles/ Bumped");
        lux.name = "";
        // Renaming the shader hides it from lookup by name, and clearing applied lets ApplyLook
        // run again.
        AccessTools.Field(typeof(EitrBow), "applied").SetValue(null, false);
        var log = new StringWriter();
        var console = Console.Out;
        // The warning goes to standard output, so Console.Out is swapped around the call to catch
        // it.
        Console.SetOut(log);
        EitrBow.ApplyLook();
        Console.SetOut(console);
        lux.name = "Lux Lit Particles/ Bumped";
        Assert.Contains("the eitr bow is gonna look like a stick", log.ToString());

        // Called again with the shader findable, ApplyLook gives each renderer back its look
        // materials.
        EitrBow.ApplyLook();
        Assert.All(looks, look => Assert.Equal(look.Value, look.Key.sharedMaterials));
    }
}
