// Stand-in for Valheim's items and recipes (ItemDrop, ItemDrop.ItemData, its SharedData, Attack,
// Recipe, Piece, PieceTable, CraftingStation, Vector2i): item data with the game's damage, armour,
// block and tooltip rules, and attacks that hit what stands in front of the attacker.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    /// <summary>An item lying in the world knows the prefab it was made from.</summary>
    private void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null)
        {
            m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public float m_eitrRegenModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item's SharedData, as the game's items do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Tool:
                case ItemType.Attach_Atgeir:
                    return true;
                default:
                    return false;
            }
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>Each quality level above the first adds the per-level damage once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            damages.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damages;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        /// <summary>The description, then the numbers that matter for the item's type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideCrafter = false)
        {
            var text = new StringBuilder(item.m_shared.m_description);
            text.Append("\nQuality: ").Append(qualityLevel);
            if (item.IsWeapon())
            {
                text.Append("\nDamage: ").Append(item.GetDamage(qualityLevel, worldLevel).GetTotalDamage().ToString("0"));
            }
            if (item.m_shared.m_armor > 0f)
            {
                text.Append("\nArmor: ").Append(item.GetArmor(qualityLevel, worldLevel).ToString("0"));
            }
            if (item.m_shared.m_itemType == ItemType.Shield)
            {
                text.Append("\nBlock: ").Append(item.GetBaseBlockPower(qualityLevel).ToString("0"));
            }
            return text.ToString();
        }
    }
}

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_requiresReload;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_reloadEitrDrain;
    public float m_drawEitrDrain;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Refuses the attack when the attacker lacks the eitr it costs, and takes it otherwise.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // Stamina is neither checked nor spent in this stub, unlike Valheim, where an attack also
        // fails without enough stamina and uses m_attackStamina when it starts.
        m_character = character;
        m_weapon = weapon;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f)
        {
            if (!character.HaveEitr(eitr))
            {
                character.Message(MessageHud.MessageType.Center, "Not enough eitr.");
                return false;
            }
            character.UseEitr(eitr);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;

    /// <summary>
    /// A melee swing hits every other living character within reach in front of the attacker, and
    /// the first building piece straight ahead within reach; other attack types spawn what they
    /// spawn on trigger.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical)
        {
            Transform body = m_character.transform;
            var targets = new List<Character>();
            // Targets are chosen by distance and by the angle to the attacker's facing in this
            // stub, unlike Valheim, which sweeps physics casts along the attack's ray width and
            // height.
            Character.GetCharactersInRange(body.position, m_attackRange + 0.5f, targets);
            foreach (Character target in targets)
            {
                Vector3 to = target.transform.position - body.position;
                if (target == m_character || target.IsDead() || Vector3.Angle(body.forward, to) > m_attackAngle / 2f)
                {
                    continue;
                }
                var hit = new HitData
                {
                    m_damage = m_weapon.GetDamage(),
                    m_point = target.GetCenterPoint(),
                    m_dir = to.normalized,
                    m_pushForce = m_weapon.m_shared.m_attackForce,
                    m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
                    m_skill = m_weapon.m_shared.m_skillType,
                    m_blockable = true,
                    m_dodgeable = true,
                    m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
                };
                // Only the creature-level factor scales the damage in this stub, unlike Valheim,
                // where the attacker's skill in the weapon's skill type also scales it.
                hit.m_damage.Modify(GetLevelDamageFactor());
                hit.SetAttacker(m_character);
                m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
                target.Damage(hit);
                m_hitEffect.Create(hit.m_point, Quaternion.identity);
            }
            if (Physics.Raycast(body.position + Vector3.up * m_attackHeight, body.forward, out RaycastHit pieceHit, m_attackRange, LayerMask.GetMask("piece")))
            {
                WearNTear piece = pieceHit.collider.GetComponentInParent<WearNTear>();
                if (piece != null)
                {
                    var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = pieceHit.point, m_dir = body.forward };
                    hit.SetAttacker(m_character);
                    piece.Damage(hit);
                }
            }
        }
        else if (m_spawnOnTrigger != null)
        {
            // A projectile attack fires no m_attackProjectile in this stub, unlike Valheim, which
            // launches that projectile toward the aim; here only m_spawnOnTrigger is created, and
            // nothing happens when it is null.
            UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        Furniture = 4
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>Level 1 costs the amount; each upgrade level costs the per-level amount.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    /// <summary>Called when a player builds the piece.</summary>
    public void SetCreator(long uid) => m_nview.GetZDO().Set("creator", uid);

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object other) => other is Vector2i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
}
