// Stand-in for Valheim's looks and effects (EffectList, LevelEffects, Ragdoll, CharacterDrop,
// ParticleIntensityScaler, CharacterAnimEvent, VisEquipment, MaterialMan): effect prefabs spawned
// where asked, level looks and their tint, ragdolls, loot, glow quality, and the equipped items'
// models hung on the character's joints.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
        public bool m_inheritParentScale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => Array.Exists(m_effectPrefabs, e => e != null && e.m_enabled && e.m_prefab != null);

    /// <summary>
    /// The variant argument is ignored in this stub, so every enabled effect is created; Valheim's
    /// EffectList skips an effect whose own variant is set and differs from the variant asked for.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent);
            }
            if (effect.m_scale)
            {
                go.transform.localScale = Vector3.one * scale;
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    private void Start()
    {
        int level = m_character.GetLevel();
        for (int i = 0; i < m_levelSetups.Count; i++)
        {
            if (m_levelSetups[i].m_enableObject != null)
            {
                m_levelSetups[i].m_enableObject.SetActive(i == level - 2);
            }
        }
    }

    /// <summary>Level 1 keeps its colours; a higher level takes its setup's shift.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int level = m_character.GetLevel();
        if (level > 1 && m_levelSetups.Count >= level - 1)
        {
            LevelSetup setup = m_levelSetups[level - 2];
            hue = setup.m_hue;
            saturation = setup.m_saturation;
            value = setup.m_value;
            return;
        }
        hue = 0f;
        saturation = 0f;
        value = 0f;
    }
}

/// <summary>A body left by a dead creature, tinted as the creature was.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_hue;
    public float m_saturation;
    public float m_value;

    public void Setup(float hue, float saturation, float value)
    {
        m_hue = hue;
        m_saturation = saturation;
        m_value = value;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Each drop rolls its chance; a level multiplier gives the amount once per level.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>().GetLevel();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    /// <summary>The loot lands on the ground where the creature fell.</summary>
    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            GameObject go = Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            go.GetComponent<ItemDrop>().m_itemData.m_stack = drop.Value;
        }
    }
}

public class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 3;
    private float intensity = 1f;
    private int m_quality = 1;

    /// <summary>The glow grows with the quality, full at maxQuality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetQuality(int quality)
    {
        m_quality = quality;
        intensity = (float)quality / Mathf.Max(1, maxQuality);
    }

    public int GetQuality() => m_quality;
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>An animation event: plays the clip at this speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator != null)
        {
            m_animator.speed = speedScale;
        }
    }
}

/// <summary>Hangs the models of the equipped items on the character's joints, updated each frame.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backMelee;

    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_rightBackItem;
    private ItemDrop.ItemData m_shownRight;
    private ItemDrop.ItemData m_shownLeft;
    private ItemDrop.ItemData m_shownRightBack;

    public void SetRightItem(ItemDrop.ItemData item) => m_rightItem = item;

    public void SetLeftItem(ItemDrop.ItemData item) => m_leftItem = item;

    public void SetRightBackItem(ItemDrop.ItemData item) => m_rightBackItem = item;

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    public void UpdateEquipmentVisuals()
    {
        Swap(ref m_rightItemInstance, ref m_shownRight, m_rightItem, m_rightHand, false);
        Swap(ref m_leftItemInstance, ref m_shownLeft, m_leftItem, m_leftHand, false);
        Swap(ref m_rightBackItemInstance, ref m_shownRightBack, m_rightBackItem, m_backMelee, true);
    }

    private void Swap(ref GameObject instance, ref ItemDrop.ItemData shown, ItemDrop.ItemData wanted, Transform joint, bool backAttach)
    {
        if (shown == wanted)
        {
            return;
        }
        if (instance != null)
        {
            UnityEngine.Object.Destroy(instance);
        }
        shown = wanted;
        instance = wanted != null && wanted.m_dropPrefab != null
            ? AttachItem(wanted.m_dropPrefab.name.GetStableHashCode(), wanted.m_variant, joint, true, backAttach, wanted.m_quality)
            : null;
    }

    /// <summary>
    /// Copies the item's attach model (attach_back when it goes on the back and has one, else the
    /// skinned attach_skin when it has one) onto the joint and paints its quality glow. An item
    /// without an attach model shows nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null || joint == null)
        {
            return null;
        }
        Transform model = (backAttach ? prefab.transform.Find("attach_back") : null) ?? prefab.transform.Find("attach_skin") ?? prefab.transform.Find("attach");
        if (model == null)
        {
            return null;
        }
        GameObject instance = UnityEngine.Object.Instantiate(model.gameObject, joint, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.SetActive(true);
        foreach (ParticleIntensityScaler scaler in instance.GetComponentsInChildren<ParticleIntensityScaler>(true))
        {
            scaler.SetQuality(quality);
        }
        return instance;
    }
}

/// <summary>Per-object material overrides, written to the renderers' property blocks.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private void Awake()
    {
        instance = this;
    }

    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetValue(nameID, value);
            renderer.SetPropertyBlock(block);
        }
    }

    public void ResetValue(GameObject go, int nameID)
    {
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.ResetValue(nameID);
            renderer.SetPropertyBlock(block);
        }
    }
}
