// Stand-in for Valheim's inventories and chests (Inventory, Container, Vagon, TombStone,
// PrivateArea): a grid of item stacks, chests whose stacking goes through the owner's reply as in
// the game, and carts that are in use while pulled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// The name and background are dropped in this stub, unlike Valheim, which keeps both on the
    /// inventory.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>A null name counts every item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return m_inventory.Exists(i => i.m_shared.m_name == name);
    }

    public bool ContainsItemByName(string name) => HaveItem(name);

    /// <summary>Fills stacks of the same item first, then free slots; false when not all of it fits.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0)
            {
                break;
            }
            if (stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality)
            {
                int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                if (moved > 0)
                {
                    stack.m_stack += moved;
                    item.m_stack -= moved;
                }
            }
        }
        if (item.m_stack > 0)
        {
            if (!FindEmptySlot(out Vector2i slot))
            {
                Changed();
                return false;
            }
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item in the given slot as it is.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null)
        {
            return false;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int needed = stack < 0 ? item.m_stack : stack;
        // Any empty slot makes this true in this stub, whatever the amount, unlike Valheim, which
        // counts each empty slot as room for one full stack and adds that to the room left in
        // matching stacks before comparing.
        if (FindEmptySlot(out _))
        {
            return true;
        }
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
            {
                room += other.m_shared.m_maxStackSize - other.m_stack;
            }
        }
        return room >= needed;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>Takes the amount from the smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData stack in stacks)
        {
            if (amount <= 0)
            {
                break;
            }
            int taken = Mathf.Min(stack.m_stack, amount);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack <= 0)
            {
                m_inventory.Remove(stack);
            }
        }
        Changed();
    }

    /// <summary>
    /// Moves every item whose name this inventory already holds, skipping equipped items, and
    /// tells the player how many moved when asked to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || !HaveItem(item.m_shared.m_name))
            {
                continue;
            }
            int before = item.m_stack;
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy))
            {
                fromInventory.RemoveItem(item);
                moved += before;
            }
            else
            {
                item.m_stack = copy.m_stack;
                moved += before - copy.m_stack;
            }
        }
        fromInventory.Changed();
        if (message)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        }
        return moved;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = default;
        return false;
    }

    /// <summary>
    /// Does nothing in this stub, unlike Valheim, which recomputes the inventory's total weight and
    /// calls its change callback so the interface and saved data follow.
    /// </summary>
    private void Changed(bool onlyPositions = false, bool forceUpdate = false)
    {
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview.IsOwner();

    /// <summary>Asks the owner for the chest, which answers at once on this client.</summary>
    public void StackAll()
    {
        RPC_StackResponse(0L, !IsInUse());
    }

    public bool IsInUse() => m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1 || (m_wagon != null && m_wagon.InUse());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        m_inventory.StackAll(player.GetInventory(), true);
    }

    public string GetHoverText() => m_name + "\n[$KEY_Use] Open";

    public string GetHoverName() => m_name;

    /// <summary>Opening the chest shows it beside the player's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Neither m_checkGuardStone nor m_privacy is checked here in this stub, unlike Valheim,
        // which refuses a chest inside someone else's ward or one set to private for a player
        // without access.
        if (hold || !(user is Player player) || IsInUse())
        {
            return false;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A cart; it is in use while someone pulls it.</summary>
public class Vagon : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("user") != 0L;
}

public class TombStone : MonoBehaviour
{
}

/// <summary>A ward: inside its radius only its builder may open things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Game.instance.GetPlayerProfile().GetPlayerID();
        foreach (PrivateArea area in s_allAreas)
        {
            // A ward built by someone else blocks access here whether or not it is switched on and
            // whatever players it permits, unlike Valheim, where only an active ward that does not
            // permit the player blocks them.
            if (Vector3.Distance(area.transform.position, point) < area.m_radius + radius && area.m_piece != null && area.m_piece.GetCreator() != player)
            {
                return false;
            }
        }
        return true;
    }
}
