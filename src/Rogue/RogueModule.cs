/*
 * Defines the Rogue module. Bind creates the config entries in three sections, and PullSettings
 * copies their values into the static Settings that the rest of the class reads. OnSettingChanged
 * pulls the values again, reapplies the item settings, and replaces the local player's class
 * effect. Update runs KeepEffect for the local player on every call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using JalveVio.Rogue.Patches;

namespace JalveVio.Rogue
{
    /// <summary>
    /// The Rogue class: stealth, sneak attack and knife bonuses, and the dual daggers with
    /// Shadowstep for every biome up to the Plains.
    /// </summary>
    internal sealed class RogueModule : IModule
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("JalveVio.Rogue");

        private const string ClassSection = "Rogue - Class";
        private const string ShadowstepSection = "Rogue - Shadowstep";
        private const string RecipesSection = "Rogue - Recipes";

        private ConfigEntry<bool> _daggersRequireRogue;
        private ConfigEntry<float> _daggerDamage;
        private ConfigEntry<float> _sneakAttack;
        private ConfigEntry<float> _sneakStamina;
        private ConfigEntry<float> _stealth;

        private ConfigEntry<float> _stepRange;
        private ConfigEntry<float> _stepDamage;

        /// <summary>
        /// One entry for the Shadowstone plus one per dagger definition, keyed by the same name
        /// used in Settings.Recipes.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<string>> _recipes =
            new Dictionary<string, ConfigEntry<string>>();

        public string Name { get; } = "Rogue";
        public string Description { get; } =
            "The Rogue class: stealth and dagger bonuses, and dual daggers with Shadowstep for every biome up to the Plains.";
        /// <summary>
        /// The patch classes belonging to this module, one for each Harmony patch in the Rogue
        /// patches file.
        /// </summary>
        public Type[] PatchClasses { get; } =
        {
            typeof(ObjectDBAwake),
            typeof(ObjectDBCopyOtherDB),
            typeof(ZNetSceneAwake),
            typeof(PlayerConsumeItem),
            typeof(PlayerHaveRequirementsRecipe),
            typeof(PlayerGetAvailableRecipes),
            typeof(HumanoidStartAttack),
            typeof(AttackOnAttackTrigger),
            typeof(CharacterDamage)
        };

        public void Initialize() { }

        public void Bind(ConfigFile config)
        {
            _daggersRequireRogue = config.Bind(ClassSection, "DaggersRequireRogue", true,
                "If true, dual dagger recipes only appear after the character uses a Rogue's Shadowstone, and only a Rogue can fight with them. Vanilla knives are never affected.");
            // AcceptableValueRange lets BepInEx clamp out-of-range values, so the settings stay
            // within these limits.
            _daggerDamage = config.Bind(ClassSection, "KnifeDamageBonus", 0.1f,
                Ranged(0f, 2f, "Extra damage a Rogue deals with every knife and dagger (0.1 = +10%)."));
            _sneakAttack = config.Bind(ClassSection, "SneakAttackBonus", 0.5f,
                Ranged(0f, 5f, "Extra damage on a Rogue's sneak attacks with knives, on top of the knife's own sneak attack bonus (0.5 = +50%)."));
            _sneakStamina = config.Bind(ClassSection, "SneakStaminaReduction", 0.5f,
                Ranged(0f, 0.9f, "How much less stamina sneaking costs a Rogue (0.5 = half)."));
            _stealth = config.Bind(ClassSection, "StealthBonus", 0.25f,
                Ranged(0f, 0.9f, "How much quieter and harder to spot a Rogue is (0.25 = 25%)."));

            _stepRange = config.Bind(ShadowstepSection, "Range", 10f,
                Ranged(3f, 25f, "How far (in metres) Shadowstep reaches. It picks the enemy closest to where you are looking."));
            _stepDamage = config.Bind(ShadowstepSection, "DamageMultiplier", 2.5f,
                Ranged(0.5f, 10f, "Shadowstep's strike deals this many times the daggers' normal damage."));

            _recipes["Shadowstone"] = config.Bind(RecipesSection, "Shadowstone", RogueContent.TomeRecipe,
                "Rogue's Shadowstone. Ingredients as ItemName:Amount pairs. Applies on the next world load.");
            foreach (DaggerDef def in RogueContent.Daggers)
                _recipes[def.ConfigKey] = config.Bind(RecipesSection, def.ConfigKey, def.DefaultRecipe,
                    def.Name + ", dual daggers, " + RogueContent.Biomes[def.Tier]
                    + ". Ingredients as ItemName:Amount pairs (optionally ItemName:Amount:PerUpgradeLevel). Applies on the next world load.");

            // Runs at the end of Bind so Settings matches the file before any patch reads it.
            PullSettings();
        }

        public void OnSettingChanged()
        {
            PullSettings();
            // Runs after PullSettings so the items pick up the new values.
            RogueItems.ApplySettings();
            // The player carries its own copy of the class effect, so a Rogue's copy is swapped
            // for one with the new values.
            Player player = Player.m_localPlayer;
            // RemoveStatusEffect returns true only if the player had the effect. The condition
            // therefore re-adds it only for a character who is already a Rogue.
            if (player != null && RogueItems.RogueEffect != null && player.GetSEMan().RemoveStatusEffect(RogueItems.RogueEffect.NameHash()))
            {
                RogueClass.KeepEffect(player, true);
            }
        }

        public void Update()
        {
            // Called with false every update; KeepEffect is passed the local player even when that
            // is null.
            RogueClass.KeepEffect(Player.m_localPlayer, false);
        }

        private static ConfigDescription Ranged(float min, float max, string description)
        {
            return new ConfigDescription(description, new AcceptableValueRange<float>(min, max));
        }

        private void PullSettings()
        {
            Settings.DaggersRequireRogue = _daggersRequireRogue.Value;
            Settings.DaggerDamageBonus = _daggerDamage.Value;
            Settings.SneakAttackBonus = _sneakAttack.Value;
            Settings.SneakStaminaReduction = _sneakStamina.Value;
            Settings.StealthBonus = _stealth.Value;

            Settings.ShadowstepRange = _stepRange.Value;
            Settings.ShadowstepDamage = _stepDamage.Value;

            foreach (KeyValuePair<string, ConfigEntry<string>> entry in _recipes)
                Settings.Recipes[entry.Key] = entry.Value.Value ?? "";
        }
    }

    /// <summary>
    /// The Rogue class's own view of its config, refreshed from the config file on every change.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// These defaults match the Bind defaults and apply until Bind first runs.
        /// </summary>
        internal static bool DaggersRequireRogue = true;
        internal static float DaggerDamageBonus = 0.1f;
        internal static float SneakAttackBonus = 0.5f;
        internal static float SneakStaminaReduction = 0.5f;
        internal static float StealthBonus = 0.25f;

        internal static float ShadowstepRange = 10f;
        internal static float ShadowstepDamage = 2.5f;

        /// <summary>
        /// Entries are overwritten on each pull and never removed.
        /// </summary>
        internal static readonly Dictionary<string, string> Recipes = new Dictionary<string, string>();
    }
}
