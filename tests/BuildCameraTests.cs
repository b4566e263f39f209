/*
 * Drives the running game through GameTest to check the build camera. Build starts a session with
 * the hammer in hand, and PressY and Hold feed key or button input one frame at a time. Move sets
 * the player controls that the camera flies with while it is on. AssertOn and AssertOff check two
 * effects of the toggle together: the player's maximum place distance (50 when on, 5 when off) and
 * the last HUD message. The tests cover toggling, input that must be ignored, flight and look,
 * range limits, failure recovery, and the events that switch the camera off.
 */
using System;
using JalveVio.Building;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class BuildCameraTests : GameTest
    {
        /// <summary>
        /// Compared word for word by AssertOn, so any change to the shown text fails every test
        /// that switches the camera on.
        /// </summary>
        private const string OnMessage = "Build camera on: fly with the move keys or left stick, Jump and Crouch go up and down. Press Y or hold the right stick to return.";

        /// <summary>
        /// Read on every use rather than stored, so it always follows the game camera of the
        /// current session.
        /// </summary>
        private Transform Camera => GameCamera.instance.transform;

        /// <summary>Starts the game with the hammer in hand, so the player is in place mode.</summary>
        private void Build()
        {
            // Start must run first so that Game.Type has a running session to type into.
            Start();
            Game.Type("spawn Hammer 1 1 e");
        }

        private void PressY()
        {
            ZInput.PressKey(KeyCode.Y);
            // One frame lets the game read the key before the caller asserts; without it the
            // toggle would not have happened yet.
            Frames(1);
        }

        private void Hold(string button, int frames)
        {
            // The button is held again on every frame, so two Hold calls in a row make one
            // continuous hold; a release needs an explicit Frames call between them.
            for (int i = 0; i < frames; i++)
            {
                ZInput.HoldButton(button);
                Frames(1);
            }
        }

        private void Move(Vector3 movedir, bool attack = false, bool jump = false, bool crouch = false, bool run = false)
        {
            // Run fills the last three control flags at once. The tests treat these controls as
            // lasting until the next Move call, and stop with Move(Vector3.zero).
            Player.SetControls(movedir, attack, false, false, false, false, false, jump, crouch, run, run, run);
        }

        private void AssertOn()
        {
            Assert.Equal(50f, Player.m_maxPlaceDistance);
            Assert.Equal(OnMessage, LastMessage);
        }

        private void AssertOff()
        {
            Assert.Equal(5f, Player.m_maxPlaceDistance);
            Assert.Equal("Build camera off", LastMessage);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Allows 0.01 units of error so that small differences in per-frame steps do not fail
            // an exact Vector3 comparison.
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, "expected " + expected + " but was " + actual);
        }

        [Fact]
        public void YTogglesTheCameraWhileBuilding()
        {
            Build();

            // Two presses in a row, one frame each: the first switches the camera on and the
            // second off, so Y is a toggle, not a hold.
            PressY();
            AssertOn();
            PressY();
            AssertOff();
        }

        [Fact]
        public void YDoesNothingWhileTypingOrOutsidePlaceMode()
        {
            Start();
            // Without the hammer the player is not in place mode, so the press must leave the
            // distance at 5.
            PressY();
            Assert.Equal(5f, Player.m_maxPlaceDistance);

            Game.Type("spawn Hammer 1 1 e");
            // Each pair opens one text field or menu and then closes it. Y pressed while any of
            // them is open must be ignored, and closing each one keeps the next case independent.
            var typing = new (Action, Action)[]
            {
                (() => Chat.instance.m_input.ActivateInputField(), () => Chat.instance.m_input.DeactivateInputField()),
                (() => global::Console.instance.m_chatWindow.gameObject.SetActive(true), () => global::Console.instance.m_chatWindow.gameObject.SetActive(false)),
                (() => TextInput.instance.RequestText("Sign", 50), () => TextInput.instance.Hide()),
                (() => Menu.instance.Show(), () => Menu.instance.Hide()),
                (() => Minimap.instance.m_nameInput.ActivateInputField(), () => Minimap.instance.m_nameInput.DeactivateInputField()),
                (() => Search().ActivateInputField(), () => Search().DeactivateInputField()),
            };
            foreach ((Action open, Action close) in typing)
            {
                open();
                PressY();
                Assert.Equal(5f, Player.m_maxPlaceDistance);
                close();
            }
            // With every field closed, the same press now switches the camera on, which shows that
            // only the open fields blocked the earlier presses.
            PressY();
            AssertOn();
        }

        /// <summary>
        /// Searches inactive children too, because the build HUD's input field may be hidden when
        /// the test looks it up.
        /// </summary>
        private static GUIFramework.GuiInputField Search() => Hud.instance.m_buildUi.GetComponentInChildren<GUIFramework.GuiInputField>(true);

        [Fact]
        public void HoldingTheRightStickTogglesOncePerHold()
        {
            Build();

            // A one-frame tap, a released frame, then a fresh three-frame hold must not toggle. So
            // a hold restarts its count after release, and three frames are too few.
            Hold("JoyRStick", 1);
            Frames(1);
            Hold("JoyRStick", 3);
            Assert.Equal(5f, Player.m_maxPlaceDistance);
            // Three more frames continue the same hold to six, which is enough to switch the
            // camera on.
            Hold("JoyRStick", 3);
            AssertOn();
            // Counting HUD messages shows that keeping the stick held for ten more frames does not
            // toggle again.
            int shown = MessageHud.instance.m_messages.Count;
            Hold("JoyRStick", 10);
            Assert.Equal(shown, MessageHud.instance.m_messages.Count);
            Frames(1);
            Hold("JoyRStick", 6);
            AssertOff();
        }

        [Fact]
        public void CameraFliesWithTheMoveInputAndTurnsWithTheMouse()
        {
            Build();
            Vector3 start = Camera.position;
            PressY();

            // Forward flight covers 8 units in one second, 0.8 units a frame. Five frames with Run
            // held add 12 more units (2.4 a frame), so Run triples the speed.
            Move(Vector3.forward);
            Seconds(1f);
            Near(start + new Vector3(0f, 0f, 8f), Camera.position);
            Hold("Run", 5);
            Near(start + new Vector3(0f, 0f, 20f), Camera.position);

            // A yaw of 90 turns the flight onto +x: five frames at 0.8 add 4 units of x. The check
            // on the player's rotation shows that mouse look turns only the camera.
            Player.SetMouseLook(new Vector2(90f, 0f));
            Frames(5);
            Near(start + new Vector3(4f, 0f, 20f), Camera.position);
            Assert.Equal(90f, Camera.rotation.eulerAngles.y, 1);
            Assert.Equal(Quaternion.identity, Player.transform.rotation);

            // Stops the horizontal move so that only Jump and Crouch change the position: five
            // Jump frames rise 4 units and two Crouch frames drop 1.6, leaving 2.4.
            Move(Vector3.zero);
            Hold("Jump", 5);
            Near(start + new Vector3(4f, 4f, 20f), Camera.position);
            Hold("Crouch", 2);
            Near(start + new Vector3(4f, 2.4f, 20f), Camera.position);
        }

        [Fact]
        public void CameraStaysWithinRangeAboveTheGroundAndPitchWithin89Degrees()
        {
            Build();
            PressY();
            Vector3 eye = Player.m_eye.position;

            Move(Vector3.forward);
            // Twenty running frames at 2.4 units would carry the camera 48 units, so the exact 30
            // shows it is held at 30 units from the player's eye.
            Hold("Run", 20);
            Assert.Equal(30f, Vector3.Distance(eye, Camera.position), 2);

            // The box sits at the origin and is 20 high, so its top is at y 10. Ten Crouch frames
            // would take the camera lower, and the expected 10.5 shows it stops half a unit above
            // the ground.
            var hill = new GameObject("Hill") { layer = LayerMask.NameToLayer("terrain") };
            hill.AddComponent<BoxCollider>().size = new Vector3(200f, 20f, 200f);
            Move(Vector3.zero);
            Hold("Crouch", 10);
            Assert.Equal(10.5f, Camera.position.y, 2);

            // A 500 degree pitch input is clamped: 271 in Unity's 0 to 360 Euler angles is -89
            // degrees.
            Player.SetMouseLook(new Vector2(0f, 500f));
            Frames(1);
            Assert.Equal(271f, Camera.rotation.eulerAngles.x, 1);
        }

        [Fact]
        public void CameraFailureSwitchesItOffAndTheGameCameraRuns()
        {
            Build();
            PressY();

            // Clearing the eye makes the next camera update fail. The test expects the failure to
            // be logged and the camera switched off, with the game camera carrying on.
            Player.m_eye = null;
            Frames(1);

            Assert.True(Logged("Build camera failed and was switched off"));
            AssertOff();
            Assert.False(BuildCamera.Active);
        }

        [Fact]
        public void CharacterStandsStillButStillAttacksWhileTheCameraIsOn()
        {
            Build();
            Vector3 start = Player.transform.position;
            Vector3 camera = Camera.position;
            PressY();

            // Every control at once: attack must still start a swing, but the body must neither
            // move nor crouch while the camera flies more than 7 units in the second.
            Move(Vector3.forward, attack: true, jump: true, crouch: true, run: true);
            Assert.True(Player.InAttack());
            Seconds(1f);

            Assert.Equal(start, Player.transform.position);
            Assert.False(Player.IsCrouching());
            Assert.True(Camera.position.z > camera.z + 7f);

            // After switching off, the same controls reach the character again, which walks
            // forward and crouches.
            PressY();
            Move(Vector3.forward, crouch: true);
            Seconds(1f);
            Assert.True(Player.transform.position.z > start.z);
            Assert.True(Player.IsCrouching());
        }

        [Fact]
        public void CameraSwitchesOffWhenThePlayerStopsBuildingSitsTeleportsOrDies()
        {
            Build();
            ItemDrop.ItemData hammer = Player.GetCurrentWeapon();
            PressY();

            // Each event below must switch the camera off on its own, so the camera is switched
            // back on before each one. AttachStop ends the sitting started by the chair so that Y
            // works again.
            Player.UnequipItem(hammer);
            Frames(1);
            AssertOff();

            Player.EquipItem(hammer);
            PressY();
            AssertOn();
            new GameObject("Chair").AddComponent<Chair>().Interact(Player, false, false);
            Frames(1);
            AssertOff();

            Player.AttachStop();
            PressY();
            AssertOn();
            Player.TeleportTo(new Vector3(10f, 0f, 10f), Quaternion.identity, true);
            Frames(1);
            AssertOff();

            // The wait lets the teleport finish before Y is pressed again.
            Seconds(2f);
            PressY();
            AssertOn();
            Player.Damage(new HitData { m_damage = { m_damage = 1000f } });
            // After death only BuildCamera.Active is checked, not the HUD message.
            Frames(2);
            Assert.False(BuildCamera.Active);
        }
    }
}
