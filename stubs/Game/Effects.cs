// Stand-in for the game's effects and world pieces: effect lists, worn equipment visuals, the camera, shield domes and small world components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    // Instantiates every enabled prefab of the given variant; attached ones follow the parent, scaled ones take the scale.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default)
    {
        List<GameObject> created = new();
        foreach (EffectData effect in m_effectPrefabs ?? Array.Empty<EffectData>())
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
                continue;
            if (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant)
                continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
                instance.transform.SetParent(baseParent, true);
            if (effect.m_scale)
                instance.transform.localScale = instance.transform.localScale * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public partial class VisEquipment
{
    public ZNetView m_nViewOverride;
    public Transform m_rightHand;
    public Transform m_leftHand;

    /// <summary>
    /// Only the two hands are handled here, and the held items come from local fields set through
    /// SetRightItem and SetLeftItem. The game's version reads every equipment slot from the network
    /// object's data and shows armour and back items as well.
    /// </summary>
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public string m_rightItem = "";
    [NonSerialized] public string m_leftItem = "";
    [NonSerialized] public int m_leftItemVariant;
    [NonSerialized] public int m_currentRightItemHash;
    [NonSerialized] public int m_currentLeftItemHash;
    [NonSerialized] public int m_currentLeftItemVariant;
    [NonSerialized] public GameObject m_rightItemInstance;
    [NonSerialized] public GameObject m_leftItemInstance;

    public void Awake()
    {
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateEquipmentVisuals();
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        m_leftItemVariant = variant;
    }

    // Re-attaches each hand's item when what it holds has changed.
    public void UpdateEquipmentVisuals()
    {
        int right = string.IsNullOrEmpty(m_rightItem) ? 0 : m_rightItem.GetStableHashCode();
        if (right != m_currentRightItemHash)
        {
            Destroy(m_rightItemInstance);
            m_currentRightItemHash = right;
            m_rightItemInstance = right != 0 ? AttachItem(right, 0, m_rightHand != null ? m_rightHand : transform) : null;
        }
        int left = string.IsNullOrEmpty(m_leftItem) ? 0 : m_leftItem.GetStableHashCode();
        if (left != m_currentLeftItemHash || m_leftItemVariant != m_currentLeftItemVariant)
        {
            Destroy(m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_currentLeftItemVariant = m_leftItemVariant;
            m_leftItemInstance = left != 0 ? AttachItem(left, m_leftItemVariant, m_leftHand != null ? m_leftHand : transform) : null;
        }
    }

    // A copy of the item prefab's "attach" child, placed on the joint.
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null)
            return null;
        GameObject instance = Instantiate(attach.gameObject, joint, false);
        instance.SetActive(true);
        instance.transform.localPosition = attach.localPosition;
        instance.transform.localRotation = attach.localRotation;
        return instance;
    }
}

public partial class GameCamera
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_height = 1.8f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    public void UpdateCamera(float dt)
    {
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    // Behind and above the local player, looking the way the player faces.
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        // The dt argument goes unused here: this stub moves the camera straight to a fixed point
        // behind and above the player, with no smoothing, zoom or check for walls. The game's
        // camera eases toward its target and pulls in when something blocks the view.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        rot = player.transform.rotation;
        pos = player.transform.position + Vector3.up * m_height - rot * Vector3.forward * m_distance;
    }
}

public partial class ShieldGenerator
{
    public static List<ShieldGenerator> m_instances = new();
    public static int m_instanceChangeID;
    public static ShieldDomeImageEffect m_shieldDomeEffect;

    public string m_name = "";
    public GameObject m_enabledObject;
    public GameObject m_shieldDome;
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new();
    public int m_maxFuel = 10;
    public int m_defaultFuel;
    public float m_fuelPerDamage = 0.01f;
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public float m_startStopSpeed = 1f;
    public bool m_offWhenNoFuel;
    public bool m_enableAttack;
    public ParticleSystem[] m_energyParticles = Array.Empty<ParticleSystem>();
    public ParticleSystem m_energyParticlesFlare;
    public Light[] m_coloredLights = Array.Empty<Light>();
    public EffectList m_shieldHitEffects = new();
    public EffectList m_shieldStart = new();
    public EffectList m_shieldStop = new();
    public EffectList m_fuelAddedEffects = new();
    public float m_shieldLowLoopFuelStart;

    /// <summary>
    /// In this stub, fuel lives only in this field, so it is neither saved nor shared with other
    /// clients. The game's shield generator keeps its fuel in the network object's data.
    /// </summary>
    [NonSerialized] public float m_fuel;

    private void Awake()
    {
        m_fuel = m_defaultFuel;
    }

    private void Start()
    {
        m_instances.Add(this);
        m_instanceChangeID++;
        m_shieldDomeEffect?.AddShield(this);
        m_shieldStart.Create(transform.position, Quaternion.identity);
    }

    private void OnDestroy()
    {
        if (m_instances.Remove(this))
            m_instanceChangeID++;
        m_shieldDomeEffect?.RemoveShield(this);
    }

    public float GetFuel() => m_fuel;

    public bool IsEnabled() => m_fuel > 0f || !m_offWhenNoFuel;

    // Shrinks from the largest radius at full fuel to the smallest as fuel runs low; none once switched off.
    public float GetRadius() =>
        IsEnabled() ? Mathf.Lerp(m_minShieldRadius, m_maxShieldRadius, m_maxFuel > 0 ? m_fuel / m_maxFuel : 1f) : 0f;

    // Whether a move from outside the dome ends inside it.
    public bool Blocks(Vector3 from, Vector3 to)
    {
        float radius = GetRadius();
        return radius > 0f && Vector3.Distance(from, transform.position) > radius && Vector3.Distance(to, transform.position) <= radius;
    }

    public void OnProjectileHit(Projectile projectile, Vector3 point)
    {
        m_fuel = Mathf.Max(0f, m_fuel - projectile.m_damage.GetTotalDamage() * m_fuelPerDamage);
        m_shieldHitEffects.Create(point, Quaternion.identity);
        if (m_enabledObject != null)
            m_enabledObject.SetActive(IsEnabled());
    }
}

public partial class ShieldDomeImageEffect
{
    public List<ShieldGenerator> m_shields = new();

    private void Awake()
    {
        ShieldGenerator.m_shieldDomeEffect = this;
    }

    private void OnDestroy()
    {
        if (ShieldGenerator.m_shieldDomeEffect == this)
            ShieldGenerator.m_shieldDomeEffect = null;
    }

    public void AddShield(ShieldGenerator shield)
    {
        if (!m_shields.Contains(shield))
            m_shields.Add(shield);
    }

    public void RemoveShield(ShieldGenerator shield)
    {
        m_shields.Remove(shield);
    }
}

public partial class SpawnAbility : IProjectile
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel = 1;
    }

    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public bool m_setMaxInstancesFromWeaponLevel;
    public bool m_spawnAtTarget;
    public Skills.SkillType m_copySkill;
    public List<LevelUpSettings> m_levelUpSettings = new();

    [NonSerialized] public Character m_owner;
    [NonSerialized] public List<GameObject> m_spawned = new();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only the owner is kept. Velocity, hit noise, hit data, weapon and ammo are ignored, and
        // m_spawnAtTarget, m_copySkill and m_setMaxInstancesFromWeaponLevel change nothing in this
        // stub, while the game's ability reads them when it places and sets up what it spawns.
        m_owner = owner;
        Spawn();
    }

    // The level is the highest one whose skill the owner has reached.
    public int GetLevel() =>
        m_levelUpSettings.Where(s => m_owner != null && m_owner.GetSkillLevel(s.m_skill) >= s.m_skillLevel)
            .Select(s => s.m_setLevel).DefaultIfEmpty(1).Max();

    public void Spawn()
    {
        int level = GetLevel();
        foreach (GameObject prefab in m_spawnPrefab.Where(p => p != null))
        {
            GameObject spawned = Instantiate(prefab, transform.position, Quaternion.identity);
            if (spawned.GetComponent<Character>() is { } character)
                character.SetLevel(level);
            m_spawned.Add(spawned);
        }
    }
}

public partial class TimedDestruction
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake)
            Invoke(nameof(Trigger), m_timeout);
    }

    public void Trigger()
    {
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            Destroy(gameObject);
    }
}

public partial class GrapplingPoint
{
    public string m_equipCheck = "";

    [NonSerialized] public Character m_owner;

    public bool CanAttach(GameObject hitObject) => hitObject == null || hitObject.GetComponentInParent<GrapplingBlocker>() == null;

    // Hooks the owner on, if they wear the item m_equipCheck names (when it names one).
    public bool Activate(Character owner)
    {
        if (!string.IsNullOrEmpty(m_equipCheck) && !(owner is Humanoid humanoid && humanoid.GetInventory().GetAllItems()
                .Any(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == m_equipCheck)))
            return false;
        m_owner = owner;
        return true;
    }
}

public partial class ArcheryTarget
{
    public List<ItemDrop> m_returnAmmo = new();

    // The index of the ammo this target hands back for the projectile's arrow, or -1.
    public int FindAmmoIndex(Projectile projectile)
    {
        if (projectile == null || projectile.m_ammo == null)
            return -1;
        return m_returnAmmo.FindIndex(a => a != null && a.m_itemData.m_shared.m_name == projectile.m_ammo.m_shared.m_name);
    }

    // Hands the arrow back to the one who shot it, if it is one this target returns.
    public void OnHit(Projectile projectile)
    {
        int index = FindAmmoIndex(projectile);
        if (index >= 0 && projectile.m_owner is Humanoid shooter)
            shooter.GetInventory().AddItem(m_returnAmmo[index].gameObject, 1);
    }
}
