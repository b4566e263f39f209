/*
 * Runs a free-flying camera from shared static state. Enter copies the current camera pose and the
 * player's placement reach, then widens that reach. While Active, the Harmony patches feed
 * movement input through CaptureMove and mouse input through Look, and they route GameCamera's
 * update to UpdateCamera. UpdateCamera moves the camera, keeps it within Range of the player's eye
 * and above the ground, and writes the result to the camera transform. Exit restores the stored
 * reach.
 */
using UnityEngine;

namespace JalveVio.Building;

internal static class BuildCamera
{
    private const float FastMultiplier = 3f;
    /// <summary>
    /// Extra placement reach beyond the flying range: with the default Range of 30, the player's
    /// m_maxPlaceDistance becomes at least 50.
    /// </summary>
    private const float PlaceReachBeyondRange = 20f;
    private const float GroundClearance = 0.5f;

    private static Vector3 s_position;
    private static float s_yaw;
    private static float s_pitch;
    private static Vector3 s_move;
    /// <summary>
    /// Written only in Enter, which returns early while Active, so a second Enter cannot overwrite
    /// the stored value with the already widened one.
    /// </summary>
    private static float s_vanillaPlaceDistance;

    internal static bool Active { get; private set; }

    internal static bool CanStay(Player player)
    {
        return player != null && player == Player.m_localPlayer && !player.IsDead() && player.InPlaceMode()
            && !player.IsAttached() && !player.IsTeleporting() && !player.InCutscene();
    }

    internal static void Enter(Player player)
    {
        if (Active || GameCamera.instance == null || !CanStay(player))
        {
            return;
        }

        Transform cameraTransform = GameCamera.instance.transform;
        s_position = cameraTransform.position;
        Vector3 angles = cameraTransform.rotation.eulerAngles;
        s_yaw = angles.y;
        // Euler angles come back in 0..360. A view tilted 10° upward reads as 350 and becomes -10,
        // so Look's ±89 clamp works on a signed pitch.
        s_pitch = angles.x > 180f ? angles.x - 360f : angles.x;
        s_move = Vector3.zero;
        s_vanillaPlaceDistance = player.m_maxPlaceDistance;
        // Max keeps a vanilla reach that is already larger than Range plus 20.
        player.m_maxPlaceDistance = Mathf.Max(s_vanillaPlaceDistance, Settings.Range + PlaceReachBeyondRange);
        Active = true;
        player.Message(MessageHud.MessageType.TopLeft,
            "Build camera on: fly with the move keys or left stick, Jump and Crouch go up and down. " + ReturnHint());
    }

    internal static void Exit(Player player)
    {
        if (!Active)
        {
            return;
        }

        Active = false;
        s_move = Vector3.zero;
        if (player != null)
        {
            player.m_maxPlaceDistance = s_vanillaPlaceDistance;
            player.Message(MessageHud.MessageType.TopLeft, "Build camera off");
        }
    }

    private static string ReturnHint()
    {
        bool hasKey = Settings.Key != KeyCode.None;
        bool hasButton = !string.IsNullOrEmpty(Settings.GamepadButton) && Settings.GamepadButton != "None";
        // The right stick gets a readable name; any other button name is shown as its raw input
        // name.
        string button = Settings.GamepadButton == "JoyRStick" ? "the right stick" : Settings.GamepadButton;
        if (hasKey && hasButton)
        {
            return string.Format("Press {0} or hold {1} to return.", Settings.Key, button);
        }
        if (hasKey)
        {
            return string.Format("Press {0} to return.", Settings.Key);
        }
        return hasButton ? "Hold " + button + " to return." : "";
    }

    internal static void CaptureMove(Vector3 move)
    {
        s_move = move;
    }

    internal static void Look(Vector2 mouseLook)
    {
        s_yaw += mouseLook.x;
        // Clamping to ±89 keeps the view from reaching straight up or down.
        s_pitch = Mathf.Clamp(s_pitch - mouseLook.y, -89f, 89f);
    }

    internal static void UpdateCamera(Transform camera, float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        Quaternion rotation = Quaternion.Euler(s_pitch, s_yaw, 0f);
        // While a text field or a menu is open, movement input is ignored, but the range clamp,
        // the ground clamp and the transform write below still run.
        if (!BuildCameraModule.IsTyping() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible())
        {
            float vertical = 0f;
            if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))
            {
                vertical += 1f;
            }
            if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"))
            {
                vertical -= 1f;
            }
            bool fast = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            float speed = Settings.Speed * (fast ? FastMultiplier : 1f);
            // Only the horizontal input is turned by the full pitch and yaw rotation, so pressing
            // forward while looking down flies downward. Jump and Crouch add world-up motion.
            // Forward plus up has a length of about 1.41, which stays under the 1.5 cap. At the
            // default speed of 8 with Run held, the camera moves at 24 m/s.
            Vector3 direction = rotation * new Vector3(s_move.x, 0f, s_move.z) + Vector3.up * vertical;
            s_position += Vector3.ClampMagnitude(direction, 1.5f) * speed * dt;
        }

        Vector3 eye = player.m_eye.position;
        // Pulls the camera back onto a sphere around the eye. With Range 30, a point 40 m away is
        // moved to 30 m along the same direction.
        s_position = eye + Vector3.ClampMagnitude(s_position - eye, Settings.Range);
        if (ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(s_position);
            // Keeps the camera at least 0.5 m above the terrain height at its current spot.
            s_position.y = Mathf.Max(s_position.y, ground + GroundClearance);
        }

        camera.position = s_position;
        camera.rotation = rotation;
    }
}
