using HarmonyLib;

namespace JalveVio.InventoryQoL.Patches;

// Dims the slots that don't match the search after the game's own grid update, so it covers every
// inventory grid alike.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
static class InventoryGridUpdateGui
{
    static void Postfix(InventoryGrid __instance)
    {
        try
        {
            // Errors are logged, not rethrown, so a dimming failure can't break the grid's own
            // update.
            ItemSearch.DimGrid(__instance);
        }
        catch (System.Exception e)
        {
            InventoryModule.Log.LogError(e);
        }
    }
}

// Lets the item search keep the inventory menu open before the menu's own update runs.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
static class InventoryGuiUpdate
{
    static void Prefix(InventoryGui __instance)
    {
        // Running first lets the hold take effect in the same frame's menu update.
        ItemSearch.HoldInventoryOpen(__instance);
    }
}
