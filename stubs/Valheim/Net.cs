// Stand-in for Valheim's networking (ZDO, ZDOID, ZDOVars, ZNetView, ZNet, ZNetScene, ZRoutedRpc,
// ZSyncTransform, ZSyncAnimation): this client is the server and owns every object (until another
// client is made its owner), each network object keeps its values in a ZDO, and RPCs reach their
// local handlers at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's networking with one local client: ZNetView makes a ZDO on Awake and registers
/// it with ZNetScene, and RPCs run their handlers in place instead of crossing the network.
/// </summary>
public struct ZDOID : IComparable<ZDOID>
{
    public static ZDOID None => default;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);

    public override bool Equals(object other) => other is ZDOID id && id == this;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's values, keyed by the stable hash of their names.</summary>
public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDOID m_uid;
    private Vector3 m_position;
    private long m_owner;

    public ZDO(long owner)
    {
        m_uid = new ZDOID(owner, ++s_nextId);
        m_owner = owner;
    }

    public bool IsOwner() => m_owner == ZNet.GetUID();

    /// <summary>Another client holding the object, such as a player with a chest open.</summary>
    public void SetOwner(long uid) => m_owner = uid;

    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Set(string name, object value) => m_values[name.GetStableHashCode()] = value;

    public void Set(int hash, object value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(ZNet.GetUID());
        m_zdo.SetPosition(transform.position);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo);
        }
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZNet.GetUID());
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>The owner is this client, so the handler runs here and now.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // The handler runs locally even after SetOwner has handed the ZDO to another id, unlike
        // Valheim, which sends the call to the object's owner.
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            var arguments = new object[parameters.Length + 1];
            arguments[0] = ZNet.GetUID();
            parameters.CopyTo(arguments, 1);
            f.DynamicInvoke(arguments);
        }
    }

    internal void ResetZDO()
    {
        m_zdo = null;
    }
}

/// <summary>This client's network identity.</summary>
public static class ZNet
{
    /// <summary>
    /// Always 1 in this stub, so every ZDO made here is owned by this client until SetOwner names
    /// another id; in Valheim it is this session's own id.
    /// </summary>
    public static long GetUID() => 1L;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    /// <summary>The object leaves the network at once, and the world at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            RemoveInstance(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Every peer, this one included, is this client, so the handler runs here and now.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // targetPeerID is ignored, so a call aimed at another peer still runs the local handler;
        // Valheim delivers it only to the target, or to everyone.
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            var arguments = new object[parameters.Length + 1];
            arguments[0] = ZNet.GetUID();
            parameters.CopyTo(arguments, 1);
            f.DynamicInvoke(arguments);
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_characterParentSync;
}

/// <summary>Keeps the animation values it is given; nothing is animated.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float value) => m_values[hash] = value;

    public void SetBool(int hash, bool value) => m_values[hash] = value;

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
}
