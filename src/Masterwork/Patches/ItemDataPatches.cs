/*
 * Postfixes on ItemData that raise the damage, armour and base block power of masterwork gear by
 * the configured fractions, and append a masterwork line to tooltips. Each patch tests the quality
 * argument, not the item's stored quality, so the bonus follows whichever level the game asks
 * about.
 */
using HarmonyLib;
using static ItemDrop;

namespace JalveVio.Masterwork.Patches
{
    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetDamage), typeof(int), typeof(float))]
    internal static class ItemDataGetDamage
    {
        private static void Postfix(ItemData __instance, int quality, ref HitData.DamageTypes __result)
        {
            // Modify scales every damage type, so a DamageBonus of 0.1 turns 50 slash into 55.
            if (Masterwork.Is(__instance, quality, GearKind.Weapon))
                __result.Modify(1f + Settings.DamageBonus);
        }
    }

    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetArmor), typeof(int), typeof(float))]
    internal static class ItemDataGetArmor
    {
        private static void Postfix(ItemData __instance, int quality, ref float __result)
        {
            // An ArmorBonus of 0.1 turns 20 armour into 22.
            if (Masterwork.Is(__instance, quality, GearKind.Armor))
                __result *= 1f + Settings.ArmorBonus;
        }
    }

    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetBaseBlockPower), typeof(int))]
    internal static class ItemDataGetBaseBlockPower
    {
        private static void Postfix(ItemData __instance, int quality, ref float __result)
        {
            if (Masterwork.Is(__instance, quality, GearKind.Shield))
                __result *= 1f + Settings.BlockBonus;
        }
    }

    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip), typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class ItemDataGetTooltip
    {
        private static void Postfix(ItemData item, int qualityLevel, ref string __result)
        {
            try
            {
                // Enabled is checked here because the two-argument Is does not check it.
                if (Settings.Enabled && Masterwork.Is(item, qualityLevel))
                    __result += "\n<color=#FFB84D>Masterwork</color>: " + Masterwork.Describe(item);
            }
            catch (System.Exception e)
            {
                MasterworkModule.Log.LogWarning("Masterwork tooltip failed: " + e.Message);
            }
        }
    }
}
