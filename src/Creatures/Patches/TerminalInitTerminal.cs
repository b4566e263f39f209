/*
 * After the game's terminal sets up, adds the creature console command. A failure is logged as a
 * warning instead of being thrown into the terminal's setup.
 */
using HarmonyLib;

namespace JalveVio.Creatures.Patches;

[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class TerminalInitTerminal
{
    private static void Postfix()
    {
        try
        {
            CreatureCommands.Register();
        }
        catch (System.Exception ex)
        {
            CreaturesModule.Log.LogWarning("Could not add the valneto_creatures console command: " + ex.Message);
        }
    }
}
