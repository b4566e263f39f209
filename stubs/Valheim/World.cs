// Stand-in for Valheim's world (ObjectDB, ZoneSystem, EnvMan, Game, PlayerProfile, PlayerStatType,
// SpawnSystem, SpawnSystemList, Heightmap): the item database, flat ground at the height of the
// terrain colliders, days that pass with time, the player's profile and stats, and the spawn lists.
// The game's spawner itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(e => e.NameHash() == nameHash);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>The top of the terrain colliders under the point, or 0 where there are none.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        int terrain = LayerMask.GetMask("terrain");
        return Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, terrain) ? hit.point.y : 0f;
    }
}

/// <summary>A day lasts DayLength seconds; the first quarter and the last quarter are night.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1200f;

    private void Awake()
    {
        instance = this;
    }

    public int GetDay() => (int)(Time.time / m_dayLengthSec);

    public float GetDayFraction() => Time.time / m_dayLengthSec - GetDay();

    public bool IsDay()
    {
        float fraction = GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }
}

public enum PlayerStatType
{
    Deaths,
    CraftsOrUpgrades,
    Builds,
    EnemyKills,
    ItemsStacked
}

public class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_playerName;

    public PlayerProfile(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetName() => m_playerName;
}

/// <summary>Keeps the player's profile and stats, and spawns the local player.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    /// <summary>
    /// Every game in this stub gets the same fixed profile, ID 42 named "Player". In Valheim, the
    /// profile comes from the character the player loads.
    /// </summary>
    private PlayerProfile m_profile = new PlayerProfile(42L, "Player");
    private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_profile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_stats.TryGetValue(stat, out float value);
        m_stats[stat] = value + amount;
    }

    public float GetPlayerStat(PlayerStatType stat) => m_stats.TryGetValue(stat, out float value) ? value : 0f;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(m_profile.GetPlayerID(), m_profile.GetName());
        Player.m_localPlayer = player;
        return player;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public string m_requiredGlobalKey = "";
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_groundOffset = 0.5f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// Awake is empty here, so nothing ever spawns from m_spawnLists in this stub. Valheim's spawn
    /// system does spawn creatures from its lists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
