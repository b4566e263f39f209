// Stand-in for Valheim's base character (Character): health, levels, damage, staggering and death,
// status effects, skill rolls, eitr for those that have it, each character's own radius, the ship
// it stands on and messages. Movement is a plain step along the move direction; nothing is
// animated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_regenAllHPTime = 3600f;
    public Transform m_eye;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;
    // The radius of the character's collider, at scale 1.
    [SerializeField]
    private float m_radius = 0.5f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    private HitData m_lastHit;
    private float m_maxAirAltitude;
    private float m_staggerTimer;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        SetupMaxHealth();
        if (GetHealth() <= 0f)
        {
            SetHealth(GetMaxHealth());
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        m_staggerTimer -= dt;
        UpdateMotion();
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
        {
            if (Vector3.Distance(character.transform.position, point) < radius)
            {
                characters.Add(character);
            }
        }
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public bool IsDead() => m_dead;

    public bool IsTamed()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null && tameable.IsTamed();
    }

    public bool IsBoss() => m_boss;

    public virtual bool InAttack() => false;

    public bool IsStaggering() => m_staggerTimer > 0f;

    public int GetLevel() => m_nview.GetZDO().GetInt("level", 1);

    public void SetLevel(int level)
    {
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat("health");

    public void SetHealth(float health) => m_nview.GetZDO().Set("health", Mathf.Min(health, GetMaxHealth()));

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", m_health);

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    /// <summary>Each level adds the base health again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupMaxHealth()
    {
        SetMaxHealth(m_health * GetLevel());
    }

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead())
        {
            SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
        }
    }

    /// <summary>
    /// A sneak attack (a creature that has not noticed anyone) takes the hit's backstab bonus as
    /// a damage multiplier; status effects see the hit first; what is left comes off the health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        m_lastHit = hit;
        BaseAI ai = GetComponent<BaseAI>();
        if (hit.m_backstabBonus > 1f && ai != null && !ai.IsAlerted())
        {
            hit.m_damage.Modify(hit.m_backstabBonus);
        }
        m_seman.OnDamaged(hit, hit.GetAttacker());
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        // A hit of half the maximum health or more knocks the character off balance for a second.
        if (damage * hit.m_staggerMultiplier >= GetMaxHealth() * 0.5f)
        {
            m_staggerTimer = 1f;
        }
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        LevelEffects levels = GetComponentInChildren<LevelEffects>();
        foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
            if (ragdoll != null && levels != null)
            {
                levels.GetColorChanges(out float hue, out float saturation, out float value);
                ragdoll.Setup(hue, saturation, value);
            }
        }
        m_onDeath?.Invoke();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey))
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Steps the character along its move direction; the game's physics are not rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion()
    {
        if (m_moveDir.sqrMagnitude > 0.0001f && !IsDead())
        {
            float speed = m_run ? m_runSpeed : m_speed;
            transform.position += Vector3.ClampMagnitude(m_moveDir, 1f) * speed * Time.deltaTime;
        }
    }

    public Vector3 GetCenterPoint() => transform.position + transform.up * 1f;

    public float GetRadius() => m_radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);

    public SEMan GetSEMan() => m_seman;

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    /// <summary>A roll between a floor that rises with the skill and 1; at full skill it is 1.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return UnityEngine.Random.Range(Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill)), 1f);
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual float GetEitr() => 0f;

    public virtual float GetMaxEitr() => 0f;

    public virtual bool HaveEitr(float amount = 0f) => GetEitr() >= amount;

    public virtual void UseEitr(float eitr)
    {
    }

    public virtual void AddEitr(float eitr)
    {
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
            transform.rotation = Quaternion.LookRotation(m_lookDir);
        }
    }

    /// <summary>The ship under the character's feet, found by a short ray down that passes through characters.</summary>
    public Ship GetStandingOnShip()
    {
        Vector3 from = transform.position + Vector3.up * 0.5f;
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 1.5f, ~LayerMask.GetMask("character"), QueryTriggerInteraction.Ignore))
        {
            return hit.collider.GetComponentInParent<Ship>();
        }
        return null;
    }

    /// <summary>Only the local player sees a message.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool logToConsole = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }
}
