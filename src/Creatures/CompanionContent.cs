/*
 * Fixed content data for the companions: the constants CairnPiece uses to build the cairn, and the
 * five companion species. Each species is a CreatureDef based on a vanilla prefab named by Source.
 * It carries health, colour shifts, tempo, attacks, combos, an empty drop list, a wild spawn rule
 * from Wild, and a CompanionDef. The CompanionDef holds the offering, raise cost, name pool and
 * aura colour. Only some entries set Scale, and only Cragling sets MoveSpeed and Armor.
 */
using UnityEngine;

namespace JalveVio.Creatures
{
    internal static class CompanionContent
    {
        /// <summary>
        /// CairnPiece.Build gives the copied cairn's GameObject this name.
        /// </summary>
        internal const string CairnId = "ValneToCompanions_Cairn";
        /// <summary>
        /// Used as the piece's display name and in the warnings CairnPiece logs when the mound or
        /// the hammer is missing.
        /// </summary>
        internal const string CairnName = "Companion Cairn";
        /// <summary>
        /// Written in the "Name:Amount,..." form that Costs.Parse reads: entries are split on
        /// commas, then on the colon. This one yields 20 Stone, 5 Wood and 5 Resin, as long as
        /// ObjectDB knows each name.
        /// </summary>
        internal const string CairnDefaultRecipe = "Stone:20,Wood:5,Resin:5";
        /// <summary>
        /// The vanilla prefab looked up in ZNetScene and copied for the cairn; if it is missing, no
        /// cairn is built.
        /// </summary>
        internal const string CairnSource = "MountainGraveStone01";
        /// <summary>
        /// The item whose first icon CairnPiece.AddToHammer gives to the cairn piece.
        /// </summary>
        internal const string CairnIconItem = "TrophySkeleton";
        internal const string RiseEffect = "fx_summon_skeleton_spawn";

        // Every companion roams in its native biome at the same rate.
        private static SpawnDef Wild(Heightmap.Biome biome)
        {
            // Each call returns a new SpawnDef, so no two species share an instance. Only Biome
            // differs between them.
            return new SpawnDef
            {
                Biome = biome,
                IntervalSeconds = 600f,
                ChancePercent = 3f,
                MaxSpawned = 1,
                MinAltitude = 1f,
                MinDistanceToOthers = 150f,
                MaxLevel = 2
            };
        }

        /// <summary>
        /// One entry for each of Meadows, Black Forest, Swamp, Mountain and Plains. Every name in
        /// Combos also appears as an attack Source in the same entry.
        /// </summary>
        internal static readonly CreatureDef[] Companions =
        {
            new CreatureDef
            {
                // Fields an entry leaves out keep whatever default CreatureDef gives them.
                // Offering and RaiseCost use the same Name:Amount form, so
                // "CookedMeat:3,LeatherScraps:5" means 3 cooked meat and 5 leather scraps.
                Key = "MeadowHound", Name = "Meadow Hound", Source = "Wolf",
                Scale = 0.85f,
                Health = 200f,
                Hue = 0.05f, Saturation = 0.35f, Value = -0.15f,
                Tempo = 1.15f,
                Attacks = new[]
                {
                    new AttackDef { Source = "Wolf_Attack1", Damage = CreatureContent.D(0f, 14f, 0f, 0f, 0f, 0f, 0f), Interval = 3f },
                    new AttackDef { Source = "Wolf_Attack2", Damage = CreatureContent.D(0f, 14f, 0f, 0f, 0f, 0f, 0f), Interval = 3f },
                    new AttackDef { Source = "Wolf_Attack3", Damage = CreatureContent.D(0f, 18f, 0f, 0f, 0f, 0f, 0f), Interval = 6f },
                },
                Combos = new[] { new[] { "Wolf_Attack1", "Wolf_Attack2" } },
                Drops = new DropDef[0],
                Spawn = Wild(Heightmap.Biome.Meadows),
                Companion = new CompanionDef
                {
                    Offering = "CookedMeat:2",
                    RaiseCost = "CookedMeat:3,LeatherScraps:5",
                    Names = new[] { "Fang", "Bramble", "Rusty", "Skoll", "Hati", "Ember", "Birch" },
                    Aura = new Color(1f, 0.6f, 0.25f)
                }
            },
            new CreatureDef
            {
                Key = "Mossback", Name = "Mossback", Source = "Greydwarf_Elite",
                Health = 350f,
                Hue = 0.12f, Saturation = 0.2f, Value = -0.05f,
                Tempo = 1.15f,
                Attacks = new[]
                {
                    new AttackDef
                    {
                        // Mossback's attack and both Cragling attacks set no Interval, so they
                        // keep the AttackDef default. Mossback's combo repeats its single attack
                        // twice.
                        Source = "Greydwarf_elite_attack",
                        Damage = CreatureContent.D(10f, 18f, 0f, 0f, 0f, 0f, 0f)
                    },
                },
                Combos = new[] { new[] { "Greydwarf_elite_attack", "Greydwarf_elite_attack" } },
                Drops = new DropDef[0],
                Spawn = Wild(Heightmap.Biome.BlackForest),
                Companion = new CompanionDef
                {
                    Offering = "Resin:10,AncientSeed:1",
                    RaiseCost = "Resin:15,AncientSeed:1",
                    Names = new[] { "Burl", "Mossy", "Oakheart", "Stump", "Thicket", "Bark" },
                    Aura = new Color(0.45f, 1f, 0.35f)
                }
            },
            new CreatureDef
            {
                Key = "BarrowGuard", Name = "Barrow Guard", Source = "Skeleton",
                Scale = 1.1f,
                Health = 400f,
                Hue = 0.25f, Saturation = 0.15f, Value = -0.2f,
                Tempo = 1.2f,
                Attacks = new[]
                {
                    new AttackDef { Source = "skeleton_sword", Damage = CreatureContent.D(0f, 40f, 0f, 0f, 0f, 0f, 0f), Interval = 2.5f },
                    new AttackDef { Source = "skeleton_mace", Damage = CreatureContent.D(45f, 0f, 0f, 0f, 0f, 0f, 0f), Interval = 4f },
                },
                Combos = new[] { new[] { "skeleton_sword", "skeleton_mace" } },
                Drops = new DropDef[0],
                Spawn = Wild(Heightmap.Biome.Swamp),
                Companion = new CompanionDef
                {
                    Offering = "WitheredBone:1,BoneFragments:10",
                    RaiseCost = "WitheredBone:1,BoneFragments:15",
                    Names = new[] { "Rattles", "Grim", "Old Harald", "Bones", "Ulfr", "Dregg" },
                    Aura = new Color(0.5f, 0.75f, 1f)
                }
            },
            new CreatureDef
            {
                Key = "Cragling", Name = "Cragling", Source = "StoneGolem",
                Scale = 0.45f,
                Health = 900f,
                MoveSpeed = 1.4f,
                Hue = 0.55f, Saturation = 0.2f, Value = 0.15f,
                Tempo = 1.25f,
                Attacks = new[]
                {
                    new AttackDef { Source = "stonegolem_attack1_spike", Damage = CreatureContent.D(0f, 0f, 60f, 0f, 0f, 0f, 0f) },
                    new AttackDef { Source = "stonegolem_attack3_spikesweep", Damage = CreatureContent.D(55f, 0f, 0f, 0f, 0f, 0f, 0f) },
                },
                Armor = new[] { "StoneGolem_spikes", "StoneGolem_hat" },
                Combos = new[] { new[] { "stonegolem_attack1_spike", "stonegolem_attack3_spikesweep" } },
                Drops = new DropDef[0],
                Spawn = Wild(Heightmap.Biome.Mountain),
                Companion = new CompanionDef
                {
                    Offering = "Crystal:3,Stone:20",
                    RaiseCost = "Crystal:3,Stone:30",
                    Names = new[] { "Pebble", "Flint", "Slate", "Boulder", "Quartz", "Rubble" },
                    Aura = new Color(0.55f, 0.95f, 1f)
                }
            },
            new CreatureDef
            {
                Key = "FulingOutcast", Name = "Fuling Outcast", Source = "Goblin",
                Health = 600f,
                Hue = -0.05f, Saturation = -0.2f, Value = 0.15f,
                Tempo = 1.2f,
                Attacks = new[]
                {
                    new AttackDef { Source = "GoblinSpear", Damage = CreatureContent.D(0f, 0f, 55f, 0f, 0f, 0f, 0f), Interval = 6f },
                    new AttackDef { Source = "GoblinSword", Damage = CreatureContent.D(0f, 65f, 0f, 0f, 0f, 0f, 0f), Interval = 2f },
                },
                Combos = new[] { new[] { "GoblinSword", "GoblinSword" } },
                Drops = new DropDef[0],
                Spawn = Wild(Heightmap.Biome.Plains),
                Companion = new CompanionDef
                {
                    Offering = "Coins:30",
                    RaiseCost = "Coins:60,BlackMetalScrap:5",
                    Names = new[] { "Gruk", "Snag", "Mogg", "Rek", "Zub", "Torva" },
                    Aura = new Color(1f, 0.85f, 0.3f)
                }
            }
        };
    }
}
