/*
 * Lists the patch classes for the blades and binds one recipe config entry per blade. It copies
 * the entries' values into Settings.Recipes, where BladeItems reads them whenever recipes are
 * rebuilt. Values are copied again on each setting change.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Logging;
using JalveVio.Blades.Patches;

namespace JalveVio.Blades
{
    internal sealed class BladesModule : IModule
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("JalveVio.Blades");

        /// <summary>
        /// Patch types the module hands over for patching.
        /// </summary>
        public Type[] PatchClasses { get; } = new[]
        {
            typeof(ObjectDBAwake),
            typeof(ObjectDBCopyOtherDB),
            typeof(ZNetSceneAwake),
            typeof(VisEquipmentAttachItem),
            typeof(TerminalInitTerminal)
        };

        public string Name => "Blades";
        public string Description => "Twinblades (dual swords) and greatswords for every biome from the Black Forest to the Plains.";

        public void Initialize()
        {
        }

        public void Bind(ConfigFile config)
        {
            foreach (var def in BladeContent.Blades)
            {
                var kind = def.Kind == BladeKind.Twinblades ? "twinblades" : "greatsword";
                // One entry per blade in a single section, keyed by the blade's ConfigKey and
                // defaulting to its built-in recipe.
                _recipes[def.ConfigKey] = config.Bind(
                    "Blades - Recipes",
                    def.ConfigKey,
                    def.DefaultRecipe,
                    $"{def.Name}, {kind}, {BladeContent.Biomes[def.Tier]} (forge level {def.StationLevel}). " +
                    "Ingredients as ItemName:Amount pairs (optionally ItemName:Amount:PerUpgradeLevel). Applies on the next world load.");
            }

            PullSettings();
        }

        public void OnSettingChanged()
        {
            PullSettings();
        }

        public void Update()
        {
        }

        private void PullSettings()
        {
            foreach (var pair in _recipes)
                Settings.Recipes[pair.Key] = pair.Value.Value ?? "";
        }

        private readonly Dictionary<string, ConfigEntry<string>> _recipes = new Dictionary<string, ConfigEntry<string>>();
    }

    internal static class Settings
    {
        /// <summary>
        /// Recipe strings keyed by BladeDef.ConfigKey, read by BladeItems.RebuildRecipes.
        /// </summary>
        internal static readonly Dictionary<string, string> Recipes = new Dictionary<string, string>();
    }
}
