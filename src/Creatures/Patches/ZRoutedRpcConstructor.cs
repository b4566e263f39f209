/*
 * After each ZRoutedRpc is constructed, registers the companion-records RPC on that instance.
 * Exceptions are caught and reported as a warning, so RPC construction goes on; companions of
 * other players may then not be remembered.
 */
using HarmonyLib;

namespace JalveVio.Creatures.Patches;

[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
internal static class ZRoutedRpcConstructor
{
    private static void Postfix(ZRoutedRpc __instance)
    {
        try
        {
            CompanionRecords.RegisterRpc(__instance);
        }
        catch (System.Exception ex)
        {
            CreatureFactory.Warn("companion rpc",
                "Fallen companions of other players may not be remembered: " + ex.Message);
        }
    }
}
