/*
 * Starts the mod: Awake builds a fixed set of modules and, for each one, reads an enable switch,
 * calls Bind and then Initialize, and applies its patch classes one at a time through a single
 * Harmony instance. A module whose setup throws is logged and left out, while a failed patch class
 * only loses that one patch and the module still joins the active list. Active modules then get
 * Update every frame and OnSettingChanged on any config change, each call wrapped so one module's
 * exception does not stop the others. OnDestroy unsubscribes and removes the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JalveVio.Blades;
using JalveVio.Building;
using JalveVio.Creatures;
using JalveVio.InventoryQoL;
using JalveVio.Mage;
using JalveVio.Masterwork;
using JalveVio.Rogue;

namespace JalveVio
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "ValneTo.JalveVio";
        public const string ModName = "JalveVio";
        public const string ModVersion = "1.5.0";

        /// <summary>
        /// Assigned at the start of Awake, so it is null for any code that runs before the plugin
        /// wakes.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony _harmony;
        /// <summary>
        /// Holds only modules that got through Bind and Initialize, in the order of the array in
        /// Awake; Update and OnSettingChanged walk it in that order.
        /// </summary>
        private readonly List<IModule> _active = new List<IModule>();

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(ModGuid);

            IModule[] modules =
            {
                new MageModule(),
                new RogueModule(),
                new BladesModule(),
                new CreaturesModule(),
                new MasterworkModule(),
                new InventoryModule(),
                new BuildCameraModule()
            };

            foreach (IModule module in modules)
            {
                // The switch is read once, before any of the module's own code runs, so a change
                // only counts after a restart; its key is "Enable" followed by the module's Name.
                bool enabled = Config.Bind("General", "Enable" + module.Name, true,
                    new ConfigDescription(module.Description + " Requires a game restart. In multiplayer, everyone should use the same setting.")).Value;
                if (!enabled)
                {
                    Log.LogInfo(module.Name + " module is switched off in the config.");
                    continue;
                }

                try
                {
                    // Bind runs first so the module's settings exist when Initialize runs; an
                    // exception from either skips all of its patches and keeps it out of _active.
                    module.Bind(Config);
                    module.Initialize();
                }
                catch (Exception e)
                {
                    Log.LogError(string.Format("{0} module could not start and stays off: {1}", module.Name, e));
                    continue;
                }

                int applied = 0;
                foreach (Type patchClass in module.PatchClasses)
                {
                    try
                    {
                        // Each class is patched on its own, so one class that fails to patch does
                        // not stop the module's other classes from being applied.
                        _harmony.CreateClassProcessor(patchClass).Patch();
                        applied++;
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning(module.Name + ": patch " + patchClass.Name + " was not applied (" + e.GetType().Name + ": " + e.Message
                            + "). The feature that needs it stays off; the rest of the game is unaffected.");
                    }
                }

                _active.Add(module);
                Log.LogInfo(string.Format("{0} module loaded ({1}/{2} patches applied).", module.Name, applied, module.PatchClasses.Length));
            }

            // Every setting change in the file reaches every active module, not only the module
            // whose entry changed.
            Config.SettingChanged += OnSettingChanged;
            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        private void Update()
        {
            foreach (IModule module in _active)
            {
                try
                {
                    module.Update();
                }
                catch (Exception e)
                {
                    Log.LogError(string.Format("{0}: {1}", module.Name, e));
                }
            }
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;
            // Passing this instance's Id removes only patches made under this plugin's ID and
            // leaves other plugins' patches in place.
            _harmony?.UnpatchAll(_harmony.Id);
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            foreach (IModule module in _active)
            {
                try
                {
                    module.OnSettingChanged();
                }
                catch (Exception ex)
                {
                    Log.LogWarning(module.Name + ": could not apply the changed settings: " + ex.Message);
                }
            }
        }
    }
}
