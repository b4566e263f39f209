// Stand-in for Valheim's player (Player): the local player with its save data, food and eitr,
// messages, recipes and crafting checks, controls, mouse look, sitting and teleporting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's Player with a fixed food timer, a ten-second regen tick and a two-second
/// teleport, all driven from Update.
/// </summary>
public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    private class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    private const float BaseHealth = 25f;
    private const float BaseStamina = 50f;
    /// <summary>
    /// Every food lasts the same 1800 seconds here; in Valheim each item sets its own burn time.
    /// </summary>
    private const float FoodSeconds = 1800f;
    private const float RegenSeconds = 10f;
    private const float TeleportSeconds = 2f;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxPlaceDistance = 5f;

    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "";
    private float m_eitr;
    private float m_maxEitr;
    private float m_regenTimer;
    private float m_lookYaw;
    private float m_lookPitch;
    private bool m_crouchToggled;
    private Transform m_attachPoint;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
        UpdateFood(0f, true);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>Called by the game when the player is spawned for a profile.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                player.Message(type, msg, 0, icon);
            }
        }
    }

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    /// <summary>The learned level with what the running status effects add.</summary>
    public override float GetSkillLevel(Skills.SkillType skill)
    {
        float level = m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills?.RaiseSkill(skill, value);
    }

    public override float GetEitr() => m_eitr;

    public override float GetMaxEitr() => m_maxEitr;

    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);

    public override void AddEitr(float eitr) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + eitr);

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        m_regenTimer += dt;
        if (m_regenTimer >= RegenSeconds)
        {
            m_regenTimer = 0f;
            float multiplier = 1f;
            m_seman.ModifyHealthRegen(ref multiplier);
            Heal(GetHealthRegen() * multiplier);
        }
        if (m_teleporting)
        {
            m_teleportTimer += dt;
            if (m_teleportTimer >= TeleportSeconds)
            {
                transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
                m_teleporting = false;
            }
        }
        if (m_attachPoint != null)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        }
    }

    /// <summary>A tenth of the food's health every tick, at least 1.</summary>
    public float GetHealthRegen()
    {
        float regen = 0f;
        foreach (Food food in m_foods)
        {
            regen += food.m_item.m_shared.m_food / 10f;
        }
        return Mathf.Max(1f, regen);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = BaseHealth;
        stamina = BaseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_item.m_shared.m_food;
            stamina += food.m_item.m_shared.m_foodStamina;
            eitr += food.m_item.m_shared.m_foodEitr;
        }
    }

    /// <summary>Food runs out over time; the maximum health and eitr follow what is eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foods.RemoveAll(f => (f.m_time -= dt) <= 0f);
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    /// <summary>
    /// Eats food, applies the consume effect and takes one item. An effect still running, or one
    /// of the same category, refuses the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        StatusEffect effect = shared.m_consumeStatusEffect;
        if (effect != null && (m_seman.HaveStatusEffect(effect.NameHash()) || m_seman.HaveStatusEffectCategory(effect.m_category)))
        {
            Message(MessageHud.MessageType.Center, "You can't consume that yet.");
            return false;
        }
        bool isFood = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        if (isFood)
        {
            // Only a food with the same name is refused; this stub sets no cap on how many
            // different foods run at once, unlike Valheim's limit of three.
            if (m_foods.Exists(f => f.m_item.m_shared.m_name == shared.m_name))
            {
                Message(MessageHud.MessageType.Center, "You have eaten that already.");
                return false;
            }
            m_foods.Add(new Food { m_item = item.Clone(), m_time = FoodSeconds });
            UpdateFood(0f, true);
            Heal(shared.m_food);
            AddEitr(shared.m_foodEitr);
        }
        if (effect != null)
        {
            m_seman.AddStatusEffect(effect, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>Every enabled recipe of the item database whose item exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        // Every enabled recipe is offered, known or not and with no crafting station check, unlike
        // Valheim.
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null)
            {
                available.Add(recipe);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // Every piece counts as known in this stub; Valheim checks the pieces the player has
        // learned.
        if (mode == RequirementMode.IsKnown)
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null
                && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
            }
        }
    }

    /// <summary>In place mode while a tool with build pieces is in hand.</summary>
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;

    /// <summary>
    /// The player controller passes the frame's input here. The stand-in moves, crouches, runs
    /// and attacks from it; jumping and dodging have no effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // block, autoRun and the hold flags are ignored as well, though Valheim acts on them.
        if (m_attachPoint != null && movedir.sqrMagnitude > 0.01f)
        {
            AttachStop();
        }
        SetMoveDir(transform.rotation * movedir);
        m_run = run;
        m_crouchToggled = crouch;
        if (attack)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack)
        {
            StartAttack(null, true);
        }
    }

    /// <summary>Turns the player with the mouse; the pitch stays within ±89 degrees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        // m_lookPitch is kept but never enters the rotation or m_lookDir, so aim stays level;
        // Valheim's look direction follows the pitch.
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_lookDir = transform.forward;
    }

    public void SetMouseLookForward(bool includePitch = true)
    {
        m_lookYaw = transform.rotation.eulerAngles.y;
        if (includePitch)
        {
            m_lookPitch = 0f;
        }
    }

    public bool IsCrouching() => m_crouchToggled;

    /// <summary>
    /// Always null in this stub, even while attached to a helm; Valheim returns the ship being
    /// steered.
    /// </summary>
    public Ship GetControlledShip() => null;

    public bool IsAttached() => m_attachPoint != null;

    public void AttachStart(Transform attachPoint)
    {
        m_attachPoint = attachPoint;
    }

    public void AttachStop()
    {
        m_attachPoint = null;
    }

    /// <summary>
    /// Always false here, so no cutscene ever holds the player.
    /// </summary>
    public bool InCutscene() => false;

    public bool IsTeleporting() => m_teleporting;

    /// <summary>The player arrives after a short load; a teleport already under way refuses another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored and the wait is always TeleportSeconds.
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }
}
