using System;
using BepInEx.Configuration;

namespace JalveVio
{
    /// <summary>
    /// One feature area of the plug-in. Plugin binds, initialises and patches each module once in
    /// Awake, then forwards every frame and every changed setting to the active ones.
    /// </summary>
    internal interface IModule
    {
        /// <summary>Names the module in the log and in its General/Enable switch.</summary>
        string Name { get; }

        string Description { get; }

        /// <summary>The [HarmonyPatch] classes that Plugin applies, each on its own.</summary>
        Type[] PatchClasses { get; }

        void Bind(ConfigFile config);

        void Initialize();

        void Update();

        void OnSettingChanged();
    }
}
