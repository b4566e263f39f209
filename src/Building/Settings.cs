/*
 * Static values that BuildCamera reads. They start at the config defaults and are overwritten by
 * PullSettings. HoldSeconds is fixed and cannot be configured.
 */
using UnityEngine;

namespace JalveVio.Building;

internal static class Settings
{
    internal const float HoldSeconds = 0.5f;

    internal static KeyCode Key = KeyCode.Y;
    internal static string GamepadButton = "JoyRStick";
    internal static float Range = 30f;
    internal static float Speed = 8f;
}
