/*
 * Adds a console command that photographs the local player's equipped twinblades drawn and then
 * sheathed, and writes a text report of where the swords sit. Run checks that a world is loaded,
 * that no capture is running and that twinblades are in the right hand or hidden right hand, then
 * starts the Capture coroutine on that player. Capture draws the swords if needed and waits. It
 * then describes and photographs them, hides them to the back, waits and repeats. Finally it
 * restores the starting drawn or sheathed state and writes report.txt and the log. The static flag
 * and player fields keep captures from overlapping, and the reflection handles at the end reach
 * private Humanoid and VisEquipment members.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveVio.Blades
{
    /// <summary>
    ///     Setup aid for whoever builds the equipped meshes: photographs the equipped
    ///     twinblades drawn and sheathed from a few angles about 1.7 m away (written as PNG
    ///     in BepInEx/ValneToDebug), and logs where the two swords ended up,
    ///     in metres relative to the player (x = right, y = up, z = forward).
    ///     Type "valneto_blades" in the console with a pair equipped.
    /// </summary>
    internal static class BladeDebug
    {
        internal const string Command = "valneto_blades";

        /// <summary>
        /// Width and height in pixels of each square PNG.
        /// </summary>
        private const int ImageSize = 768;
        /// <summary>
        /// Camera distance in metres from the aim point at chest height.
        /// </summary>
        private const float Distance = 1.7f;
        /// <summary>
        /// Height in metres above the player's origin that every shot aims at, before any lookDown
        /// offset.
        /// </summary>
        private const float ChestHeight = 1.3f;
        /// <summary>
        /// Pause after each draw or sheathe so the equipment visuals have changed before they are
        /// measured or photographed.
        /// </summary>
        private const float SettleSeconds = 1.6f;

        /// <summary>
        /// Set inside Capture, not Run, but StartCoroutine runs the coroutine up to its first yield
        /// at once, so the flag is already set when Run returns.
        /// </summary>
        private static bool s_running;

        // The capture runs on this player and stops with it (death, logout, a world change),
        // leaving s_running set.
        private static Player s_capturer;

        internal static void Register()
        {
            new Terminal.ConsoleCommand(Command,
                "Photographs your equipped twinblades drawn and sheathed, and logs where the swords sit (JalveVio debug).",
                args => Run(args.Context));
        }

        private static void Run(Terminal terminal)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                terminal?.AddString("Load into a world first.");
                return;
            }
            // Only one capture may run at a time. Every exit path of Capture clears this flag, and
            // a capture whose player is gone runs no more.
            if (s_running && s_capturer != null)
            {
                terminal?.AddString("Already capturing, please wait.");
                return;
            }
            // If a reflection lookup failed, the handle is null and the item reads as null, so the
            // user sees the equip message instead of an exception.
            var rightItem = s_rightItem?.GetValue(player) as ItemDrop.ItemData;
            var hiddenRightItem = s_hiddenRightItem?.GetValue(player) as ItemDrop.ItemData;
            // The right item is preferred. Which slot matched decides startedDrawn below, so the
            // capture can return the swords to the state it found them in.
            ItemDrop.ItemData twin = IsTwinblades(rightItem) ? rightItem : IsTwinblades(hiddenRightItem) ? hiddenRightItem : null;
            if (twin == null)
            {
                terminal?.AddString("Equip a pair of twinblades first (for example: spawn ValneToBlades_IronTwinblades 1 4 e).");
                return;
            }
            string folder = Path.Combine(Paths.BepInExRootPath, "ValneToDebug");
            terminal?.AddString("Capturing twinblades. Stand still for about 5 seconds. Output: " + folder);
            s_capturer = player;
            // The coroutine runs on the player's component, so it ends if that player object is
            // destroyed.
            player.StartCoroutine(Capture(player, twin == rightItem, folder, terminal));
        }

        private static System.Collections.IEnumerator Capture(Player player, bool startedDrawn, string folder, Terminal terminal)
        {
            s_running = true;
            var report = new StringBuilder();
            report.AppendLine($"JalveVio twinblades debug, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine("Positions are in metres relative to the player: x = right, y = up, z = forward.");
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                terminal?.AddString("Could not create the output folder: " + ex.Message);
                s_running = false;
                yield break;
            }
            // Sheathed swords are drawn first so the first set of shots shows them in the hands.
            // If the ShowHandItems lookup failed, nothing is drawn.
            if (!startedDrawn)
            {
                s_showHandItems?.Invoke(player, new object[] { false, true });
            }
            yield return new WaitForSeconds(SettleSeconds);

            // C# does not allow a yield inside a try block that has a catch, so each capture step
            // is wrapped in Step instead. An exception is written into the report, and the
            // coroutine still goes on to restore the swords and write the file.
            Step(report, () =>
            {
                Describe(player, s_rightInstance, "Drawn (in hands)", report);
                Shoot(player, folder, "drawn_front", Vector3.forward, 0f);
                Shoot(player, folder, "drawn_right", Vector3.right, 0f);
                Shoot(player, folder, "drawn_left", Vector3.left, 0f);
            });

            // Sheathes the swords for the second set of shots. This method is public, so no
            // reflection is needed.
            player.HideHandItems(false, true);
            yield return new WaitForSeconds(SettleSeconds);

            Step(report, () =>
            {
                Describe(player, s_backInstance, "Sheathed (on the back)", report);
                Shoot(player, folder, "sheathed_back", Vector3.back, 0f);
                Shoot(player, folder, "sheathed_back_left", new Vector3(-1f, 0f, -1f), 0f);
                Shoot(player, folder, "sheathed_back_right", new Vector3(1f, 0f, -1f), 0f);
                Shoot(player, folder, "sheathed_right", Vector3.right, 0f);
                Shoot(player, folder, "sheathed_left", Vector3.left, 0f);
                // The direction normalises to a y of about 0.94, above the 0.9 cutoff in Shoot, so
                // the camera uses the player's forward as its up hint. lookDown 0.25 lowers the
                // aim point to 1.05 m.
                Shoot(player, folder, "sheathed_top", new Vector3(0f, 1f, -0.35f), 0.25f);
            });

            // Draws the swords again only if they were drawn when the command ran, undoing the
            // sheathe above.
            if (startedDrawn)
            {
                s_showHandItems?.Invoke(player, new object[] { false, true });
            }
            string reportPath = Path.Combine(folder, "report.txt");
            try
            {
                // A failed write is only logged as a warning, and the full report still goes to
                // the log below.
                File.WriteAllText(reportPath, report.ToString());
            }
            catch (Exception ex)
            {
                BladesModule.Log.LogWarning("Could not write the debug report: " + ex.Message);
            }
            BladesModule.Log.LogInfo(report.ToString());
            terminal?.AddString("Done. Pictures and report.txt are in " + folder);
            s_running = false;
        }

        private static void Step(StringBuilder report, Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                report.AppendLine("ERROR: " + ex);
            }
        }

        /// <summary>
        /// Reads the live model object from the VisEquipment field passed in. Its parent is the
        /// bone it hangs from, and each child is expected to hold one sword.
        /// </summary>
        private static void Describe(Player player, FieldInfo instanceField, string title, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("== " + title);
            VisEquipment equipment = s_visEquipment?.GetValue(player) as VisEquipment;
            GameObject instance = equipment != null ? instanceField?.GetValue(equipment) as GameObject : null;
            if (instance == null)
            {
                report.AppendLine("No model attached.");
                return;
            }
            Transform body = player.transform;
            Transform joint = instance.transform.parent;
            report.AppendLine($"Attached to joint '{(joint != null ? joint.name : "none")}' at {Local(body, instance.transform.position)}");
            foreach (Transform child in instance.transform)
            {
                // SwordAxes supplies the blade direction, flat-side normal and length. The tip is
                // computed as grip plus direction times length.
                if (!BladeVisuals.SwordAxes(child, out Vector3 direction, out Vector3 flat, out float length))
                {
                    report.AppendLine($"  {child.name}: no sword mesh found");
                    continue;
                }
                Vector3 grip = child.position;
                report.AppendLine(
                    $"  {child.name}: grip {Local(body, grip)}, tip {Local(body, grip + direction * length)}, "
                    + $"blade direction {LocalDir(body, direction)}, flat side faces {LocalDir(body, flat)}, "
                    + $"grip-to-tip {length:0.00} m, angle from straight down {Vector3.Angle(direction, -body.up):0} deg");
            }
            // The back frame is reported only when the model has a parent bone and BackFrame
            // succeeds.
            if (joint != null && BladeVisuals.BackFrame(equipment, joint, out Vector3 backRight, out Vector3 backUp, out Vector3 backForward, out Vector3 backCross))
            {
                report.AppendLine($"  Back frame now: right {LocalDir(body, backRight)}, up {LocalDir(body, backUp)}, forward {LocalDir(body, backForward)}, cross point {Local(body, backCross)}");
            }
        }

        private static string Local(Transform body, Vector3 world)
        {
            // InverseTransformPoint also removes the player's scale. On an unscaled player, a
            // point 0.5 m right and 1 m up prints as (0.50, 1.00, 0.00).
            Vector3 p = body.InverseTransformPoint(world);
            return $"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})";
        }

        private static string LocalDir(Transform body, Vector3 world)
        {
            // Only rotation and scale are undone here, not position, and the result is normalised
            // so it reads as a unit direction.
            Vector3 d = body.InverseTransformDirection(world).normalized;
            return $"({d.x:0.00}, {d.y:0.00}, {d.z:0.00})";
        }

        private static void Shoot(Player player, string folder, string name, Vector3 localDirection, float lookDown)
        {
            Transform body = player.transform;
            Vector3 target = body.position + body.up * ChestHeight - body.up * lookDown;
            // The offset is normalised before scaling. For back-left (-1, 0, -1), the camera sits
            // about 1.2 m to the left of and 1.2 m behind the aim point.
            Vector3 position = target + body.TransformDirection(localDirection.normalized) * Distance;
            var go = new GameObject("ValneTo_DebugCamera");
            RenderTexture renderTexture = null;
            Texture2D image = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                Camera camera = go.AddComponent<Camera>();
                Camera source = global::Utils.GetMainCamera();
                if (source != null)
                {
                    camera.CopyFrom(source);
                }
                // A disabled camera does not draw each frame and renders only on the explicit
                // Render call below.
                camera.enabled = false;
                camera.fieldOfView = 45f;
                camera.nearClipPlane = 0.05f;
                camera.farClipPlane = 60f;
                go.transform.position = position;
                // When the view is nearly vertical, the player's up is almost parallel to the
                // view, so its forward is used as the up hint to keep the roll defined.
                go.transform.LookAt(target, Vector3.Dot(localDirection.normalized, Vector3.up) > 0.9f ? body.forward : body.up);
                // The point light travels with the camera so the model is lit from the viewing
                // side. It is switched off right after the render and destroyed with the camera
                // object.
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 6f;
                light.intensity = 1.6f;
                renderTexture = new RenderTexture(ImageSize, ImageSize, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = renderTexture;
                camera.Render();
                light.enabled = false;
                // ReadPixels copies from whichever RenderTexture is active, so the render target
                // is made active here. The finally block restores the previous one.
                RenderTexture.active = renderTexture;
                // RGB24 keeps no alpha channel, so the PNGs are opaque.
                image = new Texture2D(ImageSize, ImageSize, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0f, 0f, ImageSize, ImageSize), 0, 0);
                image.Apply();
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), image.EncodeToPNG());
                // The texture is detached here because renderTexture is released and destroyed in
                // finally.
                camera.targetTexture = null;
            }
            finally
            {
                RenderTexture.active = previous;
                // Destroy is deferred by Unity, so these objects disappear at the end of the
                // frame.
                UnityEngine.Object.Destroy(go);
                if (renderTexture != null)
                {
                    renderTexture.Release();
                    UnityEngine.Object.Destroy(renderTexture);
                }
                if (image != null)
                {
                    UnityEngine.Object.Destroy(image);
                }
            }
        }

        private static bool IsTwinblades(ItemDrop.ItemData item)
        {
            // Items are matched by the stable hash of their drop prefab's name. A null item or
            // missing prefab counts as not twinblades.
            return item?.m_dropPrefab != null && BladeItems.IsTwinblades(item.m_dropPrefab.name.GetStableHashCode());
        }

        /// <summary>
        /// These handles are resolved once when the class is first used. A member that cannot be
        /// found leaves its handle null, and each use goes through a null-conditional call.
        /// </summary>
        private static readonly FieldInfo s_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo s_hiddenRightItem = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly FieldInfo s_rightInstance = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo s_backInstance = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
        private static readonly MethodInfo s_showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        private static readonly FieldInfo s_visEquipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
    }
}
