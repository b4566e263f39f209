/*
 * Declares the module's BepInEx settings and copies their values into the static Settings class,
 * which the rest of the creature code reads. Bind first creates the fixed entries, then loops over
 * the creature definitions. A definition without companion data gets one spawn toggle; a companion
 * gets a spawn toggle plus offering and raise-cost strings. PullSettings copies every bound value
 * into Settings, and OnSettingChanged repeats that copy and then refreshes the spawn entries so
 * the new values take effect. Settings starts with the same defaults as the bound entries, and its
 * lookups fall back to a definition's own values when an id has no entry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using JalveVio.Creatures.Patches;

namespace JalveVio.Creatures
{
    /// <summary>
    /// The config fields stay null until Bind runs, so OnSettingChanged and PullSettings rely on
    /// Bind having been called first.
    /// </summary>
    internal sealed class CreaturesModule : IModule
    {
        private ConfigEntry<float> _chance;
        private ConfigEntry<string> _cairnRecipe;
        private ConfigEntry<bool> _bondEnabled;
        private ConfigEntry<float> _bondGain, _bondHealth, _bondDamage, _bondGrowth;
        private ConfigEntry<bool> _bondGlow, _travelBoats, _travelPortals;
        private ConfigEntry<float> _healDelay, _foodHeal;
        /// <summary>
        /// The three dictionaries are keyed by creature id; _offerings and _raiseCosts hold
        /// companion ids only.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _spawns = new Dictionary<string, ConfigEntry<bool>>();
        private readonly Dictionary<string, ConfigEntry<string>> _offerings = new Dictionary<string, ConfigEntry<string>>();
        private readonly Dictionary<string, ConfigEntry<string>> _raiseCosts = new Dictionary<string, ConfigEntry<string>>();

        public string Name { get; } = "Creatures";
        public string Description { get; } = "New enemies, roaming mini-bosses and companions in the Meadows, Black Forest, Swamp, Mountains and Plains.";

        /// <summary>
        /// TameableInteract and TameableInteractBond both target Tameable.Interact, the first as a
        /// prefix and the second as a postfix.
        /// </summary>
        public Type[] PatchClasses { get; } = new Type[]
        {
            typeof(ZNetSceneAwake), typeof(ObjectDBAwake), typeof(ObjectDBCopyOtherDB),
            typeof(SpawnSystemAwake), typeof(HumanoidStartAttack), typeof(CharacterAnimEventSpeed),
            typeof(LevelEffectsGetColorChanges), typeof(TameableInteract), typeof(TameableGetHoverText),
            typeof(TameableInteractBond), typeof(TameableOnConsumedItem), typeof(BaseAIUpdateRegeneration),
            typeof(TameableUseItem),
            typeof(CharacterOnDeath), typeof(CharacterSetupMaxHealth), typeof(AttackGetLevelDamageFactor),
            typeof(PlayerTeleportTo), typeof(CharacterUpdateMotion), typeof(HumanoidGetRelativePosition),
            typeof(WearNTearDamage),
            typeof(ZRoutedRpcConstructor), typeof(TerminalInitTerminal),
        };

        public void Initialize() { }

        public void Bind(ConfigFile config)
        {
            // The range is limited to 0–10. At 0, every chance set by CreatureSpawns.Refresh
            // becomes 0.
            _chance = config.Bind("Creatures - Spawns", "SpawnChanceMultiplier", 1f,
                new ConfigDescription("Multiplies how likely the new enemies, mini-bosses and companions are to spawn (0 stops natural spawns). In multiplayer the host's setting counts.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _cairnRecipe = config.Bind("Companions - Offerings", "CairnRecipe", CompanionContent.CairnDefaultRecipe,
                "Ingredients of the Companion Cairn (hammer, Misc tab, needs a workbench), as ItemName:Amount pairs. Applies on the next world load.");
            _bondEnabled = config.Bind("Companions - Bond", "Enabled", true,
                "Companions gain bond from kills, time spent following you, petting (once a day) and feeding, and rank up from Companion to Legendary, growing tougher, stronger and bigger. Off: no bond is gained and ranks have no effect.");
            _bondGain = config.Bind("Companions - Bond", "GainMultiplier", 1f,
                new ConfigDescription("Multiplies all bond gained (2 = rank up twice as fast).", new AcceptableValueRange<float>(0.1f, 10f)));
            _bondHealth = config.Bind("Companions - Bond", "HealthPerRank", 0.15f,
                new ConfigDescription("Extra maximum health per rank (0.15 = +15%, +75% at Legendary).", new AcceptableValueRange<float>(0f, 1f)));
            _bondDamage = config.Bind("Companions - Bond", "DamagePerRank", 0.1f,
                new ConfigDescription("Extra damage per rank (0.1 = +10%, +50% at Legendary).", new AcceptableValueRange<float>(0f, 1f)));
            _bondGrowth = config.Bind("Companions - Bond", "GrowthPerRank", 0.05f,
                new ConfigDescription("Extra size per rank (0.05 = 5% bigger, 25% at Legendary). 0 keeps companions their size.", new AcceptableValueRange<float>(0f, 0.2f)));
            _bondGlow = config.Bind("Companions - Bond", "Glow", true,
                "Devoted and higher companions glow, and Fierce and Legendary ones give off sparks.");
            _travelBoats = config.Bind("Companions - Travel", "Boats", true,
                "A companion following you climbs aboard when you board a ship, rides on deck, and jumps off beside you when you step off.");
            // The 30 m in the description is PortalRange, fixed in code. It is not a bound setting.
            _travelPortals = config.Bind("Companions - Travel", "Portals", true,
                $"Companions following you within {CompanionTravel.PortalRange:0} m go through portals with you.");
            _healDelay = config.Bind("Companions - Healing", "SecondsOutOfCombat", 10f,
                new ConfigDescription("Companions heal on their own at the game's creature rate, but only once they have taken no damage for this long and have nothing to fight.", new AcceptableValueRange<float>(0f, 120f)));
            _foodHeal = config.Bind("Companions - Healing", "FoodHealMultiplier", 3f,
                new ConfigDescription("Using a food from your hotbar on a companion feeds it; over the next 10 seconds it heals the food's health value times this (3: a food worth 30 health heals 90). 0 turns feeding off.", new AcceptableValueRange<float>(0f, 20f)));
            // Config keys use def.Key, while the dictionaries use def.Id, which is the id the
            // Settings lookups use.
            foreach (CreatureDef def in CreatureContent.All)
            {
                // A null Companion marks an enemy or mini-boss; it gets only a spawn toggle and is
                // filed under a different section.
                if (def.Companion == null)
                {
                    // The description names the creature's kind, which is read from MiniBoss.
                    string kind = def.MiniBoss ? "mini-boss" : "enemy";
                    _spawns[def.Id] = config.Bind("Creatures - Spawns", def.Key, true,
                        $"Let the {def.Name} ({kind}, {def.Spawn.Biome}) spawn naturally. It can still be spawned from the console.");
                    continue;
                }
                _spawns[def.Id] = config.Bind("Companions - Spawns", def.Key, true,
                    $"Let wandering {def.Name}s (companion, {def.Spawn.Biome}) appear in the world.");
                // The default is the definition's own Offering string, so an unedited config keeps
                // the built-in price.
                _offerings[def.Id] = config.Bind("Companions - Offerings", def.Key + "Offering", def.Companion.Offering,
                    "What a wandering " + def.Name + " wants before it follows you, as ItemName:Amount pairs.");
                _raiseCosts[def.Id] = config.Bind("Companions - Offerings", def.Key + "RaiseCost", def.Companion.RaiseCost,
                    "What it takes to raise a fallen " + def.Name + " at a Companion Cairn, as ItemName:Amount pairs.");
            }
            // Copying here makes Settings reflect the values saved in the file before any patch
            // reads it, not only after the first change.
            PullSettings();
        }

        public void OnSettingChanged()
        {
            PullSettings();
            // Refresh runs after the copy so it sees the new multiplier and toggles. It only
            // updates entries that EnsureList has already created.
            CreatureSpawns.Refresh();
        }

        public void Update() { }

        private void PullSettings()
        {
            Settings.SpawnChanceMultiplier = _chance.Value;
            // Null config strings become "", so readers of Settings never get null from here.
            Settings.CairnRecipe = _cairnRecipe.Value ?? "";
            Settings.BondEnabled = _bondEnabled.Value;
            Settings.BondGainMultiplier = _bondGain.Value;
            Settings.BondHealthPerRank = _bondHealth.Value;
            Settings.BondDamagePerRank = _bondDamage.Value;
            Settings.BondGrowthPerRank = _bondGrowth.Value;
            Settings.BondGlow = _bondGlow.Value;
            Settings.TravelBoats = _travelBoats.Value;
            Settings.TravelPortals = _travelPortals.Value;
            Settings.HealDelaySeconds = _healDelay.Value;
            Settings.FoodHealMultiplier = _foodHeal.Value;
            // Each id is written over its previous value; an id with no bound entry keeps whatever
            // the dictionary already held.
            foreach (KeyValuePair<string, ConfigEntry<bool>> entry in _spawns)
                Settings.Spawns[entry.Key] = entry.Value.Value;
            foreach (KeyValuePair<string, ConfigEntry<string>> entry in _offerings)
                Settings.Offerings[entry.Key] = entry.Value.Value ?? "";
            foreach (KeyValuePair<string, ConfigEntry<string>> entry in _raiseCosts)
                Settings.RaiseCosts[entry.Key] = entry.Value.Value ?? "";
        }

        /// <summary>
        /// This shared log source is used by the patches for errors that disable a whole feature,
        /// such as failed registration.
        /// </summary>
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("JalveVio.Creatures");
    }

    /// <summary>
    /// Static mirror of the settings that the patches and spawn code read. Every default here
    /// equals the default passed to Bind, so values read before Bind match an unedited config.
    /// </summary>
    internal static class Settings
    {
        internal static readonly Dictionary<string, bool> Spawns = new Dictionary<string, bool>();
        internal static readonly Dictionary<string, string> Offerings = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> RaiseCosts = new Dictionary<string, string>();
        internal static float SpawnChanceMultiplier = 1f;
        internal static string CairnRecipe = CompanionContent.CairnDefaultRecipe;
        internal static bool BondEnabled = true, BondGlow = true, TravelBoats = true, TravelPortals = true;
        internal static float BondGainMultiplier = 1f, BondHealthPerRank = 0.15f, BondDamagePerRank = 0.1f, BondGrowthPerRank = 0.05f;
        internal static float HealDelaySeconds = 10f, FoodHealMultiplier = 3f;

        /// <summary>
        /// An id missing from Spawns counts as enabled, so a creature without a bound toggle still
        /// spawns.
        /// </summary>
        internal static bool IsSpawnEnabled(CreatureDef def) => !Spawns.TryGetValue(def.Id, out bool enabled) || enabled;

        /// <summary>
        /// Without a stored value, this falls back to the definition's Offering, or "" when the
        /// definition has no companion data.
        /// </summary>
        internal static string Offering(CreatureDef def) => Offerings.TryGetValue(def.Id, out string value) ? value : def.Companion?.Offering ?? "";

        /// <summary>
        /// Same fallback order as Offering: stored value, then the definition's RaiseCost, then "".
        /// </summary>
        internal static string RaiseCost(CreatureDef def) => RaiseCosts.TryGetValue(def.Id, out string value) ? value : def.Companion?.RaiseCost ?? "";
    }
}
