using HarmonyLib;

namespace JalveVio.InventoryQoL.Patches;

// Recipes and build pieces ask `Inventory.HaveItem` whether their ingredients are present; when the
// player's own inventory lacks an item, the nearby chests are counted too.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
static class InventoryHaveItem
{
    static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        // Only a false answer is reconsidered. A null name, or an inventory this doesn't apply to,
        // keeps the game's answer.
        if (__result || name == null || !CraftFromChests.Applies(__instance)) return;

        try
        {
            __result = CraftFromChests.CountInChests(name, -1, matchWorldLevel) > 0;
        }
        catch (System.Exception e)
        {
            // On failure the game's own false answer stands, so a chest error can only block
            // crafting, not allow it.
            InventoryModule.Log.LogError(e);
        }
    }
}

// When crafting removes items from the player's inventory, the removal also draws on the chests.
// Returning false skips the original removal.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
static class InventoryRemoveItemByName
{
    static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
    {
        // Null names, non-positive amounts and other inventories fall through to the game's own
        // removal.
        if (name == null || amount <= 0 || !CraftFromChests.Applies(__instance)) return true;

        try
        {
            CraftFromChests.Remove(__instance, name, amount, itemQuality, worldLevelBased);
            return false;
        }
        catch (System.Exception e)
        {
            InventoryModule.Log.LogError(e);
            // If drawing from the chests throws, the game's own removal runs instead.
            return true;
        }
    }
}
