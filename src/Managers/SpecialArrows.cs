/*
 * Builds the status effects and effect prefabs that the special arrows use, and hangs a shot
 * component on each arrow's projectile. Arrows enter through Track, Attach or OwnProjectile and
 * are looked up by prefab name in a shared dictionary. Register(ObjectDB) copies or creates status
 * effects, adds them to the database and wires the pinning and harpoon arrows, while
 * Register(ZNetScene) swaps torch materials, builds the prefabs, adds visuals, repairs projectile
 * effect lists and hands runtime objects to Parking. Both overloads can run many times, so static
 * flags, the Effects and Dressed collections and existence checks keep each step from being
 * repeated or duplicated. Arrows have to be tracked before either Register call for the name
 * lookups to find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BowsBeforeHoes.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BowsBeforeHoes.Managers;

/// <summary>
/// All the special-effect arrows. Each arrow's projectile gets an <see cref="ArrowEffect"/>
/// subclass that does something extra on hit; the status effects and the effect prefabs
/// those shots use are built and registered here.
/// </summary>
internal static class SpecialArrows {
    /// <summary>
    /// These names double as lookup keys: Shots, SpentOnHit, DressTorches and BuildMistFlare
    /// compare them with each arrow prefab's name, so each must match that prefab's name exactly.
    /// </summary>
    internal const string Signal = "SignalArrow";
    internal const string Snare = "SnareArrow";
    internal const string Mending = "MendingArrow";
    internal const string Pinning = "PinningArrow";
    internal const string Aegis = "AegisArrow";
    internal const string Rift = "RiftArrow";
    internal const string Bulwark = "BulwarkArrow";
    internal const string Rimeward = "RimewardArrow";
    internal const string Harpoon = "HarpoonArrow";
    internal const string Sapper = "SapperArrow";
    internal const string Tar = "TarArrow";
    internal const string Grapple = "GrappleArrow";
    internal const string Spirit = "SpiritArrow";
    internal const string Torch = "TorchArrow";
    internal const string MistTorch = "MistTorchArrow";

    /// <summary>
    /// Used as the end range of every particle force field that MistField widens.
    /// </summary>
    private const float MistRadius = 12f;

    // The status effects the special arrows apply, and their cooldown markers.
    internal const string AegisSE = "SE_BBH_Aegis";
    /// <summary>
    /// Each "Spent" name is a bare marker effect made by Spent, whose time to live is the matching
    /// cooldown below.
    /// </summary>
    internal const string AegisSpentSE = "SE_BBH_AegisSpent";
    internal const string MendingSE = "SE_BBH_Mending";
    internal const string MendingSpentSE = "SE_BBH_MendingSpent";
    internal const string RimewardSE = "SE_BBH_Rimeward";
    internal const string RimewardSpentSE = "SE_BBH_RimewardSpent";
    internal const string BulwarkSpentSE = "SE_BBH_BulwarkSpent";
    internal const string PinnedSE = "SE_BBH_Pinned";
    internal const string PoiseSE = "SE_BBH_Poise";

    /// <summary>
    /// Cooldowns in seconds, used as the time to live of the spent markers; Bulwark has a marker
    /// and cooldown but no buff effect of its own here.
    /// </summary>
    internal const float AegisCooldown = 45f;
    internal const float MendingCooldown = 15f;
    internal const float RimewardCooldown = 60f;
    internal const float BulwarkCooldown = 60f;

    /// <summary>
    /// Set once the Aegis and Rime bursts have had their shield-start visuals appended, so the
    /// appends never stack on later calls.
    /// </summary>
    private static bool burstsDressed;

    // How long a Mist Torch arrow's flare lasts before it destroys itself.
    internal const float MistFlareLifetime = 120f;

    // The effect prefabs the special arrows spawn, built once per scene.
    internal static GameObject SignalFlare;
    /// <summary>
    /// Each field stays null when its build fails or its vanilla source is missing; Spawn and Burst
    /// return early on a null prefab.
    /// </summary>
    internal static GameObject SnareBlast;
    internal static GameObject AegisBurst;
    internal static GameObject MendingBurst;
    internal static GameObject RimeBurst;
    internal static GameObject BulwarkDome;
    internal static GameObject SapperBlast;
    internal static GameObject TarSplash;
    internal static GameObject GrapplePoint;
    internal static GameObject SpiritCall;
    internal static GameObject MistFlare;
    /// <summary>
    /// Set at the top of BuildPrefabs, before any build runs, so a build that throws is not
    /// attempted again.
    /// </summary>
    private static bool prefabsBuilt;

    /// <summary>
    /// Follows the item's shared attack data to its projectile prefab; the result is null when the
    /// object has no ItemDrop.
    /// </summary>
    internal static GameObject ProjectileOf(GameObject arrow) =>
        arrow.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;

    /// <summary>
    /// Builds the arrows' status effects, adds them to the ObjectDB and hands the
    /// pinning and harpoon arrows theirs.
    /// </summary>
    internal static void Register(ObjectDB db) {
        if (db.m_StatusEffects.Count == 0)
            return; // built very early; runs again once the vanilla data exists
        BuildEffects(db);
        // An effect is added only when no entry of the same name is already in the database, so a
        // repeated Register call adds nothing twice.
        foreach (StatusEffect effect in Effects) {
            if (db.m_StatusEffects.All(existing => existing == null || existing.name != effect.name))
                db.m_StatusEffects.Add(effect);
        }
        // The pinning arrow applies the Pinned effect on hit; if that effect was never built,
        // FirstOrDefault hands it null.
        if (Arrows.TryGetValue(Pinning, out GameObject pinned))
            pinned.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect =
                Effects.FirstOrDefault(e => e.name == PinnedSE);
        if (Arrows.TryGetValue(Harpoon, out GameObject harpoon)) {
            // The harpoon arrow reuses the vanilla Harpooned effect rather than a built one, and
            // is left untouched when the database lacks it.
            var harpooned = Vanilla(db, "Harpooned");
            if (harpooned is not null)
                harpoon.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect = harpooned;
        }
        // The spirit call is built from whichever Register overload first finds both the database
        // and the scene; here it is handed to Parking straight away when a scene already exists.
        if (SpiritCall == null) {
            if ((SpiritCall = BuildSpiritCall(db)) != null && ZNetScene.instance != null)
                Parking.Register(ZNetScene.instance, SpiritCall);
        }
        // Does nothing until ZNetScene.instance exists, and then dresses only effects not dressed
        // before.
        DressEffects();
    }

    /// <summary>
    /// Builds the effect prefabs against the scene, dresses the torch arrows and the
    /// status effects, and registers everything built at runtime with the scene.
    /// </summary>
    internal static void Register(ZNetScene scene) {
        // Runs before BuildPrefabs because BuildMistFlare clones the mist torch arrow, so the
        // flare picks up the swapped materials only if they are already in place.
        DressTorches(scene);
        if (!prefabsBuilt)
            BuildPrefabs(scene);
        // Counterpart of the ObjectDB path: builds the spirit call here when the database came up
        // before the scene.
        if (SpiritCall == null && ObjectDB.instance != null)
            SpiritCall = BuildSpiritCall(ObjectDB.instance);
        // Comes after BuildPrefabs so prefabsBuilt is true and the burst prefabs exist for the
        // one-time append.
        DressEffects();
        RepairEffects(scene);
        // The whole Runtime list is passed on every call, including prefabs made by earlier calls.
        Parking.Register(scene, Runtime);
        // Runs on every call; the Contains check below keeps the target's list free of duplicates.
        TeachArcheryTarget(scene);
    }

    /// <summary>Lets the archery target hand back every arrow that isn't spent on hit.</summary>
    private static void TeachArcheryTarget(ZNetScene scene) {
        // Searching inactive children too finds the component even when its object starts
        // disabled.
        var target = scene.GetPrefab("piece_ArcheryTarget")?.GetComponentInChildren<ArcheryTarget>(true);
        if (target is null)
            return;
        // Covers the DeepNorthArrows set as well as the tracked arrows; only arrows that survive a
        // hit are worth returning.
        foreach (var arrow in Arrows.Values.Concat(DeepNorthArrows.All)) {
            if (SpentOnHit.Contains(arrow.name))
                continue;

            ItemDrop item = arrow.GetComponent<ItemDrop>();
            if (item is not null && !target.m_returnAmmo.Contains(item))
                target.m_returnAmmo.Add(item);
        }
    }

    /// <summary>
    /// Drops missing prefabs from the arrows' projectile effect lists, and fills empty hit
    /// lists from the wood arrow's projectile.
    /// </summary>
    private static void RepairEffects(ZNetScene scene) {
        // Nothing in this class clears the flag, so the repair happens once however many scenes
        // load.
        if (repaired)
            return;
        GameObject wood = scene.GetPrefab("ArrowWood");
        // The wood arrow's projectile is only a fallback source; without it, nulls are still
        // dropped but empty lists stay empty.
        var vanilla = wood is not null ? ProjectileOf(wood)?.GetComponent<Projectile>() : null;
        foreach (var arrow in Arrows.Values) {
            var own = ProjectileOf(arrow)?.GetComponent<Projectile>();
            if (own is null)
                continue;

            // Entries that are null or point at a null prefab are removed; for example, a list
            // holding a valid entry, a null and an entry with no prefab keeps only the first.
            foreach (EffectList list in new[] { own.m_hitEffects, own.m_hitWaterEffects, own.m_spawnOnHitEffects })
                list.m_effectPrefabs = list.m_effectPrefabs.Where(e =>
                    e != null && e.m_prefab != null).ToArray();
            if (vanilla != null) {
                // Only lists left empty after the filtering are filled, and they receive the wood
                // projectile's array itself, not a copy.
                if (own.m_hitEffects.m_effectPrefabs.Length == 0)
                    own.m_hitEffects.m_effectPrefabs = vanilla.m_hitEffects.m_effectPrefabs;
                if (own.m_hitWaterEffects.m_effectPrefabs.Length == 0)
                    own.m_hitWaterEffects.m_effectPrefabs = vanilla.m_hitWaterEffects.m_effectPrefabs;
            }
        }
        repaired = true;
    }

    /// <summary>
    /// Gives the torch arrows the mist torch's particle materials, matched by renderer name,
    /// and marks those materials as borrowed.
    /// </summary>
    private static void DressTorches(ZNetScene scene) {
        // If the TorchMist prefab is missing the flag stays false, so a later call tries again.
        if (torchesDressed || scene.GetPrefab("TorchMist") is not { } mist)
            return;
        var materials = new Dictionary<string, Material[]>();
        // The mist torch's root renderer is keyed by an empty string and child renderers by object
        // name, so root matches root and children match by name; a repeated child name keeps the
        // last renderer's materials.
        foreach (var renderer in mist.GetComponentsInChildren<ParticleSystemRenderer>(true))
            materials[renderer.gameObject == mist ? "" : renderer.name] = renderer.sharedMaterials;
        // Both the arrow item and its projectile are dressed; the truthiness check skips a missing
        // projectile.
        foreach (var item in Arrows.Values.Where(a => a.name == Torch || a.name == MistTorch))
            foreach (var fx in new[] { item, ProjectileOf(item) })
                if (fx)
                    foreach (var renderer in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (materials.TryGetValue(renderer.gameObject == fx ? "" : renderer.name, out Material[] swapped))
                            renderer.sharedMaterials = swapped;
        // Every material taken from the mist torch is recorded in
        // PieceManager.MaterialReplacer.Borrowed, null entries excepted.
        foreach (var material in materials.Values.SelectMany(m => m))
            if (material)
                PieceManager.MaterialReplacer.Borrowed.Add(material);
        torchesDressed = true;
    }

    /// <summary>
    /// Set once RepairEffects has run.
    /// </summary>
    private static bool repaired;
    /// <summary>
    /// Set once DressTorches has swapped materials; stays false while the TorchMist prefab cannot
    /// be found.
    /// </summary>
    private static bool torchesDressed;

    /// <summary>
    /// Spawn one of the prefabs and, if it carries a projectile, set it up for the owner.
    /// </summary>
    internal static GameObject Spawn(GameObject prefab, Character owner, Vector3 point, Quaternion rotation) {
        // Unity's boolean test also treats a destroyed object as missing.
        if (!prefab)
            return null;

        GameObject instance = Object.Instantiate(prefab, point, rotation);
        // Prefabs with no projectile component are returned as spawned, with no setup.
        if (instance.GetComponentInChildren<IProjectile>() is not { } projectile)
            return instance;

        // The projectile is set up with the owner and otherwise empty arguments: a zero vector, -1
        // and three nulls.
        projectile.Setup(owner, Vector3.zero, -1f, null, null, null);
        return instance;
    }

    /// <summary>
    /// Spawn one of the AOE prefabs and set it up for the owner. Bow-scaled bursts use the
    /// bows skill.
    /// </summary>
    internal static void Burst(GameObject prefab, Character owner, Vector3 point, bool bowScaled = false) {
        if (!prefab)
            return;

        // The instance is spawned even when it has no Aoe; in that case it is left as is and
        // nothing is logged.
        var aoe = Object.Instantiate(prefab, point, Quaternion.identity).GetComponentInChildren<Aoe>();
        if (aoe == null)
            return;
        // Logs what falls inside the burst radius before setup, treating the burst as hostile when
        // it does not hit friendlies.
        ArrowTesting.Log(owner, prefab.name + ": " + ArrowTesting.InRange(owner, point, aoe.m_radius, !aoe.m_hitFriendly));
        aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
        // Assigned after Setup, so it replaces whatever skill Setup left on the Aoe.
        if (bowScaled)
            aoe.m_skill = Skills.SkillType.Bows;
    }

    /// <summary>
    /// The set covers Aegis, Mending, Rimeward, their spent markers and Pinned, but neither Poise
    /// nor the Bulwark marker.
    /// </summary>
    internal static bool IsOurs(int hash) => OurHashes.Contains(hash);

    /// <summary>
    /// Returns null when the arrow is not tracked; callers fall back to a vanilla icon or accept no
    /// icon.
    /// </summary>
    private static Sprite Icon(string arrow) =>
        Arrows.TryGetValue(arrow, out GameObject item) ? item.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;

    private static StatusEffect Vanilla(ObjectDB db, string name) =>
        db.m_StatusEffects.FirstOrDefault(se => se != null && se.name == name);

    /// <summary>
    /// Checks the built list by name, not the database, which lets BuildEffects skip effects it
    /// made on an earlier call.
    /// </summary>
    private static bool Built(string name) => Effects.Any(e => e.name == name);

    /// <summary>
    /// Turns a token into localization keys: "se_bbh_aegis" gives the name "$se_bbh_aegis" and the
    /// tooltip "$se_bbh_aegis_tooltip". Returns the same instance for chaining.
    /// </summary>
    private static T Named<T>(T se, string name, string token, Sprite icon, float ttl) where T : StatusEffect {
        se.name = name;
        se.m_nameHash = 0;
        se.m_name = "$" + token;
        se.m_tooltip = "$" + token + "_tooltip";
        se.m_icon = icon;
        se.m_ttl = ttl;
        return se;
    }

    /// <summary>
    /// A spent marker is a plain StatusEffect carrying only its name, text keys, icon and time to
    /// live.
    /// </summary>
    private static StatusEffect Spent(string name, string token, Sprite icon, float ttl) =>
        Named(ScriptableObject.CreateInstance<StatusEffect>(), name, token, icon, ttl);

    private static void BuildEffects(ObjectDB db) {
        // Built only when the vanilla Staff_shield effect exists and is an SE_Shield; otherwise
        // Built stays false and a later call tries again. All of its fields are copied, then the
        // listed values override them.
        if (!Built(AegisSE) && Vanilla(db, "Staff_shield") is SE_Shield shield) {
            SE_Aegis aegis = ScriptableObject.CreateInstance<SE_Aegis>();
            CopyFields(shield, aegis);
            Named(aegis, AegisSE, "se_bbh_aegis", Icon(Aegis) ?? shield.m_icon, 30f);
            // Zeroing the per-item-level bonus keeps the time to live at a flat 30 seconds.
            aegis.m_ttlPerItemLevel = 0;
            aegis.m_absorbDamage = 40f;
            aegis.m_absorbDamagePerSkillLevel = 1.5f;
            aegis.m_absorbDamageWorldLevel = 100f;
            aegis.m_levelUpSkillOnBreak = Skills.SkillType.None;
            Effects.Add(aegis);
            Effects.Add(Spent(AegisSpentSE, "se_bbh_aegis_spent", aegis.m_icon, AegisCooldown));
        }
        // Same pattern as Aegis, using the vanilla frost orb effect as the template.
        if (!Built(RimewardSE) && Vanilla(db, "Staff_FrostOrbs") is SE_React frost) {
            SE_Rimeward rimeward = ScriptableObject.CreateInstance<SE_Rimeward>();
            CopyFields(frost, rimeward);
            Named(rimeward, RimewardSE, "se_bbh_rimeward", Icon(Rimeward) ?? frost.m_icon, 60f);
            // Zeroing the per-item-level bonus keeps the time to live at a flat 60 seconds.
            rimeward.m_ttlPerItemLevel = 0f;
            Effects.Add(rimeward);
            Effects.Add(Spent(RimewardSpentSE, "se_bbh_rimeward_spent", rimeward.m_icon, RimewardCooldown));
        }
        // Mending needs no vanilla template and is always built; with 40 health per tick every 0.5
        // seconds across a 4 second time to live, the potion's start effects are used only when
        // the potion is present.
        if (!Built(MendingSE)) {
            SE_Mending mending = Named(ScriptableObject.CreateInstance<SE_Mending>(), MendingSE, "se_bbh_mending", Icon(Mending), 4f);
            mending.m_healthOverTime = 40f;
            mending.m_healthOverTimeInterval = 0.5f;
            if (Vanilla(db, "Potion_health_medium") is { } potion)
                mending.m_startEffects = potion.m_startEffects;
            Effects.Add(mending);
            Effects.Add(Spent(MendingSpentSE, "se_bbh_mending_spent", mending.m_icon, MendingCooldown));
        }
        // Bulwark gets only its cooldown marker, with the Bulwark arrow's icon when it is tracked.
        if (!Built(BulwarkSpentSE))
            Effects.Add(Spent(BulwarkSpentSE, "se_bbh_bulwark_spent", Icon(Bulwark), BulwarkCooldown));
        if (!Built(PinnedSE)) {
            SE_Pinned pinned = Named(ScriptableObject.CreateInstance<SE_Pinned>(), PinnedSE, "se_bbh_pinned", Icon(Pinning), 3f);
            // A modifier of -0.75 slows a pinned target to a quarter of its speed for 3 seconds.
            pinned.m_speedModifier = -0.75f;
            pinned.m_flashIcon = true;
            Effects.Add(pinned);
        }
        // Poise takes its icon from the quiver item and ends up with no icon when that item is
        // absent. It lasts 0.6 seconds, caps fall speed and removes fall damage.
        if (!Built(PoiseSE)) {
            SE_Stats poise = Named(ScriptableObject.CreateInstance<SE_Stats>(), PoiseSE, "se_bbh_poise",
                db.GetItemPrefab("BBH_OdinPlus_Quiver")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon(), 0.6f);
            poise.m_maxMaxFallSpeed = 3f;
            poise.m_fallDamageModifier = -1f;
            Effects.Add(poise);
        }
    }

    /// <summary>
    /// Walks from the source's runtime type up to, but not including, ScriptableObject, copying
    /// every declared instance field, public or private. The target must be of that type or derive
    /// from it or SetValue throws, and reference-type fields end up shared between the two.
    /// </summary>
    private static void CopyFields(object from, object to) {
        for (Type type = from.GetType(); type != null && type != typeof(ScriptableObject); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(to, field.GetValue(from));
    }

    /// <summary>
    /// Each effect is dressed at most once thanks to Dressed; Prefer keeps the effect's own lists
    /// whenever none of the named scene prefabs exist.
    /// </summary>
    private static void DressEffects() {
        if (ZNetScene.instance is not { } scene)
            return;
        foreach (StatusEffect effect in Effects) {
            if (!Dressed.Add(effect))
                continue;
            switch (effect.name) {
                // The type pattern guards the shield-specific fields, so an Aegis effect that is
                // not an SE_Shield is marked dressed but left unchanged.
                case AegisSE when effect is SE_Shield shield:
                    shield.m_startEffects = Prefer(Fx(scene, true, "vfx_StaffShield"), shield.m_startEffects);
                    shield.m_hitEffects = Prefer(Fx(scene, "fx_StaffShield_Hit"), shield.m_hitEffects);
                    shield.m_breakEffects = Prefer(Fx(scene, "fx_StaffShield_Break"), shield.m_breakEffects);
                    break;
                case RimewardSE:
                    effect.m_startEffects = Prefer(Fx(scene, true, "vfx_FrostOrbs", "sfx_stafffrostorbs_shield_spawn"), effect.m_startEffects);
                    break;
            }
        }
        // The burst visuals are appended only after the prefabs exist, and only once.
        if (burstsDressed || !prefabsBuilt)
            return;
        burstsDressed = true;
        if (AegisBurst?.GetComponent<Aoe>() is { } aegis)
            Append(aegis.m_initiateEffect, Fx(scene, "fx_shield_start"));
        if (RimeBurst?.GetComponent<Aoe>() is { } rime)
            Append(rime.m_initiateEffect, Fx(scene, "fx_shield_start_frost"));
    }

    private static EffectList Fx(ZNetScene scene, params string[] names) => Fx(scene, false, names);

    /// <summary>
    /// Names with no scene prefab are dropped. The attach flag sets both m_attach and m_scale, so
    /// attached effects also follow the owner's scale.
    /// </summary>
    private static EffectList Fx(ZNetScene scene, bool attach, params string[] names) => new() {
        m_effectPrefabs = names.Select(name => scene.GetPrefab(name))
            .Where(p => p != null)
            .Select(p => new EffectList.EffectData {
                m_prefab = p, m_enabled = true, m_variant = -1, m_attach = attach, m_scale = attach
            })
            .ToArray()
    };

    /// <summary>
    /// Uses the named list only when at least one prefab resolved; BuildSnareBlast, for example,
    /// falls back to the siege bomb explosion when the fireball explosion is missing.
    /// </summary>
    private static EffectList Prefer(EffectList named, EffectList current) =>
        named.m_effectPrefabs.Length == 0 ? current : named;

    /// <summary>
    /// A null array counts as empty, and entries without a prefab are dropped before the extras go
    /// on the end.
    /// </summary>
    private static void Append(EffectList list, EffectList extra) {
        list.m_effectPrefabs = (list.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
            .Where(e => e?.m_prefab != null)
            .Concat(extra.m_effectPrefabs)
            .ToArray();
    }

    /// <summary>
    /// The flag is marked before anything is built, so a throw midway leaves the remaining prefabs
    /// null without a retry.
    /// </summary>
    private static void BuildPrefabs(ZNetScene scene) {
        prefabsBuilt = true;
        bool forceDisableInit = ZNetView.m_forceDisableInit;
        // The previous value of this static switch is saved above and restored in finally, even
        // when a build throws.
        ZNetView.m_forceDisableInit = true;
        try {
            SignalFlare = BuildFlare(scene);
            SnareBlast = BuildSnareBlast(scene);
            AegisBurst = CloneBurst(scene, "staff_shield_aoe", "BBH_AegisBurst", AegisSE, 4f);
            MendingBurst = CloneBurst(scene, "DvergerStaffHeal_aoe", "BBH_MendingBurst", MendingSE, 4.5f);
            RimeBurst = CloneBurst(scene, "staff_FrostOrbs_aoe", "BBH_RimeBurst", RimewardSE, 4f);
            BulwarkDome = BuildDome(scene);
            SapperBlast = BuildSapperBlast(scene);
            TarSplash = BuildTarSplash(scene);
            GrapplePoint = BuildGrapplePoint(scene);
            MistFlare = BuildMistFlare();
        } catch (Exception e) {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogError($"Special arrow prefabs didn't build, some arrows will do fuck all: {e}");
        } finally {
            ZNetView.m_forceDisableInit = forceDisableInit;
        }
    }

    /// <summary>
    /// New prefabs sit under Parking.Lot, carry a ZNetView and are recorded in Runtime so
    /// Register(ZNetScene) hands them to Parking.
    /// </summary>
    private static GameObject NewPrefab(string name) {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Parking.Lot, false);
        prefab.AddComponent<ZNetView>();
        Runtime.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// A missing vanilla prefab is logged and gives null, which every caller here checks before
    /// configuring the clone.
    /// </summary>
    private static GameObject CloneVanilla(ZNetScene scene, string vanilla, string name) {
        if (scene.GetPrefab(vanilla) is not { } original) {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning(vanilla + " is gone, " + name + " won't work");
            return null;
        }
        GameObject clone = Parking.Clone(original, name);
        Runtime.Add(clone);
        return clone;
    }

    /// <summary>
    /// Reuses an existing Aoe or adds one. The area hits enemies only, ignores the attack's
    /// settings and never raises skills.
    /// </summary>
    private static Aoe EnemyAoe(GameObject go, float radius) {
        Aoe aoe = go.GetComponent<Aoe>() ?? go.AddComponent<Aoe>();
        aoe.m_useAttackSettings = false;
        aoe.m_radius = radius;
        aoe.m_hitOwner = false;
        aoe.m_hitFriendly = false;
        aoe.m_hitEnemy = true;
        aoe.m_hitProps = false;
        aoe.m_canRaiseSkill = false;
        return aoe;
    }

    /// <summary>
    /// The flare removes itself 30 seconds after it awakens; its warm point light hangs 2 units
    /// above the impact point.
    /// </summary>
    private static GameObject BuildFlare(ZNetScene scene) {
        GameObject flare = NewPrefab("BBH_SignalFlare");
        var timeout = flare.AddComponent<TimedDestruction>();
        timeout.m_timeout = 30f;
        timeout.m_triggerOnAwake = true;
        var lightObject = new GameObject("light");
        lightObject.transform.SetParent(flare.transform, false);
        lightObject.transform.localPosition = Vector3.up * 2f;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.8f, 0.35f);
        light.range = 18f;
        light.intensity = 2.5f;
        light.shadows = LightShadows.None;
        if (scene.GetPrefab("vfx_WishbonePing") is { } pingPrefab) {
            GameObject ping = Object.Instantiate(pingPrefab, flare.transform, false);
            ping.name = "ping";
            // The copied ping loses its own network views and timers, so it lasts exactly as long
            // as the flare carrying it.
            foreach (ZNetView view in ping.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(view);
            foreach (TimedDestruction destruction in ping.GetComponentsInChildren<TimedDestruction>(true))
                Object.DestroyImmediate(destruction);
        }
        return flare;
    }

    /// <summary>
    /// The blast deals 40 fire and 30 blunt damage in a 4 unit radius and applies Burning; with a
    /// 0.5 second life and a hit interval of 0, it can hit only in its opening moment.
    /// </summary>
    private static GameObject BuildSnareBlast(ZNetScene scene) {
        Aoe aoe = EnemyAoe(NewPrefab("BBH_SnareBlast"), 4f);
        aoe.m_damage = new HitData.DamageTypes { m_fire = 40f, m_blunt = 30f };
        aoe.m_attackForce = 60f;
        aoe.m_ttl = 0.5f;
        aoe.m_hitInterval = 0f;
        aoe.m_statusEffect = "Burning";
        aoe.m_initiateEffect = Prefer(Fx(scene, "fx_fireball_staff_explosion"), Fx(scene, "fx_siegebomb_explosion"));
        return aoe.gameObject;
    }

    /// <summary>
    /// Bosses receive the Pinned effect instead of Tared.
    /// </summary>
    private static GameObject BuildTarSplash(ZNetScene scene) {
        Aoe aoe = EnemyAoe(NewPrefab("BBH_TarSplash"), 3.5f);
        aoe.m_statusEffect = "Tared";
        aoe.m_statusEffectIfBoss = PinnedSE;
        aoe.m_ttl = 0.5f;
        aoe.m_hitInterval = 0f;
        aoe.m_initiateEffect = Fx(scene, "vfx_BombBlob_explode_tar", "fx_blobtar_tarball_hit");
        return aoe.gameObject;
    }

    /// <summary>
    /// Reshapes the dynamite explosion into a tool blast that is mostly chop and pickaxe damage at
    /// tool tier 2 over 2.5 units. A failed clone is returned as null.
    /// </summary>
    private static GameObject BuildSapperBlast(ZNetScene scene) {
        GameObject blast = CloneVanilla(scene, "bombdynamite_explosion", "BBH_SapperBlast");
        if (blast?.GetComponent<Aoe>() is not { } aoe)
            return blast;
        aoe.m_useAttackSettings = false;
        aoe.m_damage = new HitData.DamageTypes { m_blunt = 8f, m_chop = 40f, m_pickaxe = 60f };
        aoe.m_toolTier = 2;
        aoe.m_radius = 2.5f;
        aoe.m_hitOwner = false;
        aoe.m_hitFriendly = false;
        aoe.m_canRaiseSkill = false;
        return blast;
    }

    /// <summary>
    /// The Aoe check comes first, so the GetComponent call below never returns null. The clone
    /// becomes a harmless buff that applies its status effect to the owner and to friendlies but
    /// never to enemies.
    /// </summary>
    private static GameObject CloneBurst(ZNetScene scene, string vanilla, string name, string statusEffect, float radius) {
        if (scene.GetPrefab(vanilla)?.GetComponent<Aoe>() == null) {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning(vanilla + " is gone, " + name + " won't work");
            return null;
        }
        GameObject burst = CloneVanilla(scene, vanilla, name);
        Aoe aoe = burst.GetComponent<Aoe>();
        aoe.m_statusEffect = statusEffect;
        aoe.m_radius = radius;
        aoe.m_useAttackSettings = false;
        aoe.m_damage = default;
        aoe.m_attackForce = 0f;
        aoe.m_hitOwner = true;
        aoe.m_hitSame = true;
        aoe.m_hitFriendly = true;
        aoe.m_hitEnemy = false;
        aoe.m_hitProps = false;
        aoe.m_ignorePVP = true;
        aoe.m_canRaiseSkill = false;
        aoe.m_hitInterval = 0f;
        return burst;
    }

    /// <summary>
    /// Needs the mist torch arrow to be tracked. The clone loses its ItemDrop and Floating
    /// components so it cannot be picked up, and it is not saved.
    /// </summary>
    private static GameObject BuildMistFlare() {
        if (!Arrows.TryGetValue(MistTorch, out GameObject arrow))
            return null;
        GameObject flare = Parking.Clone(arrow, "BBH_MistTorchFlare");
        foreach (Component component in flare.GetComponents<Component>())
            if (component is ItemDrop or Floating)
                Object.DestroyImmediate(component);
        if (flare.GetComponent<ZNetView>() is { } view)
            view.m_persistent = false;
        var timeout = flare.AddComponent<TimedDestruction>();
        timeout.m_timeout = MistFlareLifetime;
        timeout.m_triggerOnAwake = true;
        Runtime.Add(flare);
        return flare;
    }

    /// <summary>
    /// Clearing the equip check on the copied grappling point.
    /// </summary>
    private static GameObject BuildGrapplePoint(ZNetScene scene) {
        GameObject point = CloneVanilla(scene, "GrapplingPoint", "BBH_GrapplePoint");
        if (point?.GetComponent<GrapplingPoint>() is { } grappling)
            grappling.m_equipCheck = null;
        return point;
    }

    /// <summary>
    /// Needs the spirit caller staff's projectile to carry a SpawnAbility; otherwise it returns
    /// null, and both Register overloads try again on their next call.
    /// </summary>
    private static GameObject BuildSpiritCall(ObjectDB db) {
        GameObject staff = db.GetItemPrefab("StaffSpiritCaller");
        GameObject projectile = staff is not null ? ProjectileOf(staff) : null;
        if (projectile == null || projectile.GetComponent<SpawnAbility>() == null)
            return null;
        GameObject call = Parking.Clone(projectile, "BBH_SpiritCall");
        // Only clones with a network view are put in Runtime.
        if (call.GetComponent<ZNetView>() != null)
            Runtime.Add(call);
        SpawnAbility spawn = call.GetComponent<SpawnAbility>();
        // The spawn count no longer follows weapon level, spawning happens at the projectile
        // rather than the target, and every skill reference now points to Bows.
        spawn.m_setMaxInstancesFromWeaponLevel = false;
        spawn.m_spawnAtTarget = false;
        spawn.m_copySkill = Skills.SkillType.Bows;
        foreach (SpawnAbility.LevelUpSettings settings in spawn.m_levelUpSettings)
            settings.m_skill = Skills.SkillType.Bows;
        return call;
    }

    /// <summary>
    /// Searches every scene prefab, inactive children included, for a ShieldGenerator and prefers
    /// one with fuel items so the dome accepts the same fuel.
    /// </summary>
    private static GameObject BuildDome(ZNetScene scene) {
        List<ShieldGenerator> generators = scene.m_prefabs
            .Select(p => p != null ? p.GetComponentInChildren<ShieldGenerator>(true) : null)
            .Where(g => g != null)
            .ToList();
        ShieldGenerator template = generators.FirstOrDefault(g => g.m_fuelItems.Count > 0) ?? generators.FirstOrDefault();
        if (template == null) {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("No vanilla ShieldGenerator found, Bulwark arrows won't make a dome");
            return null;
        }
        GameObject dome = NewPrefab("BBH_BulwarkDome");
        GameObject shield = Child(dome, "dome");
        GameObject enabled = Child(dome, "enabled");
        // The flare particle system exists only to fill the generator's flare slot; its emission
        // is off, so it never emits.
        var flare = Child(dome, "flare").AddComponent<ParticleSystem>();
        ParticleSystem.EmissionModule emission = flare.emission;
        emission.enabled = false;
        var light = enabled.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.45f, 0.75f, 1f);
        light.range = 9f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;
        var generator = dome.AddComponent<ShieldGenerator>();
        generator.m_name = "$item_arrow_bulwark";
        generator.m_enabledObject = enabled;
        generator.m_shieldDome = shield;
        generator.m_addFuelSwitch = Child(dome, "switch").AddComponent<Switch>();
        // Copied into a new list, so the dome and the template do not share one fuel list.
        generator.m_fuelItems = new List<ItemDrop>(template.m_fuelItems);
        generator.m_maxFuel = 1;
        generator.m_defaultFuel = 1;
        // Read as fuel per damage point, one unit of fuel covers 1 / 0.0025 = 400 points of damage
        // before the dome shuts off.
        generator.m_fuelPerDamage = 0.0025f;
        generator.m_minShieldRadius = 3f;
        generator.m_maxShieldRadius = 7f;
        generator.m_startStopSpeed = 6f;
        generator.m_offWhenNoFuel = true;
        generator.m_enableAttack = false;
        generator.m_energyParticles = Array.Empty<ParticleSystem>();
        generator.m_energyParticlesFlare = flare;
        generator.m_coloredLights = new[] { light };
        generator.m_shieldHitEffects = template.m_shieldHitEffects;
        generator.m_shieldStart = template.m_shieldStart;
        generator.m_shieldStop = template.m_shieldStop;
        generator.m_fuelAddedEffects = new EffectList();
        generator.m_shieldLowLoopFuelStart = 0f;
        dome.AddComponent<BulwarkDomeLife>();
        return dome;
    }

    /// <summary>
    /// Adds an empty child under the parent, keeping its local transform.
    /// </summary>
    private static GameObject Child(GameObject parent, string name) {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// Maps each arrow name to the shot component that Attach adds to its projectile; Pinning,
    /// Harpoon and Torch have no entry.
    /// </summary>
    private static readonly Dictionary<string, System.Type> Shots = new() {
        { Signal, typeof(SignalShot) },
        { Snare, typeof(SnareShot) },
        { Mending, typeof(MendingShot) },
        { Aegis, typeof(AegisShot) },
        { Rift, typeof(RiftShot) },
        { Bulwark, typeof(BulwarkShot) },
        { Rimeward, typeof(RimeShot) },
        { Sapper, typeof(SapperShot) },
        { Tar, typeof(TarShot) },
        { Grapple, typeof(GrappleShot) },
        { Spirit, typeof(SpiritShot) },
        { MistTorch, typeof(MistTorchShot) }
    };

    /// <summary>The arrows that are used up when they hit.</summary>
    internal static readonly HashSet<string> SpentOnHit = new() {
        Signal, Snare, Mending, Aegis, Rift, Bulwark, Rimeward, Sapper, Tar, Grapple, Spirit, EitrBow.ArrowName
    };
    /// <summary>
    /// Keyed by prefab name; tracking another arrow with the same name replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Arrows = new();

    /// <summary>
    /// Stable name hashes, computed once, for comparison with status effect name hashes.
    /// </summary>
    internal static readonly int AegisHash = AegisSE.GetStableHashCode();
    internal static readonly int AegisSpentHash = AegisSpentSE.GetStableHashCode();
    internal static readonly int MendingHash = MendingSE.GetStableHashCode();
    internal static readonly int MendingSpentHash = MendingSpentSE.GetStableHashCode();
    internal static readonly int RimewardHash = RimewardSE.GetStableHashCode();
    internal static readonly int RimewardSpentHash = RimewardSpentSE.GetStableHashCode();
    internal static readonly int BulwarkSpentHash = BulwarkSpentSE.GetStableHashCode();
    internal static readonly int PoiseHash = PoiseSE.GetStableHashCode();
    internal static readonly int HarpoonedHash = "Harpooned".GetStableHashCode();

    /// <summary>
    /// Links each buff to its cooldown marker; Bulwark has a marker but no buff, so it has no
    /// entry.
    /// </summary>
    internal static readonly Dictionary<int, int> SpentFor = new() {
        { AegisHash, AegisSpentHash }, { MendingHash, MendingSpentHash }, { RimewardHash, RimewardSpentHash }
    };
    private static readonly HashSet<int> OurHashes = new() {
        AegisHash, AegisSpentHash, MendingHash, MendingSpentHash,
        PinnedSE.GetStableHashCode(), RimewardHash, RimewardSpentHash
    };
    /// <summary>
    /// Effects survive across database rebuilds and are re-added by name; Dressed records which of
    /// them already have visuals.
    /// </summary>
    private static readonly List<StatusEffect> Effects = new();
    private static readonly HashSet<StatusEffect> Dressed = new();
    /// <summary>
    /// Every prefab made at runtime, whether built, cloned or copied, passed to Parking.Register on
    /// each scene registration.
    /// </summary>
    private static readonly List<GameObject> Runtime = new();

    internal static void Track(GameObject arrow) => Arrows[arrow.name] = arrow;

    /// <summary>
    /// Tracks the arrow and hangs its shot component on its projectile.
    /// </summary>
    internal static void Attach(GameObject arrow) {
        Track(arrow);
        if (ProjectileOf(arrow) is not { } projectile)
            return;
        if (Shots.TryGetValue(arrow.name, out System.Type shot) && !projectile.GetComponent(shot))
            projectile.AddComponent(shot);
        // Only the mist torch arrow gets mist-clearing force fields, on both its item and its
        // projectile.
        if (arrow.name != MistTorch)
            return;
        MistField(arrow);
        MistField(projectile);
    }

    /// <summary>
    /// Gives the arrow its own copy of its projectile, without any demisters.
    /// </summary>
    internal static void OwnProjectile(GameObject arrow, string name) {
        // Clones the projectile under the new name and points the item at the clone, leaving the
        // shared original unchanged.
        ItemDrop.ItemData.SharedData shared = arrow.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (shared.m_attack.m_attackProjectile is not { } original)
            return;
        GameObject clone = Parking.Clone(original, name);
        // The whole object holding each demister is destroyed, not just the component.
        foreach (Demister demister in clone.GetComponentsInChildren<Demister>(true))
            Object.DestroyImmediate(demister.gameObject);
        shared.m_attack.m_attackProjectile = clone;
        Runtime.Add(clone);
    }

    /// <summary>
    /// Widens the particle force fields to the mist radius and makes each of them clear mist.
    /// </summary>
    private static void MistField(GameObject go) {
        // Each field reaches from 0 to MistRadius (12 units) with a slight outward pull of -0.08,
        // and gains a Demister unless it has one already.
        foreach (ParticleSystemForceField field in go.GetComponentsInChildren<ParticleSystemForceField>(true)) {
            field.startRange = 0f;
            field.endRange = MistRadius;
            field.gravity = -0.08f;
            if (field.GetComponent<Demister>() == null)
                field.gameObject.AddComponent<Demister>();
        }
    }
}
