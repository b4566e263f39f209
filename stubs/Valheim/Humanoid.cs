// Stand-in for Valheim's humanoids (Humanoid): an inventory, the equipped items and their looks
// (through VisEquipment) and set effects, and attacks with the current weapon that trigger after a
// moment and end a moment later; an attack's clip opens with its Speed event at the normal pace.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
    }

    /// <summary>
    /// In this stub the trigger and the end of an attack come from these two fixed times, unlike
    /// Valheim, where animation events on the attack clip decide when the attack triggers and when
    /// it ends.
    /// </summary>
    private const float AttackTriggerSeconds = 0.3f;
    private const float AttackSeconds = 0.6f;

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    private List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();
    private float m_attackTime;
    private bool m_attackTriggered;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>The owner gives a new creature its default items once and equips them.</summary>
    protected virtual void Start()
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            return;
        }
        m_nview.GetZDO().Set("addedDefaultItems", true);
        // Only m_defaultItems are handed out in this stub, unlike Valheim, which also draws from
        // the random weapon, armour, shield, set and item lists; here those lists are never read.
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (GetCurrentWeapon() == null || !item.IsWeapon())
            {
                EquipItem(item);
            }
        }
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack == null)
        {
            return;
        }
        m_attackTime += Time.deltaTime;
        if (!m_attackTriggered && m_attackTime >= AttackTriggerSeconds)
        {
            m_attackTriggered = true;
            m_currentAttack.OnAttackTrigger();
        }
        if (m_attackTime >= AttackSeconds)
        {
            m_currentAttack = null;
        }
    }

    public Inventory GetInventory() => m_inventory;

    public override bool InAttack() => m_currentAttack != null;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        return m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;
    }

    /// <summary>Starts the weapon's primary or secondary attack; its trigger comes a moment later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack()))
        {
            return false;
        }
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        m_attackTime = 0f;
        m_attackTriggered = false;
        CharacterAnimEvent animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (animEvent != null)
        {
            animEvent.Speed(1f);
        }
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_hiddenRightItem || item == m_hiddenLeftItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            // A two-handed weapon leaves the left-hand item equipped in this stub, unlike Valheim,
            // which unequips the shield or other left-hand item when a two-handed weapon is
            // equipped.
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Swap(ref m_rightItem, item);
                m_hiddenRightItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Swap(ref m_leftItem, item);
                m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Swap(ref m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Swap(ref m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                Swap(ref m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Swap(ref m_shoulderItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Swap(ref m_utilityItem, item);
                break;
            default:
                return false;
        }
        UpdateVisuals();
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        foreach (ItemDrop.ItemData worn in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_hiddenRightItem, m_hiddenLeftItem })
        {
            if (worn == item)
            {
                item.m_equipped = false;
            }
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        UpdateVisuals();
        UpdateEquipmentStatusEffects();
    }

    /// <summary>A set's effect runs while at least its set size of pieces with its set name are worn.</summary>
    private void UpdateEquipmentStatusEffects()
    {
        // Only set effects are gathered in this stub, unlike Valheim, which also runs each worn
        // item's own m_equipStatusEffect while it is equipped; here that field is never applied.
        ItemDrop.ItemData[] worn = { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem };
        var effects = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in worn)
        {
            StatusEffect set = item?.m_shared.m_setStatusEffect;
            if (set != null && Array.FindAll(worn, i => i != null && i.m_shared.m_setName == item.m_shared.m_setName).Length >= item.m_shared.m_setSize)
            {
                effects.Add(set);
            }
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!effects.Contains(effect))
            {
                m_seman.RemoveStatusEffect(effect.NameHash());
            }
        }
        foreach (StatusEffect effect in effects)
        {
            m_seman.AddStatusEffect(effect);
        }
        m_equipmentStatusEffects = effects;
    }

    /// <summary>Puts the hand items away, on the back.</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        UpdateVisuals();
    }

    private void ShowHandItems(bool onlyRightHand, bool animation)
    {
        if (m_hiddenRightItem != null)
        {
            m_rightItem = m_hiddenRightItem;
            m_hiddenRightItem = null;
        }
        if (!onlyRightHand && m_hiddenLeftItem != null)
        {
            m_leftItem = m_hiddenLeftItem;
            m_hiddenLeftItem = null;
        }
        UpdateVisuals();
    }

    /// <summary>This client never rides anything, so there is no parent to report.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        parent = ZDOID.None;
        attachJoint = "";
        relativePos = Vector3.zero;
        relativeRot = Quaternion.identity;
        relativeVel = Vector3.zero;
        return false;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null)
        {
            slot.m_equipped = false;
        }
        slot = item;
        item.m_equipped = true;
    }

    private void UpdateVisuals()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        // Only the two hands and the hidden right item reach VisEquipment in this stub, unlike
        // Valheim, which also passes chest, legs, helmet, shoulder, utility and the hidden left
        // item, so armour is not shown here.
        m_visEquipment.SetRightItem(m_rightItem);
        m_visEquipment.SetLeftItem(m_leftItem);
        m_visEquipment.SetRightBackItem(m_hiddenRightItem);
    }
}
