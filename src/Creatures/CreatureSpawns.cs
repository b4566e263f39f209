/*
 * Builds one persistent spawn list with an entry for each creature definition whose prefab exists,
 * and attaches that list to each SpawnSystem passed to AddTo. EnsureList creates the holder object
 * on first use and adds entries only for ids not yet stored. It then calls Refresh, which writes
 * the enable flag and clamped chance from Settings onto every stored entry. Refresh can be called
 * again later to apply changed settings to entries that already exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.Creatures
{
    internal static class CreatureSpawns
    {
        /// <summary>
        /// Keyed by creature id, so a later EnsureList call skips ids it has already added and each
        /// creature appears in the list once.
        /// </summary>
        private static readonly Dictionary<string, SpawnSystem.SpawnData> s_entries = new Dictionary<string, SpawnSystem.SpawnData>();
        private static SpawnSystemList s_list;

        internal static void AddTo(SpawnSystem system)
        {
            SpawnSystemList list = EnsureList();
            // The Contains check means a SpawnSystem that reaches this method twice still holds
            // the shared list only once.
            if (list == null || system.m_spawnLists.Contains(list)) return;
            system.m_spawnLists.Add(list);
        }

        internal static void Refresh()
        {
            foreach (CreatureDef def in CreatureContent.All)
            {
                if (!s_entries.TryGetValue(def.Id, out SpawnSystem.SpawnData entry)) continue;
                entry.m_enabled = Settings.IsSpawnEnabled(def);
                // The result is clamped to 0–100: ChancePercent 20 with multiplier 10 gives 200,
                // which becomes 100, and multiplier 0 gives 0.
                entry.m_spawnChance = Mathf.Clamp(def.Spawn.ChancePercent * Settings.SpawnChanceMultiplier, 0f, 100f);
            }
        }

        private static SpawnSystemList EnsureList()
        {
            if (s_list == null)
            {
                GameObject holder = new GameObject("ValneToCreatures_Spawns");
                // Keeps the holder, and with it the cached list, alive across scene loads so
                // s_list stays usable.
                Object.DontDestroyOnLoad(holder);
                s_list = holder.AddComponent<SpawnSystemList>();
                s_list.m_spawners = new List<SpawnSystem.SpawnData>();
            }
            foreach (CreatureDef def in CreatureContent.All)
            {
                // Definitions whose prefab is not yet in CreatureFactory.Creatures are skipped
                // here, and a later call adds them once the prefab exists.
                if (s_entries.ContainsKey(def.Id) || !CreatureFactory.Creatures.TryGetValue(def.Id, out GameObject prefab) || prefab == null) continue;
                SpawnDef spawn = def.Spawn;
                SpawnSystem.SpawnData entry = new SpawnSystem.SpawnData
                {
                    m_name = def.Id,
                    m_prefab = prefab,
                    m_biome = spawn.Biome,
                    m_biomeArea = Heightmap.BiomeArea.Everything,
                    m_maxSpawned = spawn.MaxSpawned,
                    m_spawnInterval = spawn.IntervalSeconds,
                    m_spawnDistance = spawn.MinDistanceToOthers,
                    m_requiredGlobalKey = spawn.RequiredGlobalKey ?? "",
                    m_groupSizeMin = spawn.GroupMin,
                    m_groupSizeMax = spawn.GroupMax,
                    m_groupRadius = 3f,
                    m_spawnAtDay = spawn.Day,
                    m_spawnAtNight = spawn.Night,
                    m_minAltitude = spawn.MinAltitude,
                    m_maxAltitude = spawn.MaxAltitude,
                    m_maxTilt = 35f,
                    m_inForest = true,
                    m_outsideForest = true,
                    m_minLevel = 1,
                    m_maxLevel = spawn.MaxLevel,
                    m_groundOffset = 0.5f,
                };
                s_entries[def.Id] = entry;
                s_list.m_spawners.Add(entry);
            }
            // The initializer leaves the enable flag and chance unset, so Refresh fills them for
            // new entries from the current settings.
            Refresh();
            return s_list;
        }
    }
}
