// Stand-in for the game's creatures: health, eitr, jumping and falling, damage, status effects, skills, factions and the list of living characters.
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    /// <summary>
    /// This stub has only two factions. The game has many more, and its BaseAI.IsEnemy decides from
    /// them which pairs fight.
    /// </summary>
    public enum Faction
    {
        Players,
        Monsters
    }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public int m_level = 1;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_maxEitr;
    public float m_maxAirAltitude;
    public bool m_onGround = true;
    public float m_jumpForce = 8f;
    public float m_maxFallSpeed = 20f;
    public bool m_crouchToggled;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public SEMan m_seman;

    private float m_currentHealth;
    private float m_eitr;
    private bool m_dead;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_currentHealth = m_health;
        m_eitr = m_maxEitr;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        if (!m_dead) m_seman.Update(Time.deltaTime);
        if (!m_onGround && m_body != null) UpdateFall(Time.deltaTime);
    }

    // Leaves the ground upwards; gravity then brings the body back down.
    public void Jump()
    {
        if (!m_onGround || m_body == null) return;
        m_onGround = false;
        m_body.velocity = Vector3.up * m_jumpForce;
    }

    // Falls no faster than the status effects allow, until the body reaches the ground height.
    private void UpdateFall(float dt)
    {
        float maxFall = m_maxFallSpeed;
        foreach (StatusEffect effect in m_seman.GetStatusEffects()) effect.ModifyMaxFallSpeed(m_maxFallSpeed, ref maxFall);
        Vector3 vel = m_body.velocity;
        vel.y = Mathf.Max(vel.y - 20f * dt, -maxFall);
        Vector3 p = transform.position + vel * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        m_onGround = p.y <= ground;
        if (m_onGround) (p.y, vel) = (ground, Vector3.zero);
        m_body.velocity = vel;
        transform.position = p;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (Vector3.Distance(character.transform.position, point) <= radius)
                characters.Add(character);
    }

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public bool IsTamed() => m_tamed;

    public bool IsDead() => m_dead;

    public void SetLevel(int level) => m_level = level;

    public bool IsOnGround() => m_onGround;

    public bool IsCrouching() => m_crouchToggled;

    /// <summary>
    /// A fixed point one unit above the feet, unlike the game, which takes the centre of the
    /// character's collider bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public SEMan GetSEMan() => m_seman;

    public float GetHealth() => m_currentHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_health);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public float GetEitr() => m_eitr;

    public float GetMaxEitr() => m_maxEitr;

    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;

    public void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);

    public void AddEitr(float amount) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + amount);

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>
    /// The hit is applied directly. The game sends it as a network call to the character's owner,
    /// and its RPC_Damage also weighs blocking, armour and resistances before health drops.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        m_seman.OnDamaged(hit);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, 0, hit.m_skillLevel);
        SetHealth(m_currentHealth - hit.GetTotalDamage());
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class BaseAI
{
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return Side(a) != Side(b);
    }

    private static Character.Faction Side(Character character) =>
        character.IsTamed() ? Character.Faction.Players : character.m_faction;
}

public partial class Tameable
{
    public void Tame()
    {
        if (GetComponent<Character>() is { } character) character.m_tamed = true;
    }
}

public partial class Skills
{
    public enum SkillType
    {
        None,
        /// <summary>
        /// This enum has only two skills, unlike the game's, which lists many more and gives Bows a
        /// different number.
        /// </summary>
        Bows
    }

    public readonly Dictionary<SkillType, float> m_levels = new();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
}
