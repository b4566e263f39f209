using System;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Blades.Patches
{
    /// <summary>
    /// Adds the blades when the game's item database is built.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                BladeItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                // Caught so the game keeps loading without the blades.
                BladesModule.Log.LogError("Adding the blades failed; they are unavailable this session. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyOtherDB
    {
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                BladeItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                BladesModule.Log.LogError("Adding the blades failed; they are unavailable this session. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                BladeItems.RegisterInScene(__instance);
            }
            catch (Exception e)
            {
                BladesModule.Log.LogError("Registering the blades with the world failed. " + e);
            }
        }
    }

    /// <summary>
    /// The game hangs an equipped pair of twinblades from the right hand, or from the back when
    /// sheathed; the pair is then arranged so each sword has its own hand.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    internal static class VisEquipmentAttachItem
    {
        private static void Postfix(VisEquipment __instance, GameObject __result, int itemHash, bool backAttach)
        {
            try
            {
                if (__result != null && BladeItems.IsTwinblades(itemHash))
                {
                    BladeVisuals.Arrange(__instance, __result, backAttach);
                }
            }
            catch (Exception e)
            {
                // The pair keeps the game's placement.
                BladesModule.Log.LogWarning("Could not arrange the twinblades: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalInitTerminal
    {
        private static void Postfix()
        {
            // Failures are only logged, so the terminal's own setup still finishes normally.
            try
            {
                BladeDebug.Register();
            }
            catch (Exception e)
            {
                BladesModule.Log.LogWarning("Could not add the " + BladeDebug.Command + " console command: " + e.Message);
            }
        }
    }
}
