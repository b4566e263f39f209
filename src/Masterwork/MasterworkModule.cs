/*
 * Implements IModule for the masterwork feature. It names and describes the feature, lists the
 * Harmony patch classes, binds seven config entries in the Masterwork section and copies their
 * values into the static Settings that Masterwork and the patches read. Bind must run before
 * OnSettingChanged, because PullSettings reads the entries that Bind creates. Settings starts with
 * the same defaults as the entries, so the values are usable before binding.
 */
using System;
using JalveVio.Masterwork.Patches;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace JalveVio.Masterwork
{
    internal sealed class MasterworkModule : IModule
    {
        /// <summary>
        /// Shared log source that the patches use to report the exceptions they catch.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("JalveVio.Masterwork");

        public string Name => "Masterwork";
        public string Description => "Gear upgraded to its maximum level glows and gets a bonus: damage and critical hits for weapons, "
                                   + "block power for shields, armour and health regeneration for armour.";

        /// <summary>
        /// Each listed type is a class carrying a HarmonyPatch attribute, covering item stats,
        /// tooltips, regeneration, critical hits and the glow.
        /// </summary>
        public Type[] PatchClasses { get; } =
        {
            typeof(ItemDataGetDamage),
            typeof(ItemDataGetArmor),
            typeof(ItemDataGetBaseBlockPower),
            typeof(ItemDataGetTooltip),
            typeof(SEManModifyHealthRegen),
            typeof(CharacterDamage),
            typeof(ParticleIntensityScalerSetQuality),
            typeof(VisEquipmentAttachItem)
        };

        private ConfigEntry<bool> _glow;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _critChance;
        private ConfigEntry<float> _critMultiplier;
        private ConfigEntry<float> _block;
        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _regen;

        public void Initialize() { }

        public void Bind(ConfigFile config)
        {
            _glow = config.Bind("Masterwork", "Glow", true,
                "Masterwork weapons and shields glow (in your hands, on your back and on the ground).");
            // An AcceptableValueRange lets BepInEx keep values in bounds. Here the damage bonus
            // stays between 0 and 2, which is up to +200%.
            _damage = config.Bind("Masterwork", "WeaponDamageBonus", 0.1f,
                new ConfigDescription("Extra damage of masterwork weapons, bows, staffs and tools (0.1 = +10%).",
                    new AcceptableValueRange<float>(0f, 2f)));
            _critChance = config.Bind("Masterwork", "CriticalHitChance", 0.1f,
                new ConfigDescription("Chance that a hit on a creature with a masterwork weapon is a critical hit (0.1 = 10%). 0 turns critical hits off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A floor of 1 means a critical hit never lowers damage.
            _critMultiplier = config.Bind("Masterwork", "CriticalHitMultiplier", 2f,
                new ConfigDescription("Damage multiplier of a critical hit.",
                    new AcceptableValueRange<float>(1f, 10f)));
            _block = config.Bind("Masterwork", "ShieldBlockBonus", 0.2f,
                new ConfigDescription("Extra block power of masterwork shields (0.2 = +20%).",
                    new AcceptableValueRange<float>(0f, 2f)));
            _armor = config.Bind("Masterwork", "ArmorBonus", 0.1f,
                new ConfigDescription("Extra armour of masterwork armour pieces and capes (0.1 = +10%).",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The range 0..1 is per piece, so five pieces at the maximum would double
            // regeneration.
            _regen = config.Bind("Masterwork", "HealthRegenPerArmorPiece", 0.05f,
                new ConfigDescription("Extra health regeneration for each masterwork armour piece or cape you wear (0.05 = +5% each).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Copies the new values at once so Settings matches the config right after binding.
            PullSettings();
        }

        /// <summary>
        /// Re-reads every entry, so a change to any setting reaches all patches.
        /// </summary>
        public void OnSettingChanged() => PullSettings();

        public void Update() { }

        private void PullSettings()
        {
            Settings.Glow = _glow.Value;
            Settings.DamageBonus = _damage.Value;
            Settings.CritChance = _critChance.Value;
            Settings.CritMultiplier = _critMultiplier.Value;
            Settings.BlockBonus = _block.Value;
            Settings.ArmorBonus = _armor.Value;
            Settings.RegenPerPiece = _regen.Value;
        }
    }

    /// <summary>
    /// Plain static fields the patches read on each call. PullSettings keeps them in step with the
    /// config, except Enabled, which no entry sets.
    /// </summary>
    internal static class Settings
    {
        internal static bool Enabled = true;
        internal static bool Glow = true;
        internal static float DamageBonus = 0.1f;
        internal static float CritChance = 0.1f;
        internal static float CritMultiplier = 2f;
        internal static float BlockBonus = 0.2f;
        internal static float ArmorBonus = 0.1f;
        internal static float RegenPerPiece = 0.05f;
    }
}
