// Stand-in for Valheim's status effects and skills (StatusEffect, SE_Stats, SE_Shield, SEMan,
// Skills): effects that run for their time to live on a character and change its numbers, and
// skill levels that rise with use.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates Valheim's status effects and skills: SEMan copies each effect it adds, ticks it and
/// drops it at its time to live.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual string GetTooltipString() => m_tooltip;
}

/// <summary>
/// Only the up-front health and eitr, the health regen multiplier, the skill level modifier and the
/// damage modifier take effect in this stub; the over-time, stamina, noise and stealth fields do
/// nothing, unlike Valheim.
/// </summary>
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_sneakStaminaUseModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f)
        {
            character.Heal(m_healthUpFront);
        }
        if (m_eitrUpFront > 0f)
        {
            character.AddEitr(m_eitrUpFront);
        }
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All)
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_skillLevel)
        {
            level += m_skillLevelModifier;
        }
    }
}

/// <summary>
/// Absorbs nothing in this stub: damage passes straight through and the effect lists are never
/// played, unlike Valheim's shield.
/// </summary>
public class SE_Shield : StatusEffect
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();
}

/// <summary>A character's running status effects, kept by name hash.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
            }
            return running;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        return m_statusEffects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool HaveStatusEffectCategory(string category)
    {
        return !string.IsNullOrEmpty(category) && m_statusEffects.Exists(e => e.m_category == category);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
            }
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySkillLevel(skill, ref level);
        }
    }
}

/// <summary>Levels run from 0 to 100; each use raises a skill by the amount given.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        All = 999
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType != SkillType.None)
        {
            // The factor is added straight to the level; Valheim instead raises a skill through
            // its learn rate and accumulated progress toward the next level.
            m_levels[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + factor);
        }
    }
}
