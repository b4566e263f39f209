using UnityEngine;

namespace JalveVio.InventoryQoL
{
    // A shortcut on the pad needs two things at once: the modifier held and the button pressed,
    // and a flag so it fires on the press rather than every frame it is held.
    internal sealed class GamepadCombo
    {
        private bool _wasHeld;

        internal bool Pressed(string modifier, string button)
        {
            // A modifier of None, or one equal to the button, makes the button work on its own.
            bool held = IsSet(button) && ZInput.GetButton(button)
                && (!IsSet(modifier) || modifier == button || ZInput.GetButton(modifier));
            bool pressed = held && !_wasHeld;
            // Edge state is per instance, so each shortcut needs its own GamepadCombo.
            _wasHeld = held;
            return pressed;
        }

        private static bool IsSet(string button)
        {
            return !string.IsNullOrEmpty(button) && button != "None";
        }
    }
}
