/*
 * While the build camera is active for the local player, takes the movement direction for the
 * camera and clears it before the game sees it. Jump, crouch, run, auto-run and dodge are cleared
 * too, so the character stays still while the same keys steer the camera.
 */
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Building.Patches;

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class PlayerSetControls
{
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch,
        ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (!BuildCamera.Active || __instance != Player.m_localPlayer)
        {
            return;
        }

        BuildCamera.CaptureMove(movedir);
        movedir = Vector3.zero;
        jump = false;
        crouch = false;
        run = false;
        autoRun = false;
        dodge = false;
    }
}
