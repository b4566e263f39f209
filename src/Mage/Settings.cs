/*
 * Holds the Mage settings as static fields that the spell and patch code read directly. The
 * starting values match the defaults bound in MageModule and hold until its first PullSettings
 * copies the config over.
 */
using System.Collections.Generic;

namespace JalveVio.Mage
{
    /// <summary>The Mage settings, copied from the config file by the module whenever they are bound or changed.</summary>
    internal static class Settings
    {
        internal static float BaseMana = 50f;
        internal static float ManaPerBoss = 20f;
        internal static bool StaffsRequireMage = true;
        internal static float DamageMultiplier = 1f;
        internal static float ManaCostMultiplier = 1f;
        internal static float NovaDamageMultiplier = 4f;
        internal static float NovaManaMultiplier = 8f;
        internal static float NovaRadius = 6f;
        internal static float ShieldCost = 30f;
        internal static float ShieldDuration = 60f;
        internal static float ShieldEfficiency = 2f;
        internal static float CocktailManaMultiplier = 1f;
        internal static float CocktailCooldown = 60f;
        /// <summary>
        /// Keyed by item Id and empty until MageModule.Bind has run.
        /// </summary>
        internal static readonly Dictionary<string, string> Recipes = new Dictionary<string, string>();
    }
}
