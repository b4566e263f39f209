/*
 * Tests the creature definitions in the running game. Spawned prefabs must carry the name, health,
 * scale, speed, tint and attack items their definitions give, and spawn entries must follow the
 * settings. Loot, attack combos and tempo, helper calls at half health, leaving in daylight,
 * ragdoll tint, the console listing and companion swings are checked by spawning creatures and
 * stepping frames. Tests that need every chance to succeed replace the shared Random.Source with
 * LuckyRolls, so the class keeps the original and puts it back in Dispose before GameTest's own
 * cleanup.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class CreaturesTests : GameTest, System.IDisposable
    {
        /// <summary>
        /// Captured when the test object is built, before any test replaces the source.
        /// </summary>
        private readonly System.Random _rolls = Random.Source;

        /// <summary>Rolls 0 every time, so every chance (combos, drops) succeeds.</summary>
        private sealed class LuckyRolls : System.Random
        {
            /// <summary>
            /// With Sample fixed at 0, NextDouble returns 0, so any roll compared against a chance
            /// succeeds.
            /// </summary>
            protected override double Sample() => 0.0;
        }

        /// <summary>Puts the shared rolls back for the tests that follow.</summary>
        public new void Dispose()
        {
            // Restored first so that the tests that follow draw from the shared source again.
            Random.Source = _rolls;
            base.Dispose();
        }

        private GameObject SpawnAt(string name, Vector3 at, int level = 1)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(name), at, Quaternion.identity);
            // Level 1 is the prefab's default, so SetLevel is only called above it.
            if (level > 1)
            {
                go.GetComponent<Character>().SetLevel(level);
            }
            return go;
        }

        /// <summary>
        /// Leaves out destroyed and dead characters, and matches by Utils.GetPrefabName so spawned
        /// copies count under their prefab's name.
        /// </summary>
        private static List<Character> Alive(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && Utils.GetPrefabName(c.gameObject) == prefab && !c.IsDead()).ToList();

        private void Hit(Character target, float blunt)
        {
            // Credited to the player, so these hits count as the player's hits and kills.
            var hit = new HitData { m_damage = { m_blunt = blunt } };
            hit.SetAttacker(Player);
            target.Damage(hit);
        }

        private static List<ItemDrop> Loot(string name) => ItemDrop.GetInstances().Where(i => i != null && Utils.GetPrefabName(i.gameObject) == name).ToList();

        [Fact]
        public void SpawnedCreaturesAreBuiltFromTheirDefs()
        {
            Start();
            Game.Type("spawn ValneToCreatures_Razorback");
            Humanoid matriarch = SpawnAt("ValneToCreatures_NeckMatriarch", new Vector3(0f, 0f, -50f)).GetComponent<Humanoid>();

            Humanoid razorback = Alive("ValneToCreatures_Razorback").Single().GetComponent<Humanoid>();
            Assert.Equal(("Razorback", 80f, false), (razorback.m_name, razorback.GetMaxHealth(), razorback.m_boss));
            Assert.Equal(("Neck Matriarch", 400f, true), (matriarch.m_name, matriarch.GetMaxHealth(), matriarch.m_boss));
            // The definition scales the Razorback to 1.3, sets its speed to 2 × 1.2 = 2.4, tints
            // the body's first material with a hue of -0.03 and adds no Tameable.
            Assert.Equal(1.3f, razorback.transform.localScale.x, 3);
            Assert.Equal(2f * 1.2f, razorback.m_speed, 3);
            Material body = razorback.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[0];
            Assert.Equal(-0.03f, body.GetFloat("_Hue"), 3);
            Assert.Null(razorback.GetComponent<Tameable>());

            ItemDrop.ItemData bite = razorback.GetCurrentWeapon();
            // Each attack item is a copy named with the creature's key and registered in ObjectDB,
            // with its own damage values.
            Assert.Equal("ValneToCreatures_Razorback_boar_base_attack", bite.m_dropPrefab.name);
            Assert.Equal((4f, 6f), (bite.m_shared.m_damages.m_blunt, bite.m_shared.m_damages.m_slash));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("ValneToCreatures_Razorback_boar_base_attack"));
            Assert.Equal(16f, ObjectDB.instance.GetItemPrefab("ValneToCreatures_NeckMatriarch_Neck_BiteAttack")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash);
        }

        [Fact]
        public void CreaturesDropTheirOwnLootAndMiniBossLootIgnoresLevel()
        {
            Start();
            Random.Source = new LuckyRolls();
            Hit(SpawnAt("ValneToCreatures_Razorback", new Vector3(0f, 0f, 5f)).GetComponent<Character>(), 1000f);
            Hit(SpawnAt("ValneToCreatures_NeckMatriarch", new Vector3(0f, 0f, -5f), 3).GetComponent<Character>(), 5000f);
            Hit(SpawnAt("ValneToCreatures_Razorback", new Vector3(5f, 0f, 0f), 3).GetComponent<Character>(), 5000f);

            // Sums the stacks lying within 0.1 of a z position, which tells apart the loot of the
            // three creatures spawned at z 5, -5 and 0.
            int Stack(string item, float z) => Loot(item).Where(i => Mathf.Abs(i.transform.position.z - z) < 0.1f).Sum(i => i.m_itemData.m_stack);
            Assert.Equal((2, 3, 1), (Stack("RawMeat", 5f), Stack("LeatherScraps", 5f), Stack("TrophyBoar", 5f)));
            Assert.Equal((4, 1, 30, 1), (Stack("NeckTail", -5f), Stack("TrophyNeck", -5f), Stack("Coins", -5f), Stack("Amber", -5f)));
            // The level 3 Razorback at z 0 drops 6 meat against the level 1 one's 2. The level 3
            // Matriarch still drops the fixed boss loot, so mini-boss loot ignores level.
            Assert.Equal(6, Stack("RawMeat", 0f));
        }

        [Fact]
        public void SpawnEntriesFollowTheSettings()
        {
            Start();
            List<SpawnSystem.SpawnData> entries = Game.World.GetComponent<SpawnSystem>().m_spawnLists.SelectMany(l => l.m_spawners).ToList();
            SpawnSystem.SpawnData Entry(string key) => entries.Single(e => e.m_name == "ValneToCreatures_" + key);
            // Eleven creature entries. The Razorback's entry has chance 15, interval 300, the
            // Meadows biome and its own prefab.
            Assert.Equal(11, entries.Count);
            Assert.Equal((15f, true, Heightmap.Biome.Meadows, 300f), (Entry("Razorback").m_spawnChance, Entry("Razorback").m_enabled,
                Entry("Razorback").m_biome, Entry("Razorback").m_spawnInterval));
            Assert.Equal("ValneToCreatures_Razorback", Entry("Razorback").m_prefab.name);

            // Settings changed at runtime update the existing entries. Chance 15 × 10 = 150 is
            // capped at 100, the Matriarch's goes to 50, and the Razorback entry is disabled.
            Setting<float>("Creatures - Spawns", "SpawnChanceMultiplier").Value = 10f;
            Setting<bool>("Creatures - Spawns", "Razorback").Value = false;

            Assert.Equal((100f, false), (Entry("Razorback").m_spawnChance, Entry("Razorback").m_enabled));
            Assert.Equal((50f, true), (Entry("NeckMatriarch").m_spawnChance, Entry("NeckMatriarch").m_enabled));
        }

        /// <summary>Counts the attacks the creature starts in the given time.</summary>
        private int AttacksIn(Humanoid creature, float seconds, System.Action<int> afterFirst = null)
        {
            int started = 0;
            bool was = false;
            // Samples once a frame for seconds / 0.1 frames, rounded up (25 for 2.5 s), and counts
            // each start of an attack. afterFirst runs only on the first start, and a destroyed
            // creature counts as not attacking.
            for (int i = 0; i < Mathf.CeilToInt(seconds / 0.1f); i++)
            {
                Frames(1);
                bool now = creature != null && creature.InAttack();
                if (now && !was && ++started == 1)
                {
                    afterFirst?.Invoke(started);
                }
                was = now;
            }
            return started;
        }

        [Fact]
        public void AttackOpeningAComboChainsItsFollowUps()
        {
            Start();
            Random.Source = new LuckyRolls();
            Humanoid razorback = SpawnAt("ValneToCreatures_Razorback", new Vector3(100f, 0f, 0f)).GetComponent<Humanoid>();
            // A skeleton 1.5 units away is in reach. With every roll succeeding, the opening
            // attack chains two follow-ups, three attacks in 25 frames.
            SpawnAt("Skeleton", new Vector3(100f, 0f, 1.5f));

            Assert.Equal(3, AttacksIn(razorback, 2.5f));
        }

        [Fact]
        public void ComboDropsWhenTheTargetLeavesReachOrDies()
        {
            Start();
            Random.Source = new LuckyRolls();
            Humanoid razorback = SpawnAt("ValneToCreatures_Razorback", new Vector3(100f, 0f, 0f)).GetComponent<Humanoid>();
            Character skeleton = SpawnAt("Skeleton", new Vector3(100f, 0f, 1.5f)).GetComponent<Character>();
            // Moving the target 12 units away after the opening attack, or killing it, ends the
            // combo at one attack. The second pair is set 200 units apart from the first.
            Assert.Equal(1, AttacksIn(razorback, 2.5f, _ => skeleton.transform.position = new Vector3(100f, 0f, 12f)));

            Humanoid second = SpawnAt("ValneToCreatures_Razorback", new Vector3(-100f, 0f, 0f)).GetComponent<Humanoid>();
            Character victim = SpawnAt("Skeleton", new Vector3(-100f, 0f, 1.5f)).GetComponent<Character>();
            Assert.Equal(1, AttacksIn(second, 2.5f, _ => Hit(victim, 1000f)));
        }

        [Fact]
        public void AttacksPlayAtTheCreaturesTempo()
        {
            Start();
            Random.Source = new LuckyRolls();
            Humanoid razorback = SpawnAt("ValneToCreatures_Razorback", new Vector3(100f, 0f, 0f)).GetComponent<Humanoid>();
            SpawnAt("Skeleton", new Vector3(100f, 0f, 1.5f));
            Animator animator = razorback.GetComponentInChildren<Animator>();

            var speeds = new List<float>();
            for (int i = 0; i < 25; i++)
            {
                Frames(1);
                if (razorback.InAttack())
                {
                    speeds.Add(animator.speed);
                }
            }
            // More than 12 of the 25 frames are spent attacking, and every one of them plays at
            // animator speed 1.35.
            Assert.True(speeds.Count > 12);
            Assert.All(speeds, speed => Assert.Equal(1.35f, speed, 3));
        }

        [Fact]
        public void MiniBossCallsItsHelpersOnceAtHalfHealth()
        {
            Start();
            Character matriarch = SpawnAt("ValneToCreatures_NeckMatriarch", new Vector3(0f, 0f, 10f)).GetComponent<Character>();
            Frames(1);
            // 150 damage leaves the Matriarch at 250 of 400, above half, so no helpers come.
            Hit(matriarch, 150f);
            Frames(1);
            Assert.Empty(Alive("Neck"));

            // 60 more bring it to 190, below half. Three alerted Necks appear 1.5 + 1.2 × 2.6 =
            // 4.62 units from it on the ground plane, with the shout message.
            Hit(matriarch, 60f);
            Frames(1);
            List<Character> brood = Alive("Neck");
            Assert.Equal(3, brood.Count);
            Assert.All(brood, neck => Assert.True(neck.GetComponent<BaseAI>().IsAlerted()));
            Vector3 flat = new Vector3(1f, 0f, 1f);
            Assert.All(brood, neck => Assert.Equal(1.5f + 1.2f * 2.6f, Vector3.Distance(Vector3.Scale(neck.transform.position, flat),
                Vector3.Scale(matriarch.transform.position, flat)), 2));
            Assert.Equal("The Neck Matriarch shrieks for her brood!", LastMessage);
            // A further hit below half does not call again.
            Hit(matriarch, 50f);
            Frames(1);
            Assert.Equal(3, Alive("Neck").Count);

            Humanoid warchief = SpawnAt("ValneToCreatures_FulingWarchief", new Vector3(0f, 0f, -10f)).GetComponent<Humanoid>();
            Frames(1);
            // 1400 damage brings three Goblins and starts the Warchief's taunt attack.
            Hit(warchief, 1400f);
            Frames(1);
            Assert.Equal(3, Alive("Goblin").Count);
            Assert.Equal("ValneToCreatures_FulingWarchief_GoblinBrute_Taunt", warchief.GetCurrentWeapon().m_dropPrefab.name);
            Assert.True(warchief.InAttack());
        }

        [Fact]
        public void MissingHelperIsWarnedAboutAndTheCallIsUsedUp()
        {
            Start();
            // Removes Greydwarf_Elite from the scene's name table by reflection, so the
            // Chieftain's call finds no such prefab.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            int hash = "Greydwarf_Elite".GetStableHashCode();
            GameObject elite = named[hash];
            named.Remove(hash);
            Character chieftain = SpawnAt("ValneToCreatures_TrollChieftain", new Vector3(0f, 0f, 10f)).GetComponent<Character>();
            Frames(1);
            Hit(chieftain, 900f);
            Frames(1);

            // The warning is logged and the shout is still shown. Once the prefab is back, a
            // further hit spawns none, so the call is used up.
            Assert.True(Logged("The Troll Chieftain could not call Greydwarf_Elite: it does not exist in this game version."));
            Assert.Equal("The Troll Chieftain bellows for the forest!", LastMessage);
            named[hash] = elite;
            Hit(chieftain, 100f);
            Frames(1);
            Assert.Empty(Alive("Greydwarf_Elite"));
        }

        [Fact]
        public void GraveCaptainLeavesInDaylight()
        {
            Start();
            // Waits in 10 second steps for night so the Captain can be spawned while it is dark.
            while (EnvMan.instance.IsDay())
            {
                Seconds(10f);
            }
            GameObject captain = SpawnAt("ValneToCreatures_GraveCaptain", new Vector3(200f, 0f, 0f));
            GameObject skeleton = SpawnAt("Skeleton", new Vector3(200f, 0f, 50f));
            Frames(1);
            Assert.True(captain != null);
            while (!EnvMan.instance.IsDay())
            {
                Frames(1);
            }
            // Within a frame of daybreak the Captain is gone, while a plain skeleton stays.
            Frames(1);
            Assert.True(captain == null);
            Assert.True(skeleton != null);
        }

        [Fact]
        public void RagdollKeepsTheLevelOneTint()
        {
            Start();
            Hit(SpawnAt("ValneToCreatures_Razorback", new Vector3(0f, 0f, 5f)).GetComponent<Character>(), 1000f);
            Hit(SpawnAt("ValneToCreatures_Razorback", new Vector3(0f, 0f, -5f), 2).GetComponent<Character>(), 1000f);

            // Reads every scene instance by reflection to find the ragdolls, sorted so the level 1
            // one at z 5 comes first.
            var views = (Dictionary<ZDOID, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            List<Ragdoll> ragdolls = views.Values.Select(v => v.GetComponent<Ragdoll>()).Where(r => r != null).OrderByDescending(r => r.transform.position.z).ToList();
            Assert.Equal(2, ragdolls.Count);
            Assert.Equal((-0.03f, 0.1f, -0.25f), (ragdolls[0].m_hue, ragdolls[0].m_saturation, ragdolls[0].m_value));
            // The level 2 ragdoll adds 0.1 hue and 0.05 value on top of the base tint: -0.03 + 0.1
            // and -0.25 + 0.05.
            Assert.Equal(0.1f - 0.03f, ragdolls[1].m_hue, 4);
            Assert.Equal(0.05f - 0.25f, ragdolls[1].m_value, 4);
        }

        [Fact]
        public void ConsoleListsEveryCreature()
        {
            Start();
            Setting<bool>("Creatures - Spawns", "GraveCaptain").Value = false;
            Game.Type("valneto_creatures");

            Assert.True(Logged("Razorback: enemy, Meadows. spawn ValneToCreatures_Razorback"));
            Assert.True(Logged("Neck Matriarch: mini-boss, Meadows. spawn ValneToCreatures_NeckMatriarch"));
            Assert.True(Logged("Grave Captain: enemy, BlackForest (spawning off). spawn ValneToCreatures_GraveCaptain"));
            Assert.True(Logged("Meadow Hound: companion, Meadows. spawn ValneToCreatures_MeadowHound"));
            // All eleven creatures are listed, each line ending with its spawn command.
            Assert.Equal(11, Console.instance.m_chatBuffer.Count(l => l.Contains(". spawn ValneToCreatures_")));
        }

        [Fact]
        public void CompanionSwingsSpareBuildings()
        {
            Start();
            // The hound and the Razorback fight between two walls, one behind each of them, with
            // 1500 health each.
            SpawnAt("ValneToCreatures_MeadowHound", new Vector3(100f, 0f, 0f));
            Character razorback = SpawnAt("ValneToCreatures_Razorback", new Vector3(100f, 0f, 1f)).GetComponent<Character>();
            WearNTear behindRazorback = SpawnAt("stone_wall_1x1", new Vector3(100f, 1f, 2f)).GetComponent<WearNTear>();
            WearNTear behindHound = SpawnAt("stone_wall_1x1", new Vector3(100f, 1f, -1f)).GetComponent<WearNTear>();
            Seconds(2f);

            // After two seconds the Razorback is hurt, yet the wall behind it is untouched, so the
            // companion's swings spare buildings. The Razorback's swings do damage the wall behind
            // the hound.
            Assert.True(razorback.GetHealth() < 80f);
            Assert.Equal(1500f, behindRazorback.GetHealth());
            Assert.True(behindHound.GetHealth() < 1500f);
        }
    }
}
