/*
 * Defines the mod's enemy creatures as data and indexes them together with the companions for
 * lookup. Each CreatureDef names an existing game creature in Source, then lists its scale, stats,
 * colour shifts, attacks, combos, drops, spawn rules and an optional summon. Static initialisation
 * runs in a fixed order: Enemies is built first, then All joins it with
 * CompanionContent.Companions, and only then does the static constructor fill ById from All. Any
 * lookup through ById reads the dictionary that constructor fills.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalveVio.Creatures
{
    /// <summary>
    /// Catalog of the mod's creatures — each one built on a creature the game
    /// already ships, with tuned attacks, attack combos, drops and spawns.
    /// </summary>
    internal static class CreatureContent
    {
        /// <summary>
        /// Being a const, this value is compiled into every call site that reads it, so changing it
        /// means rebuilding those callers as well.
        /// </summary>
        internal const string IdPrefix = "ValneToCreatures_";

        /// <summary>
        /// Enemy definitions, in a fixed order that All keeps. Within each entry, every name listed
        /// in Combos matches the Source of one of that entry's own Attacks. For example, the Grave
        /// Captain's combo "skeleton_sword" then "skeleton_mace" points at its first two attacks.
        /// Any field an entry leaves out keeps whatever default CreatureDef gives it.
        /// </summary>
        internal static readonly CreatureDef[] Enemies =
        {
            new CreatureDef
            {
                // Key, Name and Source are three separate strings, and here they differ only for
                // entries such as Neck Matriarch, whose display Name has a space that its Key
                // lacks. Damage is built with D, so each attack sets only the damage types it
                // names and leaves the rest at zero. For example, D(blunt: 4, slash: 6) gives
                // blunt 4 and slash 6, while pierce, fire, poison, chop and pickaxe stay 0. Drops
                // either give a Min/Max range, set a Chance, or do both, as the Grave Captain's
                // coins (10 to 25 at .6) do.
                Key = "Razorback", Name = "Razorback", Source = "Boar",
                Scale = 1.3f, Health = 80f, MoveSpeed = 1.2f,
                Hue = -.03f, Saturation = .1f, Value = -.25f,
                Tempo = 1.35f,
                Attacks = new[] { new AttackDef { Source = "boar_base_attack", Damage = D(blunt: 4, slash: 6), Interval = 3 } },
                Combos = new[] { new[] { "boar_base_attack", "boar_base_attack", "boar_base_attack" } },
                ComboChance = .5f,
                Drops = new[]
                {
                    new DropDef { Item = "RawMeat", Min = 2, Max = 3 },
                    new DropDef { Item = "LeatherScraps", Min = 3, Max = 5 },
                    new DropDef { Item = "TrophyBoar", Chance = .2f },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.Meadows, IntervalSeconds = 300, ChancePercent = 15,
                    MaxSpawned = 1, GroupMin = 1, GroupMax = 2, MinAltitude = 1, MaxLevel = 2
                }
            },
            new CreatureDef
            {
                Key = "NeckMatriarch", Name = "Neck Matriarch", Source = "Neck",
                MiniBoss = true, Scale = 2.6f, Health = 400f, MoveSpeed = 1.1f,
                Hue = .06f, Saturation = .15f, Value = -.1f,
                Tempo = 1.2f,
                Attacks = new[]
                {
                    new AttackDef { Source = "Neck_BiteAttack", Damage = D(slash: 16), Interval = 2.5f },
                    new AttackDef { Source = "Greydwarf_shaman_attack", Animation = "throw",
                        Damage = D(poison: 15), Interval = 10, AiRange = 7f, AiRangeMin = 2.5f },
                },
                Combos = new[] { new[] { "Neck_BiteAttack", "Neck_BiteAttack" } },
                ComboChance = .6f,
                Drops = new[]
                {
                    new DropDef { Item = "NeckTail", Min = 4, Max = 6 },
                    new DropDef { Item = "TrophyNeck" },
                    new DropDef { Item = "Coins", Min = 30, Max = 60 },
                    new DropDef { Item = "Amber", Chance = .5f },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.Meadows, IntervalSeconds = 900, ChancePercent = 5,
                    MaxSpawned = 1, MinAltitude = -1, MaxAltitude = 6, MinDistanceToOthers = 150f
                },
                Summon = new SummonDef { Prefab = "Neck", Count = 3,
                    Message = "The Neck Matriarch shrieks for her brood!" }
            },
            new CreatureDef
            {
                Key = "GraveCaptain", Name = "Grave Captain", Source = "Skeleton",
                Scale = 1.15f, Health = 160f,
                Hue = .55f, Saturation = .2f, Value = .05f,
                Tempo = 1.2f,
                DespawnInDay = true,
                Attacks = new[]
                {
                    new AttackDef { Source = "skeleton_sword", Damage = D(slash: 32), Interval = 2.5f },
                    new AttackDef { Source = "skeleton_mace", Damage = D(blunt: 36), Interval = 4f },
                    new AttackDef { Source = "skeleton_hildir_firenova", Damage = D(fire: 25), Interval = 16f },
                },
                Combos = new[] { new[] { "skeleton_sword", "skeleton_mace" } },
                ComboChance = .55f,
                Drops = new[]
                {
                    new DropDef { Item = "BoneFragments", Min = 3, Max = 5 },
                    new DropDef { Item = "Coins", Min = 10, Max = 25, Chance = .6f },
                    new DropDef { Item = "SurtlingCore", Chance = .25f },
                    new DropDef { Item = "TrophySkeleton", Chance = .25f },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.BlackForest, IntervalSeconds = 400, ChancePercent = 20,
                    MaxSpawned = 1, Day = false, MaxLevel = 2
                }
            },
            new CreatureDef
            {
                Key = "TrollChieftain", Name = "Troll Chieftain", Source = "Troll",
                MiniBoss = true, Scale = 1.3f, Health = 1600f,
                Hue = -.06f, Saturation = .1f, Value = -.2f,
                Tempo = 1.15f,
                Attacks = new[]
                {
                    new AttackDef { Source = "troll_punch", Damage = D(blunt: 75, chop: 100, pickaxe: 40) },
                    new AttackDef { Source = "troll_groundslam", Damage = D(blunt: 85, chop: 100, pickaxe: 40), Interval = 14f },
                    new AttackDef { Source = "troll_throw", Damage = D(blunt: 60, chop: 60, pickaxe: 40) },
                    new AttackDef { Source = "troll_log_swing_h", Damage = D(blunt: 75, chop: 100, pickaxe: 40) },
                    new AttackDef { Source = "troll_log_swing_v", Damage = D(blunt: 85, chop: 100, pickaxe: 40) },
                },
                Combos = new[]
                {
                    new[] { "troll_punch", "troll_groundslam" },
                    new[] { "troll_log_swing_h", "troll_log_swing_v" },
                },
                ComboChance = .5f,
                Drops = new[]
                {
                    new DropDef { Item = "TrollHide", Min = 8, Max = 12 },
                    new DropDef { Item = "Coins", Min = 80, Max = 140 },
                    new DropDef { Item = "TrophyFrostTroll" },
                    new DropDef { Item = "Ruby", Min = 1, Max = 2 },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.BlackForest, IntervalSeconds = 1200, ChancePercent = 4,
                    MaxSpawned = 1, MinDistanceToOthers = 200f, RequiredGlobalKey = "defeated_eikthyr"
                },
                Summon = new SummonDef { Prefab = "Greydwarf_Elite", Count = 2,
                    Message = "The Troll Chieftain bellows for the forest!" }
            },
            new CreatureDef
            {
                Key = "FulingSkirmisher", Name = "Fuling Skirmisher", Source = "Goblin",
                Health = 260f, MoveSpeed = 1.1f,
                Hue = .02f, Saturation = .2f, Value = -.1f,
                Tempo = 1.25f,
                Attacks = new[]
                {
                    new AttackDef { Source = "GoblinSpear", Damage = D(pierce: 70), Interval = 6f },
                    new AttackDef { Source = "GoblinSword", Damage = D(slash: 80), Interval = 2f },
                },
                Combos = new[] { new[] { "GoblinSword", "GoblinSword" } },
                ComboChance = .5f,
                Drops = new[]
                {
                    new DropDef { Item = "Coins", Min = 10, Max = 20, Chance = .5f },
                    new DropDef { Item = "BlackMetalScrap", Min = 1, Max = 3 },
                    new DropDef { Item = "TrophyGoblin", Chance = .15f },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.Plains, IntervalSeconds = 300, ChancePercent = 20,
                    MaxSpawned = 2, GroupMin = 1, GroupMax = 2, MaxLevel = 2
                }
            },
            new CreatureDef
            {
                Key = "FulingWarchief", Name = "Fuling Warchief", Source = "GoblinBrute",
                MiniBoss = true, Scale = 1.25f, Health = 2600f,
                Hue = -.04f, Saturation = .2f, Value = -.25f,
                Tempo = 1.15f,
                Attacks = new[]
                {
                    new AttackDef { Source = "GoblinBrute_Attack", Damage = D(blunt: 140, chop: 100, pickaxe: 40) },
                    new AttackDef { Source = "GoblinBrute_RageAttack", Damage = D(blunt: 150, chop: 100, pickaxe: 40), Interval = 16f },
                    new AttackDef { Source = "GoblinBrute_Taunt", Damage = D(slash: 80, chop: 10) },
                },
                Combos = new[] { new[] { "GoblinBrute_Attack", "GoblinBrute_Attack", "GoblinBrute_RageAttack" } },
                ComboChance = .45f,
                Drops = new[]
                {
                    new DropDef { Item = "BlackMetalScrap", Min = 10, Max = 15 },
                    new DropDef { Item = "Coins", Min = 150, Max = 250 },
                    new DropDef { Item = "TrophyGoblinBrute" },
                    new DropDef { Item = "GoblinTotem", Min = 2, Max = 3 },
                },
                Spawn = new SpawnDef
                {
                    Biome = Heightmap.Biome.Plains, IntervalSeconds = 1500, ChancePercent = 4,
                    MaxSpawned = 1, MinDistanceToOthers = 200f, RequiredGlobalKey = "defeated_bonemass"
                },
                Summon = new SummonDef { Prefab = "Goblin", Count = 3,
                    Message = "The Fuling Warchief calls his warband!", Attack = "GoblinBrute_Taunt" }
            },
        };

        /// <summary>
        /// Enemies comes first in the result, followed by the companions. This initialiser depends
        /// on Enemies being declared above it, because static field initialisers run in the order
        /// they appear in the source. Reading CompanionContent.Companions here also triggers that
        /// class's static initialisation.
        /// </summary>
        internal static readonly CreatureDef[] All = Enemies.Concat(CompanionContent.Companions).ToArray();
        /// <summary>
        /// The readonly modifier only stops the field from being pointed at a different dictionary;
        /// its entries can still be changed. It stays empty until the static constructor below adds
        /// every definition to it.
        /// </summary>
        internal static readonly Dictionary<string, CreatureDef> ById = new Dictionary<string, CreatureDef>();

        /// <summary>
        /// An explicit static constructor runs after all the field initialisers above have
        /// finished, so All is complete by the time the loop reads it. Its presence also means the
        /// whole class is initialised on the first access to any of its static members, including
        /// ById.
        /// </summary>
        static CreatureContent()
        {
            // Entries are stored with the indexer rather than Add, so if two definitions share an
            // Id the later one silently replaces the earlier one and no exception is thrown.
            // Because companions come after enemies in All, a companion with the same Id as an
            // enemy would replace that enemy here.
            foreach (var d in All)
                ById[d.Id] = d;
        }

        /// <summary>
        /// Shorthand for building a damage set. Every parameter is optional and defaults to 0, so
        /// callers name only the types they need. For example, D(poison: 15) returns 15 poison
        /// damage and zero for every other type it covers.
        /// </summary>
        internal static HitData.DamageTypes D(float blunt = 0, float slash = 0, float pierce = 0,
            float fire = 0, float poison = 0, float chop = 0, float pickaxe = 0)
        {
            // Only the seven listed fields are set in this initialiser; any other field of
            // HitData.DamageTypes keeps its default value.
            return new HitData.DamageTypes
            {
                m_blunt = blunt, m_slash = slash, m_pierce = pierce,
                m_fire = fire, m_poison = poison, m_chop = chop, m_pickaxe = pickaxe
            };
        }
    }
}
