// Stand-in for the game's combat: weapon attacks with ammo, flying projectiles, area bursts and the hits they deal.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public partial interface IDestructible
{
    void Damage(HitData hit);
}

[Serializable]
public partial class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Chop and pickaxe only hurt trees and rocks, so they are left out of the total.
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    [NonSerialized] public Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public HitData Clone() => (HitData)MemberwiseClone();
}

[Serializable]
public partial class Attack
{
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;
    public float m_projectileVel = 20f;
    public float m_projectileVelMin = 2f;
    public float m_attackHeight = 1.5f;
    public float m_attackEitr;
    public float m_drawEitrDrain;
    public bool m_bowDraw;
    public float m_drawDurationMin;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The equipped ammo if it fits the weapon and is still carried, otherwise the first fitting ammo in the inventory.
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo == null || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType || !character.GetInventory().ContainsItem(ammo))
            ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        return ammo;
    }

    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null)
            return true;
        character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
        return false;
    }

    /// <summary>
    /// Only checks that ammo can be found; the game's StartDraw also equips that ammo on the
    /// character, which this stub never does.
    /// </summary>
    public static bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) => HaveAmmo(character, weapon);

    /// <summary>
    /// Both arguments are ignored and the cost is always m_attackEitr, unlike the game, which
    /// lowers the cost as the wielder's weapon skill rises.
    /// </summary>
    public float GetAttackEitr(Humanoid character, ItemDrop.ItemData weapon) => m_attackEitr;

    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        m_ammoItem = null;
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
            return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null)
        {
            m_character.Message(MessageHud.MessageType.Center, "$msg_outof " + m_weapon.m_shared.m_ammoType);
            return false;
        }
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        m_ammoItem = ammoItem;
        return true;
    }

    // Pays the ammo, plays the weapon's trigger effect and fires at the character's current draw.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (!UseAmmo(out _))
            return false;
        weapon.m_shared.m_triggerEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        m_attackDrawPercentage = m_bowDraw ? character.GetAttackDrawPercentage() : 0f;
        // The burst fires at once. In the game, Start pays stamina and eitr and begins the attack
        // animation, and projectiles leave later on the animation's trigger event.
        FireProjectileBurst();
        return true;
    }

    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem?.m_shared.m_attack?.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null)
            return;
        HitData hit = new() { m_skill = m_weapon.m_shared.m_skillType, m_attacker = m_character };
        hit.m_damage.Add(m_weapon.m_shared.m_damages);
        StatusEffect effect = m_weapon.m_shared.m_attackStatusEffect;
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.m_shared.m_damages);
            effect = m_ammoItem.m_shared.m_attackStatusEffect ?? effect;
        }
        if (effect != null)
            hit.m_statusEffectHash = effect.NameHash();

        Transform body = m_character.transform;
        Vector3 origin = body.position + Vector3.up * m_attackHeight + body.forward * 0.5f;
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage) : m_projectileVel;
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject instance = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(body.forward));
            instance.GetComponent<IProjectile>()?.Setup(m_character, body.forward * speed, -1f, hit, m_weapon, m_ammoItem);
        }
    }
}

public partial class Projectile : IProjectile
{
    public GameObject m_visual;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_stayTTL = 1f;
    public float m_hitNoise = 50f;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public int m_toolTier;
    public HitData.DamageTypes m_damage;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new();
    public EffectList m_hitWaterEffects = new();
    public EffectList m_spawnOnHitEffects = new();
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public Vector3 m_spawnOffset;
    public bool m_spawnRandomRotation;
    public bool m_spawnFacingRotation;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;

    public Action<Collider, Vector3, bool> m_onHit;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammo;
    [NonSerialized] public bool m_didHit;
    [NonSerialized] public float m_age;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitNoise >= 0f)
            m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_statusEffectHash = hitData.m_statusEffectHash;
            m_skill = hitData.m_skill;
            m_toolTier = hitData.m_toolTier;
        }
        if (velocity != Vector3.zero)
            transform.rotation = Quaternion.LookRotation(velocity);
    }

    public void SetStayTTL(float ttl) => m_stayTTL = ttl;

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_didHit)
        {
            m_stayTTL -= dt;
            if (m_stayTTL <= 0f)
                Destroy(gameObject);
            return;
        }
        if (m_age > m_ttl)
        {
            Destroy(gameObject);
            return;
        }

        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        foreach (ShieldGenerator shield in ShieldGenerator.m_instances.ToArray())
        {
            if (shield && shield.Blocks(from, to))
            {
                m_didHit = true;
                shield.OnProjectileHit(this, to);
                Destroy(gameObject);
                return;
            }
        }
        if (ZoneSystem.instance != null && to.y < ZoneSystem.instance.m_waterLevel)
        {
            transform.position = to;
            OnHit(null, to, true, Vector3.up);
            return;
        }
        Vector3 step = to - from;
        if (step != Vector3.zero && Physics.Raycast(from, step, out RaycastHit hit, step.magnitude)
            && (m_owner == null || FindHitObject(hit.collider) != m_owner.gameObject))
        {
            transform.position = hit.point;
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position = to;
        if (m_vel != Vector3.zero)
            transform.rotation = Quaternion.LookRotation(m_vel);
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
            return;
        m_didHit = true;
        GameObject go = collider != null ? FindHitObject(collider) : null;
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        if (go != null && !water)
            Damage(go, hitPoint);
        SpawnOnHit(go, collider);
        if (collider != null && collider.GetComponent<ArcheryTarget>() is { } target)
            target.OnHit(this);
        m_onHit?.Invoke(collider, hitPoint, water);
    }

    private void Damage(GameObject go, Vector3 point)
    {
        HitData hit = new()
        {
            m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus,
            m_statusEffectHash = m_statusEffectHash, m_skill = m_skill, m_toolTier = m_toolTier,
            m_point = point, m_dir = m_vel.normalized, m_attacker = m_owner
        };
        if (go.GetComponent<Character>() is { } character)
        {
            if (character != m_owner && (m_owner == null || BaseAI.IsEnemy(m_owner, character)))
                character.Damage(hit);
        }
        else
        {
            go.GetComponent<IDestructible>()?.Damage(hit);
        }
    }

    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_groundHitOnly && (go == null || go.GetComponent<Heightmap>() == null))
            return;
        if (m_staticHitOnly && ((collider != null && collider.attachedRigidbody != null) || (go != null && go.GetComponent<IDestructible>() != null)))
            return;

        Vector3 position = transform.position + transform.TransformDirection(m_spawnOffset);
        Quaternion rotation = transform.rotation;
        if (m_spawnRandomRotation)
            rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        if (m_spawnFacingRotation)
            rotation = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        if (m_spawnOnHit != null && m_spawnOnHitChance > 0f && UnityEngine.Random.value <= m_spawnOnHitChance)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, position, rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, null, null, m_ammo);
        }
        m_spawnOnHitEffects.Create(position, Quaternion.identity);
    }

    // The object a collider belongs to: the nearest one up the hierarchy that is networked, a character or destructible.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
            return null;
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<ZNetView>() != null || t.GetComponent<Character>() != null || t.GetComponent<IDestructible>() != null)
                return t.gameObject;
        return collider.gameObject;
    }
}

public partial class Aoe : IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public bool m_useAttackSettings = true;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitProps = true;
    public bool m_ignorePVP;
    public bool m_canRaiseSkill = true;
    public string m_statusEffect = "";
    public string m_statusEffectIfBoss = "";
    public Skills.SkillType m_skill;
    public int m_toolTier;
    public EffectList m_initiateEffect = new();

    [NonSerialized] public Character m_owner;
    [NonSerialized] public float m_age;
    [NonSerialized] public int m_hits;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_skill = hitData.m_skill;
            m_toolTier = hitData.m_toolTier;
        }
    }

    private void Start()
    {
        m_initiateEffect.Create(transform.position, Quaternion.identity);
    }

    // Hits on the first frame, then every m_hitInterval (never again if it is 0) until m_ttl runs out.
    private void Update()
    {
        if (m_hits == 0 || (m_hitInterval > 0f && m_age >= m_hits * m_hitInterval))
        {
            m_hits++;
            HitAll();
        }
        m_age += Time.deltaTime;
        if (m_age >= m_ttl)
            Destroy(gameObject);
    }

    public void HitAll()
    {
        List<Character> characters = new();
        Character.GetCharactersInRange(transform.position, m_radius, characters);
        foreach (Character character in characters.Where(ShouldHit))
            character.Damage(MakeHit(character, character.transform.position));
        if (!m_hitProps)
            return;
        HashSet<GameObject> done = new();
        // Every collider in the scene is scanned and its distance measured here, unlike the game's
        // Aoe, which asks the physics engine for the colliders overlapping its area.
        foreach (Collider collider in UnityEngine.Object.FindObjectsOfType<Collider>())
        {
            if (Vector3.Distance(collider.ClosestPoint(transform.position), transform.position) > m_radius)
                continue;
            GameObject go = Projectile.FindHitObject(collider);
            if (done.Add(go) && go.GetComponent<Character>() == null && go.GetComponent<IDestructible>() is { } prop)
                prop.Damage(MakeHit(null, collider.transform.position));
        }
    }

    public bool ShouldHit(Character character)
    {
        if (character == null || character.IsDead())
            return false;
        if (character == m_owner)
            return m_hitOwner;
        if (m_owner == null)
            return m_hitEnemy;
        return BaseAI.IsEnemy(m_owner, character) ? m_hitEnemy : m_hitFriendly;
    }

    private HitData MakeHit(Character target, Vector3 point)
    {
        HitData hit = new()
        {
            m_damage = m_damage, m_pushForce = m_attackForce, m_skill = m_skill, m_toolTier = m_toolTier,
            m_skillLevel = m_owner != null ? m_owner.GetSkillLevel(m_skill) : 0f, m_point = point, m_dir = (point - transform.position).normalized, m_attacker = m_owner
        };
        string effect = target != null && target.IsBoss() && !string.IsNullOrEmpty(m_statusEffectIfBoss) ? m_statusEffectIfBoss : m_statusEffect;
        if (!string.IsNullOrEmpty(effect))
            hit.m_statusEffectHash = effect.GetStableHashCode();
        return hit;
    }
}
