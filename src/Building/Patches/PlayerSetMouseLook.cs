/*
 * While the build camera is active for the local player, sends mouse look to the camera and skips
 * the player's own look update, so the character does not turn.
 */
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Building.Patches;

[HarmonyPatch(typeof(Player), "SetMouseLook")]
internal static class PlayerSetMouseLook
{
    private static bool Prefix(Player __instance, Vector2 mouseLook)
    {
        if (!BuildCamera.Active || __instance != Player.m_localPlayer)
        {
            return true;
        }

        BuildCamera.Look(mouseLook);
        return false;
    }
}
