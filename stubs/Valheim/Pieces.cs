// Stand-in for Valheim's buildings and ships (WearNTear, Ship, ShipControlls, Chair, Interactable,
// Hoverable): pieces that take damage until they break, ships with a mast and a helm, seats to sit
// on, and what the player can use and hover.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's pieces, ships and seats; WearNTear keeps health in its ZDO and destroys
/// itself at zero.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood
    }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_burnable = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat("health", m_health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The full total damage is subtracted with no material or resistance adjustment, unlike
        // Valheim's WearNTear.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (health <= 0f)
        {
            m_destroyedEffect.Create(transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Ship : MonoBehaviour
{
    public GameObject m_mastObject;
}

public class ShipControlls : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class Chair : MonoBehaviour, Interactable, Hoverable
{
    public Transform m_attachPoint;

    public string GetHoverText() => "Chair\n[$KEY_Use] Sit";

    public string GetHoverName() => "Chair";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player))
        {
            return false;
        }
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
