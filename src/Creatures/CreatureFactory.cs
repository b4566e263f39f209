using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static ItemDrop.ItemData;
using static Skills;

namespace JalveVio.Creatures
{
    // Builds the custom creature prefabs as clones of vanilla ones. The clones, their attack items and ragdolls live
    // in a hidden container and are registered with the scene's prefab lists and with ObjectDB.
    internal static class CreatureFactory
    {
        private static MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        private static readonly HashSet<string> s_warned = new HashSet<string>();
        private static readonly HashSet<ItemType> s_armorTypes = new HashSet<ItemType>
        {
            ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Helmet, ItemType.Hands, ItemType.Utility
        };

        // The creatures built so far, by id.
        private static readonly Dictionary<string, GameObject> s_creatures = new Dictionary<string, GameObject>();

        // Every attack's item clone and every ragdoll copy.
        private static readonly List<GameObject> s_items = new List<GameObject>();
        private static readonly List<GameObject> s_ragdolls = new List<GameObject>();

        // Creatures that failed to build, so they are not retried on every scene change.
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        private static GameObject s_container;
        private static Dictionary<string, GameObject> s_creatureItems;

        internal static IReadOnlyDictionary<string, GameObject> Creatures => s_creatures;

        /// <summary>
        /// An Id of "a" and a source of "b" give "a_b".
        /// </summary>
        internal static string AttackId(CreatureDef def, string source)
        {
            return def.Id + "_" + source;
        }

        // Adds the creatures, their items and ragdolls, and the cairn to the scene's prefab lists, then to ObjectDB.
        internal static void RegisterInScene(ZNetScene scene)
        {
            Build(scene);

            // Without the hash lookup the creatures cannot be registered, so ObjectDB is skipped
            // as well.
            if (!(s_namedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> named))
            {
                Warn("scene", "Could not add the new creatures to the game's network prefab list; they are unavailable.");
                return;
            }

            IEnumerable<GameObject> cairn = CairnPiece.Prefab != null ? new[] { CairnPiece.Prefab } : new GameObject[0];
            IEnumerable<GameObject> prefabs = s_creatures.Values.Concat(s_items).Concat(s_ragdolls).Concat(cairn)
                .Where(p => p != null);
            foreach (GameObject prefab in prefabs)
            {
                // This runs on every scene change; the Contains check keeps the list free of
                // duplicates.
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                // Keyed by the stable hash of the name, so a rerun overwrites the same entry
                // instead of adding a second.
                named[prefab.name.GetStableHashCode()] = prefab;
            }

            RegisterInObjectDB(ObjectDB.instance);
        }

        // Adds the cairn to the hammer and the attack items to ObjectDB, so lookups by name find them.
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            // Returns until ObjectDB holds its items, and when nothing was built; the cairn is not
            // added to the hammer in either case.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || s_items.Count == 0) return;

            // A cairn failure is reported but does not stop the attack items from being added.
            try { CairnPiece.AddToHammer(db); }
            catch (Exception exc) { Warn("cairn hammer", "Could not add the Companion Cairn to the hammer (" + exc.Message + ")."); }

            bool added = false;
            foreach (GameObject item in s_items.Where(i => i != null))
            {
                if (!db.m_items.Contains(item))
                {
                    db.m_items.Add(item);
                    added = true;
                }
            }

            // The prefab index has to be rebuilt for a lookup to find an item added after it was built.
            if (added) s_updateRegisters.Invoke(db, null);
        }

        private static void Build(ZNetScene scene)
        {
            if (s_container == null)
            {
                s_container = new GameObject("ValneToCreatures_Prefabs");
                // The container is inactive, so every clone made under it stays inactive and none
                // of its components run; DontDestroyOnLoad keeps it and the clones alive across
                // scene changes.
                s_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_container);
            }

            // The carried-item cache is only valid for one pass over the current scene; it is
            // cleared before and after so each Build scans its own scene and keeps no prefab
            // reference afterwards.
            s_creatureItems = null;
            foreach (CreatureDef def in CreatureContent.All)
            {
                // Built and failed ids are both skipped, so later scene loads only try definitions
                // not seen before.
                if (s_creatures.ContainsKey(def.Id) || s_failed.Contains(def.Id)) continue;

                try
                {
                    GameObject built = BuildCreature(scene, def);
                    if (built != null)
                    {
                        s_creatures[def.Id] = built;
                        string kind = def.MiniBoss ? ", mini-boss" : def.Companion != null ? ", companion" : "";
                        CreaturesModule.Log.LogInfo(def.Name + " (" + def.Spawn.Biome + kind + "): " +
                                                    string.Format("{0:0} health. Console: spawn {1}", def.Health, def.Id));
                    }
                    else s_failed.Add(def.Id);
                }
                catch (Exception exc)
                {
                    s_failed.Add(def.Id);
                    Warn(def.Id, "Could not build the " + def.Name + ", so it is unavailable (" + exc.Message + ").");
                }
            }
            s_creatureItems = null;

            try { CairnPiece.Build(scene, s_container.transform); }
            catch (Exception exc) { Warn("cairn", "Could not build the Companion Cairn (" + exc.Message + ")."); }
        }

        private static GameObject BuildCreature(ZNetScene scene, CreatureDef def)
        {
            GameObject source = scene.GetPrefab(def.Source);
            if (source == null || source.GetComponent<Humanoid>() == null)
            {
                Warn(def.Id, "The vanilla creature " + def.Source + " was not found, so the " + def.Name + " is unavailable.");
                return null;
            }

            // Each attack is a copy of its vanilla weapon with new damage; a creature without any attack is not made.
            var attacks = new List<GameObject>();
            // Attacks are built before the creature so that no clone is made when none of them
            // works.
            foreach (AttackDef attack in def.Attacks)
            {
                GameObject built = BuildAttack(scene, def, attack);
                if (built != null) attacks.Add(built);
            }
            if (attacks.Count == 0)
            {
                Warn(def.Id, "None of the " + def.Name + "'s attacks could be made, so it is unavailable.");
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(source, s_container.transform, false);
            clone.name = def.Id;
            // A source scale of 1 with a Scale of 0.8 gives 0.8.
            clone.transform.localScale = source.transform.localScale * def.Scale;

            // Companions keep their Tameable; no creature here breeds, and no other one can be tamed.
            foreach (Type component in def.Companion != null ? new[] { typeof(Procreation) }
                                                             : new[] { typeof(Tameable), typeof(Procreation) })
            {
                var existing = clone.GetComponent(component);
                // DestroyImmediate removes the component at once, so the GetComponent calls later
                // in this method no longer see it.
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing);
            }
            // Runs after the removal loop, so the Tameable it finds is the one the companion
            // keeps.
            if (def.Companion != null) MakeCompanion(clone, def);

            var humanoid = clone.GetComponent<Humanoid>();
            humanoid.m_name = def.Name;
            humanoid.m_boss = def.MiniBoss;
            // No boss event and no global key set on defeat.
            humanoid.m_bossEvent = "";
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_health = def.Health;
            // Multiplied, not set: a run speed of 6 with a MoveSpeed of 1.5 becomes 9.
            humanoid.m_speed *= def.MoveSpeed;
            humanoid.m_walkSpeed *= def.MoveSpeed;
            humanoid.m_runSpeed *= def.MoveSpeed;

            // Only armor is kept from the default items; the def's attacks replace every weapon.
            var wornArmor = def.KeepArmor
                ? (humanoid.m_defaultItems ?? new GameObject[0]).Where(IsArmor).ToList()
                : new List<GameObject>();
            if (def.Armor != null)
            {
                // A fixed armor list replaces the worn armor and every random armor source.
                wornArmor = def.Armor.Select(name => FindItem(scene, name)).Where(item => item != null).ToList();
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }
            humanoid.m_defaultItems = attacks.Concat(wornArmor).ToArray();
            // Cleared so the creature only ever uses the def's attacks.
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            // Random sets keep only their armor; a set left with none is removed.
            if (humanoid.m_randomSets != null)
            {
                humanoid.m_randomSets = humanoid.m_randomSets
                    .Select(set => new Humanoid.ItemSet { m_name = set.m_name, m_items = (set.m_items ?? new GameObject[0]).Where(IsArmor).ToArray() })
                    .Where(set => set.m_items.Length > 0).ToArray();
            }
            if (humanoid.m_randomItems != null)
                humanoid.m_randomItems = humanoid.m_randomItems.Where(r => r != null && IsArmor(r.m_prefab)).ToArray();

            SetDrops(scene, clone, def);
            Tint(clone, def);
            ReplaceRagdolls(humanoid, def);

            clone.AddComponent<CreatureBrain>();
            return clone;
        }

        // Companions only: a Tameable that starts tamed and commandable with one of the def's names, plus the bond
        // and travel components.
        private static void MakeCompanion(GameObject clone, CreatureDef def)
        {
            var tameable = clone.GetComponent<Tameable>() ?? clone.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = true;
            tameable.m_unsummonDistance = 0f;
            tameable.m_unsummonOnOwnerLogoutSeconds = 0f;
            tameable.m_levelUpOwnerSkill = SkillType.None;
            tameable.m_saddleItem = null;
            tameable.m_saddle = null;
            // A null Names gives an empty list.
            tameable.m_randomStartingName = new List<string>(def.Companion.Names ?? new string[0]);

            clone.AddComponent<CompanionBond>();
            clone.AddComponent<CompanionTravel>();

            var sync = clone.GetComponent<ZSyncTransform>();
            if (sync != null) sync.m_characterParentSync = true;
        }

        // An AttackDef's copy of its vanilla weapon, with its damage, interval and swing changed; null (and a warning)
        // when that weapon does not exist in this version of the game.
        private static GameObject BuildAttack(ZNetScene scene, CreatureDef def, AttackDef attack)
        {
            GameObject weapon = FindItem(scene, attack.Source);
            ItemDrop vanilla = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
            // Fails when the weapon is missing, has no ItemDrop, or has no attack.
            if (vanilla?.m_itemData?.m_shared?.m_attack == null)
            {
                // The key joins the creature and the weapon, so each missing weapon is reported
                // once per creature.
                Warn(def.Id + attack.Source, "The vanilla attack " + attack.Source + " was not found; the " + def.Name + " fights without it.");
                return null;
            }

            var clone = UnityEngine.Object.Instantiate(weapon, s_container.transform, false);
            clone.name = AttackId(def, attack.Source);

            var drop = clone.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // The copy must not share its data with the vanilla weapon, or the changes below would alter every user of it.
            if (shared == vanilla.m_itemData.m_shared || shared.m_attack == vanilla.m_itemData.m_shared.m_attack)
            {
                UnityEngine.Object.DestroyImmediate(clone);
                Warn(def.Id + attack.Source, "Could not make an independent copy of " + attack.Source + "; the " + def.Name + " fights without it.");
                return null;
            }

            // The item refers to its own copy, not to the vanilla weapon.
            drop.m_itemData.m_dropPrefab = clone;

            var itemAttack = shared.m_attack;
            // The def's damage replaces the vanilla damage entirely; it is not scaled.
            shared.m_damages = attack.Damage;
            if (!string.IsNullOrEmpty(attack.Animation))
            {
                // A fixed animation: no random variants and no chain.
                itemAttack.m_attackAnimation = attack.Animation;
                itemAttack.m_attackRandomAnimations = 0;
                itemAttack.m_attackChainLevels = 0;
            }
            // An Interval of zero or less keeps the vanilla interval.
            if (attack.Interval > 0f) shared.m_aiAttackInterval = attack.Interval;

            bool projectile = itemAttack.m_attackType == Attack.AttackType.Projectile;
            // Height scales for projectiles too: 1.2 at a Scale of 0.5 becomes 0.6.
            itemAttack.m_attackHeight *= def.Scale;
            if (!projectile)
            {
                // These shrink with the creature, or its swing would be bigger than it at the smaller sizes.
                itemAttack.m_attackRange *= def.Scale;
                itemAttack.m_attackRayWidth *= def.Scale;
            }
            // A set AI range wins; otherwise a melee one scales with the creature.
            if (attack.AiRange > 0f) shared.m_aiAttackRange = attack.AiRange;
            else if (!projectile) shared.m_aiAttackRange *= def.Scale;
            // A negative AiRangeMin keeps the vanilla value; zero is a valid setting.
            if (attack.AiRangeMin >= 0f) shared.m_aiAttackRangeMin = attack.AiRangeMin;

            // Only attacks that were built get here, so RegisterInObjectDB adds exactly these.
            s_items.Add(clone);
            return clone;
        }

        // Replaces the drop table with the def's; a mini-boss's drops do not grow with its level.
        private static void SetDrops(ZNetScene scene, GameObject clone, CreatureDef def)
        {
            var drops = clone.GetComponent<CharacterDrop>() ?? clone.AddComponent<CharacterDrop>();
            // The vanilla drops are discarded even when every def drop turns out missing, which
            // leaves the creature with no loot.
            drops.m_drops = new List<CharacterDrop.Drop>();
            foreach (DropDef drop in def.Drops)
            {
                GameObject item = scene.GetPrefab(drop.Item) ?? ObjectDB.instance?.GetItemPrefab(drop.Item);
                if (item == null)
                {
                    Warn(def.Id + drop.Item, "Loot item " + drop.Item + " for the " + def.Name + " does not exist in this game version; it is skipped.");
                    continue;
                }
                drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = drop.Min,
                    m_amountMax = drop.Max,
                    m_chance = drop.Chance,
                    m_levelMultiplier = !def.MiniBoss
                });
            }
        }

        // Shifts the level effects' colors by the def's, and gives the main body a copied material with the def's
        // hue, saturation and value.
        private static void Tint(GameObject clone, CreatureDef def)
        {
            LevelEffects levels = clone.GetComponentInChildren<LevelEffects>(true);
            if (levels != null)
            {
                foreach (var setup in levels.m_levelSetups)
                {
                    // Added to the level setup's value: a hue of 0.1 shifted by -0.05 becomes
                    // 0.05.
                    setup.m_hue += def.Hue;
                    setup.m_saturation += def.Saturation;
                    setup.m_value += def.Value;
                }
            }

            // Without a main renderer from LevelEffects, the skinned mesh with the largest bounds,
            // inactive ones included, is taken as the body.
            Renderer body = levels != null && levels.m_mainRender != null
                ? levels.m_mainRender
                : clone.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.bounds.size.sqrMagnitude).FirstOrDefault();
            if (body == null) return;
            Material[] mats = body.sharedMaterials;
            // Only the first material is tinted, and only when its shader has the hue properties.
            if (mats.Length == 0 || mats[0] == null || !mats[0].HasProperty("_Hue")) return;

            // A new material so the source creature's material, shared by every vanilla instance,
            // is not changed.
            var copy = new Material(mats[0]) { name = mats[0].name + "_" + def.Key };
            // Keeps the copied material from being unloaded as unused while only the inactive
            // prefab refers to it.
            copy.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // The material gets the def's values as they are, while the level setups above are
            // shifted by them.
            copy.SetFloat("_Hue", def.Hue);
            copy.SetFloat("_Saturation", def.Saturation);
            copy.SetFloat("_Value", def.Value);
            mats[0] = copy;
            // sharedMaterials hands back a copy of the array, so the changed array has to be
            // assigned back for the renderer to use it.
            body.sharedMaterials = mats;
        }

        // Each ragdoll death effect gets its own copy, scaled and tinted like the creature.
        private static void ReplaceRagdolls(Humanoid humanoid, CreatureDef def)
        {
            EffectList.EffectData[] sources = humanoid.m_deathEffects?.m_effectPrefabs;
            if (sources == null) return;
            foreach (EffectList.EffectData effect in sources)
            {
                // Only ragdoll effects are replaced; every other death effect stays as it is.
                if (effect?.m_prefab == null || effect.m_prefab.GetComponent<Ragdoll>() == null) continue;

                GameObject ragdoll = UnityEngine.Object.Instantiate(effect.m_prefab, s_container.transform, false);
                ragdoll.name = def.Id + "_ragdoll";
                ragdoll.transform.localScale = effect.m_prefab.transform.localScale * def.Scale;
                // Unlike Tint, this looks only on the ragdoll's root object.
                LevelEffects levels = ragdoll.GetComponent<LevelEffects>();
                if (levels != null)
                {
                    foreach (var setup in levels.m_levelSetups)
                    {
                        setup.m_hue += def.Hue;
                        setup.m_saturation += def.Saturation;
                        setup.m_value += def.Value;
                    }
                }
                effect.m_prefab = ragdoll;
                effect.m_scale = false;
                effect.m_inheritParentScale = false;
                s_ragdolls.Add(ragdoll);
            }
        }

        private static bool IsArmor(GameObject prefab)
        {
            // A null prefab or one without an ItemDrop is not armor.
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item?.m_itemData?.m_shared != null && s_armorTypes.Contains(item.m_itemData.m_shared.m_itemType);
        }

        // Looks an item up in the scene, then in ObjectDB, then among what the vanilla creatures carry.
        private static GameObject FindItem(ZNetScene scene, string name)
        {
            GameObject item = scene.GetPrefab(name);
            // A scene prefab counts only if it has an ItemDrop; otherwise the search goes on to
            // ObjectDB.
            if (item != null && item.GetComponent<ItemDrop>() != null) return item;
            item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (item != null) return item;

            if (s_creatureItems == null)
            {
                s_creatureItems = new Dictionary<string, GameObject>();
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    var humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                    if (humanoid == null) continue;
                    foreach (GameObject carried in (humanoid.m_defaultItems ?? new GameObject[0]).Concat(humanoid.m_randomWeapon ?? new GameObject[0])
                        .Concat(humanoid.m_randomArmor ?? new GameObject[0]).Concat(humanoid.m_randomShield ?? new GameObject[0])
                        .Concat((humanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
                        .Concat((humanoid.m_randomItems ?? new Humanoid.RandomItem[0]).Select(r => r == null ? null : r.m_prefab)))
                    {
                        // The first carrier of a name wins; later items with the same name are
                        // ignored.
                        if (carried != null && !s_creatureItems.ContainsKey(carried.name)) s_creatureItems[carried.name] = carried;
                    }
                }
            }
            return s_creatureItems.TryGetValue(name, out item) ? item : null;
        }

        internal static void Warn(string key, string message)
        {
            // HashSet.Add is false for a key already seen, so each key warns only once per
            // session.
            if (s_warned.Add(key)) CreaturesModule.Log.LogWarning(message);
        }
    }
}
