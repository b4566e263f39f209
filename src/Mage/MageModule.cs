/*
 * Registers the Mage settings with BepInEx and copies their values into the static Settings class
 * that the spell and patch code read. Bind must run first. It creates every config entry,
 * including one recipe string per item in MageContent.Items, and then calls PullSettings. Until
 * then the entry fields are null, and OnSettingChanged would throw. OnSettingChanged repeats the
 * same copy, so Settings follows the config file after each change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JalveVio.Mage.Patches;
using HarmonyLib;

namespace JalveVio.Mage
{
    internal sealed class MageModule : IModule
    {
        /// <summary>
        /// A log source shared across the Mage code; the patch classes wrap their work in try/catch
        /// and report failures here.
        /// </summary>
        internal static readonly BepInEx.Logging.ManualLogSource Log
            = BepInEx.Logging.Logger.CreateLogSource("JalveVio.Mage");

        /// <summary>
        /// These are the [HarmonyPatch] classes in JalveVio.Mage.Patches. The spells get their
        /// hooks only through HumanoidStartAttack, AttackGetAttackEitr and AttackOnAttackTrigger.
        /// </summary>
        public System.Type[] PatchClasses { get; } = new Type[]
        {
            typeof(ObjectDBAwake),
            typeof(ObjectDBCopyOtherDB),
            typeof(ZNetSceneAwake),
            typeof(PlayerGetTotalFoodValue),
            typeof(PlayerConsumeItem),
            typeof(PlayerHaveRequirementsRecipe),
            typeof(PlayerGetAvailableRecipes),
            typeof(HumanoidStartAttack),
            typeof(AttackGetAttackEitr),
            typeof(AttackOnAttackTrigger),
        };

        public string Name { get { return "Mage"; } }

        public string Description
        {
            get { return "The Mage class: mana, frost/fire/arcane staffs for every biome, mage armour, and mana cocktails."; }
        }

        public void Initialize()
        {
        }

        public void Bind(ConfigFile config)
        {
            // Each float setting has an AcceptableValueRange, so BepInEx keeps its value within
            // the stated bounds; BaseMana stays within 0–500.
            _baseMana = config.Bind("Mage - Class", "BaseMana", 50f,
                new ConfigDescription("Mana (eitr) a Mage always has, on top of any eitr from food.",
                    new AcceptableValueRange<float>(0f, 500f)));

            _manaPerBoss = config.Bind("Mage - Class", "ManaPerBoss", 20f,
                new ConfigDescription("Extra mana for every boss defeated, so the pool keeps pace with each new biome.",
                    new AcceptableValueRange<float>(0f, 200f)));

            _staffsRequireMage = config.Bind("Mage - Class", "StaffsRequireMage", true,
                "If true, mage staff and mage armour recipes only appear after the character reads the "
                + "Mage Tome, and only a Mage can cast with a mage staff. Vanilla staffs and armour are never affected.");

            _damageMultiplier = config.Bind("Mage - Spells", "DamageMultiplier", 1f,
                new ConfigDescription(
                    "Multiplies the damage of every mage staff. Each staff's final numbers are written to the BepInEx log. "
                    + "Applies on the next world load.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            // In MageSpells.ManaCost a shield costs ShieldCost × MageContent.TierManaCost[tier] ×
            // this multiplier; the nova cost uses FrostNovaManaCost instead. At 0 the shield is
            // free, and TryGetEitrCost reports a cost of 0.
            _manaCostMultiplier = config.Bind("Mage - Spells", "ManaCostMultiplier", 1f,
                new ConfigDescription("Multiplies the mana cost of every mage staff. Applies on the next world load.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Frost Nova multiplies the staff's GetDamage by this value and by the caster's random
            // skill factor, for each enemy within FrostNovaRadius.
            _novaDamage = config.Bind("Mage - Secondary spells", "FrostNovaDamage", 4f,
                new ConfigDescription(
                    "Frost Nova (secondary attack of frost staffs) hits every enemy around you for this many times the "
                    + "staff's normal damage. Applies on the next world load.",
                    new AcceptableValueRange<float>(0.5f, 20f)));

            // The nova costs the larger of the primary attack's m_attackEitr and
            // m_reloadEitrDrain, times this value. A primary cost of 5 gives 40 at the default 8,
            // and a skill factor of 1 cuts that by 33% to 26.8.
            _novaMana = config.Bind("Mage - Secondary spells", "FrostNovaManaCost", 8f,
                new ConfigDescription(
                    "Frost Nova costs this many times the staff's normal cast. Applies on the next world load.",
                    new AcceptableValueRange<float>(0f, 50f)));

            _novaRadius = config.Bind("Mage - Secondary spells", "FrostNovaRadius", 6f,
                new ConfigDescription("How far (in metres) Frost Nova reaches. Applies on the next world load.",
                    new AcceptableValueRange<float>(2f, 15f)));

            _shieldCost = config.Bind("Mage - Secondary spells", "ManaShieldCost", 30f,
                new ConfigDescription(
                    "Mana to cast Mana Shield (secondary attack of fire and arcane staffs, or of any mage staff while "
                    + "sneaking) with a Mistlands or later staff; earlier staffs cost less (10 in the Meadows). "
                    + "Applies on the next world load.",
                    new AcceptableValueRange<float>(0f, 200f)));

            // Written to the effect's m_ttl when it is created, and to the running effect on every
            // cast.
            _shieldDuration = config.Bind("Mage - Secondary spells", "ManaShieldSeconds", 60f,
                new ConfigDescription("How long Mana Shield lasts, unless your mana runs out first. Applies on the next world load.",
                    new AcceptableValueRange<float>(5f, 600f)));

            // MageSpells.ShieldDamagePerMana scales this by 1 + 2·tier/7. At the default 2, a tier
            // 0 staff absorbs 2 damage per mana and a tier 7 staff absorbs 2 × 3 = 6.
            _shieldEfficiency = config.Bind("Mage - Secondary spells", "ManaShieldDamagePerMana", 2f,
                new ConfigDescription(
                    "Damage each point of mana absorbs with a Meadows staff. Later staffs absorb more, up to three "
                    + "times this with a Deep North staff (the exact values are in the BepInEx log). Applies on the next world load.",
                    new AcceptableValueRange<float>(0.5f, 20f)));

            _cocktailManaMultiplier = config.Bind("Mage - Cocktails", "ManaMultiplier", 1f,
                new ConfigDescription(
                    "Multiplies the mana restored by cocktails (Meadow Berry 40, Blueberry 70, Cloudberry 110). "
                    + "Applies on the next world load.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            _cocktailCooldown = config.Bind("Mage - Cocktails", "CooldownSeconds", 60f,
                new ConfigDescription("Seconds before another cocktail can be drunk. Applies on the next world load.",
                    new AcceptableValueRange<float>(1f, 600f)));

            // Binds one string entry per item and stores it in _recipes under the item's Id; an
            // item with a repeated Id replaces the earlier one there.
            foreach (MageItemDef def in MageContent.Items)
            {
                // Staffs name their school and biome, armour names its biome, and other kinds add
                // nothing. Tier indexes MageContent.Biomes, so it must lie within that array.
                string kind = def.Kind == ItemKind.Staff ? def.School.Name + " staff, " + MageContent.Biomes[def.Tier] + ". "
                    : def.Kind == ItemKind.Armor ? "Mage armour, " + MageContent.Biomes[def.Tier] + ". " : "";
                _recipes[def.Id] = config.Bind("Mage - Recipes", def.ConfigKey, def.DefaultRecipe,
                    def.Name + ". " + kind + "Ingredients as ItemName:Amount pairs (optionally ItemName:Amount:PerUpgradeLevel). "
                    + "Applies on the next world load.");
            }

            // Copies the new values at once, so Settings matches the config file as soon as Bind
            // returns.
            PullSettings();
        }

        /// <summary>
        /// Depends on Bind having created the entries first.
        /// </summary>
        public void OnSettingChanged()
        {
            PullSettings();
        }

        public void Update()
        {
        }

        private void PullSettings()
        {
            Settings.BaseMana = _baseMana.Value;
            Settings.ManaPerBoss = _manaPerBoss.Value;
            Settings.StaffsRequireMage = _staffsRequireMage.Value;
            Settings.DamageMultiplier = _damageMultiplier.Value;
            Settings.ManaCostMultiplier = _manaCostMultiplier.Value;
            Settings.NovaDamageMultiplier = _novaDamage.Value;
            Settings.NovaManaMultiplier = _novaMana.Value;
            Settings.NovaRadius = _novaRadius.Value;
            Settings.ShieldCost = _shieldCost.Value;
            Settings.ShieldDuration = _shieldDuration.Value;
            Settings.ShieldEfficiency = _shieldEfficiency.Value;
            Settings.CocktailManaMultiplier = _cocktailManaMultiplier.Value;
            Settings.CocktailCooldown = _cocktailCooldown.Value;

            foreach (KeyValuePair<string, ConfigEntry<string>> kv in _recipes)
            {
                // A null recipe string is stored as empty, so Settings.Recipes holds no nulls;
                // keys are added or overwritten, never removed.
                Settings.Recipes[kv.Key] = kv.Value.Value ?? "";
            }
        }

        private readonly Dictionary<string, ConfigEntry<string>> _recipes = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Each entry field stays null until Bind assigns it.
        /// </summary>
        private ConfigEntry<float> _baseMana;
        private ConfigEntry<float> _manaPerBoss;
        private ConfigEntry<bool> _staffsRequireMage;
        private ConfigEntry<float> _damageMultiplier;
        private ConfigEntry<float> _manaCostMultiplier;
        private ConfigEntry<float> _novaDamage;
        private ConfigEntry<float> _novaMana;
        private ConfigEntry<float> _novaRadius;
        private ConfigEntry<float> _shieldCost;
        private ConfigEntry<float> _shieldDuration;
        private ConfigEntry<float> _shieldEfficiency;
        private ConfigEntry<float> _cocktailManaMultiplier;
        private ConfigEntry<float> _cocktailCooldown;
    }
}
