// Stand-in for Valheim's helpers (ZInput, Localization, Utils, StringExtensionMethods): input
// that the host and the tests press for the next frame, text shown as it is given, prefab names,
// and the stable string hash the game keys its objects by.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keys and buttons are pressed for the next frame (PressKey, HoldButton); a button held on
/// consecutive frames counts its pressed time from the first of them. The gamepad is active while
/// it was the last thing used.
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_keyFrames = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<string, int> s_buttonFrames = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_buttonDownFrames = new Dictionary<string, int>();
    private static readonly Dictionary<string, float> s_buttonSince = new Dictionary<string, float>();
    private static bool s_gamepad;

    public static void PressKey(KeyCode key)
    {
        s_keyFrames[key] = Time.frameCount + 1;
        s_gamepad = false;
    }

    public static void HoldButton(string name)
    {
        int frame = Time.frameCount + 1;
        bool continued = s_buttonFrames.TryGetValue(name, out int last) && last == Time.frameCount;
        if (!continued)
        {
            s_buttonDownFrames[name] = frame;
            s_buttonSince[name] = Time.time;
        }
        s_buttonFrames[name] = frame;
        s_gamepad = name.StartsWith("Joy");
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keyFrames.TryGetValue(key, out int frame) && frame == Time.frameCount;

    public static bool GetButton(string name) => s_buttonFrames.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static bool GetButtonDown(string name) => s_buttonDownFrames.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static float GetButtonPressedTimer(string name) => GetButton(name) ? Time.time - s_buttonSince[name] : 0f;

    public static bool IsGamepadActive() => s_gamepad;

    public static bool IsNonClassicFunctionality() => true;
}

/// <summary>Shows every text as it is given: there are no translation files.</summary>
public class Localization
{
    public static Localization instance = new Localization();

    public string Localize(string text) => text;
}

public static class Utils
{
    /// <summary>The name up to the first '(' or space, so clones keep their prefab's name.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
}

public static class StringExtensionMethods
{
    /// <summary>A 32-bit FNV-1a hash of the characters: the same for the same text on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
