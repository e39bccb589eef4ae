// Stand-in for the game's status effects: timed effects on a character, stat changes, healing over time and damage shields.
using System;
using UnityEngine;

public partial class StatusEffect
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public float m_ttl;
    public EffectList m_startEffects = new();
    public EffectList m_stopEffects = new();
    public int m_nameHash;

    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;
    [NonSerialized] public int m_itemLevel;
    [NonSerialized] public float m_skillLevel;
    [NonSerialized] public GameObject[] m_startEffectInstances = Array.Empty<GameObject>();

    public int NameHash()
    {
        if (m_nameHash == 0)
            m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    // A copy for one character, keeping the template's name.
    public StatusEffect Clone()
    {
        // This stub copies the effect with Instantiate, which makes a new Unity object; the game's
        // Clone makes a memberwise copy instead.
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        return clone;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
        m_itemLevel = itemLevel;
        m_skillLevel = skillLevel;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        Transform body = character.transform;
        m_startEffectInstances = m_startEffects.Create(body.position, body.rotation, body);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemainingTime() => m_ttl - m_time;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        foreach (GameObject instance in m_startEffectInstances)
            if (instance != null)
                Destroy(instance);
        m_startEffectInstances = Array.Empty<GameObject>();
        if (m_character != null)
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
    }

    public virtual void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }
}

public partial class SE_Stats
{
    public float m_healthOverTime;
    public float m_healthOverTimeInterval = 5f;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;

    [NonSerialized] public float m_healTimer;

    // Heals m_healthOverTime in equal parts, one every m_healthOverTimeInterval, spread over the effect's life.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime <= 0f || m_healthOverTimeInterval <= 0f || m_character == null)
            return;
        m_healTimer += dt;
        if (m_healTimer < m_healthOverTimeInterval)
            return;
        m_healTimer -= m_healthOverTimeInterval;
        float ticks = m_ttl > 0f ? Mathf.Max(1f, m_ttl / m_healthOverTimeInterval) : 1f;
        m_character.SetHealth(m_character.GetHealth() + m_healthOverTime / ticks);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
        if (m_maxMaxFallSpeed > 0f && maxFallSpeed > m_maxMaxFallSpeed)
            maxFallSpeed = m_maxMaxFallSpeed;
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
    }
}

public partial class SE_Shield
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public float m_ttlPerItemLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public EffectList m_hitEffects = new();
    public EffectList m_breakEffects = new();

    [NonSerialized] public float m_damage;
    [NonSerialized] public float m_totalAbsorbDamage;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        m_ttl += m_ttlPerItemLevel * itemLevel;
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        m_damage = 0f;
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * m_skillLevel;
    }

    // Soaks hits until the absorbed total is passed; the part of the breaking hit beyond it goes through.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f || IsDone())
            return;
        float left = m_totalAbsorbDamage - m_damage;
        m_damage += total;
        hit.ApplyModifier(total > left ? (total - left) / total : 0f);
        Vector3 point = m_character != null ? m_character.GetCenterPoint() : hit.m_point;
        if (m_damage > m_totalAbsorbDamage)
            m_breakEffects.Create(point, Quaternion.identity);
        else
            m_hitEffects.Create(point, Quaternion.identity);
    }

    public override bool IsDone() => m_damage > m_totalAbsorbDamage || base.IsDone();
}

public partial class SE_React
{
    public float m_ttlPerItemLevel;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        m_ttl += m_ttlPerItemLevel * itemLevel;
    }
}
