// Inventory QoL - stack size patches

using HarmonyLib;

namespace JalveVio.InventoryQoL.Patches
{
    /// <summary>
    /// Applies the stack multiplier once ObjectDB has loaded its items. Low priority runs it after
    /// default-priority postfixes.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance)
        {
            // Errors are logged so that loading carries on.
            try { StackSizes.Apply(__instance); }
            catch (System.Exception e) { InventoryModule.Log.LogError(e); }
        }
    }

    /// <summary>
    /// Same again after another database's items have been copied in.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyOtherDB
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance)
        {
            try { StackSizes.Apply(__instance); }
            catch (System.Exception e) { InventoryModule.Log.LogError(e); }
        }
    }
}
