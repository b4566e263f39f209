/*
 * Replaces GameCamera.UpdateCamera while the build camera is active: returning false skips the
 * game's own camera update. If the build camera throws, the error is logged, the camera is
 * switched off, and the prefix returns true so the normal camera runs in that same frame.
 */
using HarmonyLib;

namespace JalveVio.Building.Patches;

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class GameCameraUpdateCamera
{
    private static bool Prefix(GameCamera __instance, float dt)
    {
        if (!BuildCamera.Active)
        {
            return true;
        }

        try
        {
            BuildCamera.UpdateCamera(__instance.transform, dt);
            return false;
        }
        catch (System.Exception ex)
        {
            BuildCameraModule.Log.LogError("Build camera failed and was switched off: " + ex);
            BuildCamera.Exit(Player.m_localPlayer);
            return true;
        }
    }
}
