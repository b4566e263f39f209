/*
 * Adds the build camera as a module. It binds four config entries and copies them into the static
 * Settings, both at bind time and whenever a setting changes. Each frame, Update first switches
 * the camera off when the player no longer qualifies. It then toggles the camera on a key press or
 * on a half-second gamepad hold, but only in place mode when no text input has focus. IsTyping is
 * shared with BuildCamera.UpdateCamera.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using JalveVio.Building.Patches;
using UnityEngine;

namespace JalveVio.Building;

internal sealed class BuildCameraModule : IModule
{
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("JalveVio.Building");

    private static readonly string[] GamepadButtons =
    {
        "None", "JoyRStick", "JoyLStick", "JoyBack", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight"
    };

    private ConfigEntry<KeyCode> _key;
    private ConfigEntry<string> _gamepadButton;
    private ConfigEntry<float> _range;
    private ConfigEntry<float> _speed;
    /// <summary>
    /// Latch that lets one long hold toggle only once. It is cleared when the button is released or
    /// the player leaves place mode.
    /// </summary>
    private bool _holdFired;

    public string Name => "BuildCamera";

    public string Description =>
        "Free build camera: fly the camera around your build and place pieces from any angle.";

    /// <summary>
    /// The three Harmony patch classes that take over the camera, mouse look and movement controls.
    /// </summary>
    public System.Type[] PatchClasses { get; } =
    {
        typeof(GameCameraUpdateCamera), typeof(PlayerSetMouseLook), typeof(PlayerSetControls)
    };

    public void Initialize()
    {
    }

    public void Bind(ConfigFile config)
    {
        _key = config.Bind("Build camera", "Key", KeyCode.Y,
            "While building (hammer, hoe or cultivator out), press to switch the free build camera on or off. Set to None to turn the keyboard shortcut off.");
        _gamepadButton = config.Bind("Build camera", "GamepadHoldButton", "JoyRStick",
            new ConfigDescription("While building, hold this controller button for half a second to switch the build camera on or off. Default: hold the right stick in (a short click still changes the snap point as usual).",
                new AcceptableValueList<string>(GamepadButtons)));
        _range = config.Bind("Build camera", "Range", 30f,
            new ConfigDescription("How far (in metres) the camera can fly from your character. Pieces can be placed up to 20 m beyond that.",
                new AcceptableValueRange<float>(5f, 60f)));
        _speed = config.Bind("Build camera", "Speed", 8f,
            new ConfigDescription("Camera flying speed in metres per second. Hold Run to fly three times faster.",
                new AcceptableValueRange<float>(1f, 40f)));
        PullSettings();
    }

    public void OnSettingChanged()
    {
        PullSettings();
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        // Runs before the early return below, so the camera still switches off when the player
        // dies or puts the tool away.
        if (BuildCamera.Active && !BuildCamera.CanStay(player))
        {
            BuildCamera.Exit(player);
        }

        if (player == null || player.IsDead() || !player.InPlaceMode() || IsTyping())
        {
            _holdFired = false;
            return;
        }

        if (KeyPressed(Settings.Key) || GamepadHeld(Settings.GamepadButton))
        {
            if (BuildCamera.Active)
            {
                BuildCamera.Exit(player);
            }
            else
            {
                BuildCamera.Enter(player);
            }
        }
    }

    private bool GamepadHeld(string button)
    {
        if (string.IsNullOrEmpty(button) || button == "None" || !ZInput.GetButton(button))
        {
            _holdFired = false;
            return false;
        }
        // A short right-stick click stays under HoldSeconds and does not toggle. A hold of 0.6 s
        // toggles once, then returns false until the button is released.
        if (_holdFired || ZInput.GetButtonPressedTimer(button) < Settings.HoldSeconds)
        {
            return false;
        }
        _holdFired = true;
        return true;
    }

    private static bool KeyPressed(KeyCode key)
    {
        return key != KeyCode.None && ZInput.GetKeyDown(key, false);
    }

    /// <summary>
    /// True when the chat has focus, the console, a text input or the menu is visible, the minimap
    /// is taking text, or the build search field is focused.
    /// </summary>
    internal static bool IsTyping()
    {
        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return true;
        }
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput())
        {
            return true;
        }
        return Hud.instance != null && Hud.instance.m_buildUi.SearchFieldFocused;
    }

    /// <summary>
    /// BuildCamera reads only the static Settings, so a config change takes effect only after this
    /// copy.
    /// </summary>
    private void PullSettings()
    {
        Settings.Key = _key.Value;
        Settings.GamepadButton = _gamepadButton.Value;
        Settings.Range = _range.Value;
        Settings.Speed = _speed.Value;
    }
}
