// Stand-in for Valheim's creature brains (BaseAI, MonsterAI, Tameable, Procreation): a creature
// picks the nearest enemy in view, walks to it and attacks with its weapon at the weapon's pace,
// and calms down once nothing is left to fight; a tame one follows whoever commands it, eats what
// it is fed, and regenerates over time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private const float RegenInterval = 2f;
    private const float CalmSeconds = 5f;

    public float m_viewRange = 20f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;
    protected bool m_alerted;
    private float m_timeSinceHurt = 99999f;
    private float m_regenTimer;
    private float m_calmTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_character.m_onDamaged += OnDamaged;
    }

    protected virtual void Update()
    {
        if (!m_nview.IsValid() || m_character.IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        m_timeSinceHurt += dt;
        UpdateRegeneration(dt);
        UpdateAI(dt);
        UpdateCalm(dt);
    }

    /// <summary>An alerted creature calms down after a few seconds with nothing to fight.</summary>
    private void UpdateCalm(float dt)
    {
        m_calmTimer = m_targetCreature != null ? 0f : m_calmTimer + dt;
        if (m_calmTimer > CalmSeconds)
        {
            m_alerted = false;
        }
    }

    protected virtual void UpdateAI(float dt)
    {
    }

    /// <summary>Heals the whole health over the character's regeneration time, in steps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer <= RegenInterval)
        {
            return;
        }
        m_regenTimer = 0f;
        float delta = GetWorldTimeDelta();
        m_character.Heal(m_character.GetMaxHealth() / m_character.m_regenAllHPTime * delta);
    }

    /// <summary>Seconds of world time since the last call.</summary>
    private float GetWorldTimeDelta()
    {
        float now = Time.time;
        float last = m_nview.GetZDO().GetFloat("worldTime", now);
        m_nview.GetZDO().Set("worldTime", now);
        return now - last;
    }

    private void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        Alert();
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
        }
    }

    public void Alert()
    {
        m_alerted = true;
        m_calmTimer = 0f;
    }

    public bool IsAlerted() => m_alerted;

    public Character GetTargetCreature() => m_targetCreature;

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    /// <summary>Tame creatures side with the players; others fight every other faction.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public Action<ItemDrop> m_onConsumedItem;

    private GameObject m_follow;
    private bool m_despawnInDay;
    private float m_timeSinceAttack = 99999f;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;

    protected override void UpdateAI(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        m_timeSinceAttack += dt;
        if (m_despawnInDay && EnvMan.instance != null && EnvMan.instance.IsDay() && m_targetCreature == null)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = FindEnemy();
        }
        if (m_targetCreature != null)
        {
            m_alerted = true;
            Vector3 to = m_targetCreature.transform.position - transform.position;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (to.magnitude > range)
            {
                m_character.SetMoveDir(to.normalized);
                return;
            }
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetLookDir(to);
            if (weapon != null && m_timeSinceAttack >= weapon.m_shared.m_aiAttackInterval && humanoid.StartAttack(m_targetCreature, false))
            {
                m_timeSinceAttack = 0f;
            }
            return;
        }
        UpdateConsume();
        if (m_follow != null)
        {
            Vector3 to = m_follow.transform.position - transform.position;
            m_character.SetMoveDir(to.magnitude > 3f ? to.normalized : Vector3.zero);
        }
        else
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    private Character FindEnemy()
    {
        Character best = null;
        var near = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_viewRange, near);
        foreach (Character other in near)
        {
            if (!other.IsDead() && IsEnemy(m_character, other) && (best == null
                || Vector3.Distance(other.transform.position, transform.position) < Vector3.Distance(best.transform.position, transform.position)))
            {
                best = other;
            }
        }
        return best;
    }

    /// <summary>A hungry tame creature eats an item it likes from the ground nearby.</summary>
    private void UpdateConsume()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (m_consumeItems.Count == 0 || tameable == null || !tameable.IsHungry())
        {
            return;
        }
        foreach (ItemDrop item in ItemDrop.GetInstances())
        {
            if (Vector3.Distance(item.transform.position, transform.position) < m_consumeSearchRange
                && m_consumeItems.Exists(c => c.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name))
            {
                m_onConsumedItem?.Invoke(item);
                ZNetScene.instance.Destroy(item.gameObject);
                return;
            }
        }
    }
}

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_startsTamed;
    public bool m_commandable = true;
    public float m_fedDuration = 30f;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Skills.SkillType m_levelUpOwnerSkill;
    public ItemDrop m_saddleItem;
    public GameObject m_saddle;
    public List<string> m_randomStartingName = new List<string>();
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    private float m_lastPetTime = -99999f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }
        if (m_startsTamed)
        {
            m_nview.GetZDO().Set("tamed", true);
        }
    }

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!IsTamed())
        {
            return GetHoverName() + " ( Wild )";
        }
        return GetHoverName() + " ( Tame )\n[<color=yellow><b>$KEY_Use</b></color>] Pet";
    }

    public string GetHoverName()
    {
        string name = m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";
        return name.Length > 0 ? name : Localization.instance.Localize(m_character.m_name);
    }

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);

    /// <summary>Pets a tame creature, at most once a second; a commandable one is also commanded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed() || Time.time - m_lastPetTime <= 1f)
        {
            return false;
        }
        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable)
        {
            Command(user);
        }
        else
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " loves you.");
        }
        return true;
    }

    /// <summary>Starts following the user, or stays when it already follows them.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI == null)
        {
            return;
        }
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (message)
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + (follow ? " follows you." : " stays."));
        }
    }

    /// <summary>Only a saddle can be used on a tame creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_saddleItem != null && item.m_shared.m_name == m_saddleItem.m_itemData.m_shared.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry())
        {
            m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        }
        m_nview.GetZDO().Set("TameLastFeeding", Time.time);
    }

    public bool IsHungry()
    {
        return Time.time - m_nview.GetZDO().GetFloat("TameLastFeeding", -99999f) > m_fedDuration;
    }
}

/// <summary>
/// Empty, so tame creatures never breed here, while Valheim's Procreation makes offspring.
/// </summary>
public class Procreation : MonoBehaviour
{
}
