// Stand-in for the game's status effect manager: the effects on one character, adding, looking up, removing and expiring them.
using System.Collections.Generic;
using System.Linq;

public partial class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (!resetTime) return null;
            existing.ResetTime();
            return existing;
        }

        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        StatusEffect effect = template.Clone();
        effect.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) =>
        m_statusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        m_statusEffects.Remove(effect);
        effect.Stop();
        return true;
    }

    public void OnDamaged(HitData hit)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
            effect.OnDamaged(hit, hit.m_attacker);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            m_statusEffects.Remove(effect);
            effect.Stop();
        }
    }
}
