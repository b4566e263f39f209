using UnityEngine;

namespace JalveVio.Creatures
{
    /// <summary>
    /// A hero keeps one companion at a time. Raising a new one while another
    /// stands sends the old one to rest. The player confirms this by pressing
    /// again, so one accidental press can't send a companion away.
    /// </summary>
    internal static class CompanionLimit
    {
        /// <summary>
        /// One pending key is shared by all raises. A press with another key starts a new
        /// five-second window.
        /// </summary>
        private static int s_pendingKey;
        private static float s_pendingUntil;
        private const float ConfirmWindow = 5f;

        internal static bool Confirm(Player player, int key, string newcomer)
        {
            FallenCompanion active = CompanionRecords.GetActive(player);
            if (active == null) return true;

            // A second press of the same key within five seconds confirms. Resetting to 0 makes a
            // later raise ask again.
            if (s_pendingKey == key && Time.time <= s_pendingUntil)
            {
                s_pendingKey = 0;
                return true;
            }

            s_pendingKey = key;
            s_pendingUntil = Time.time + ConfirmWindow;
            player.Message(MessageHud.MessageType.Center,
                "You can only have one companion. Press again to take " + newcomer
                + ";\n" + active.Label + " will rest at a Companion Cairn.");
            return false;
        }

        /// <summary>
        /// Sends the active companion to rest. The caller adds the returned note
        /// to the raising message. Empty when there is nothing active.
        /// </summary>
        internal static string MakeRoom(Player player)
        {
            // This does not confirm anything. Confirm is expected to have been passed first.
            FallenCompanion sent = CompanionRecords.SendActiveToRest(player);
            return sent == null ? "" : "\n" + sent.Label + " goes to rest at the Companion Cairn.";
        }

        /// <summary>Added to the prompt: who would be sent away, when there is an active companion.</summary>
        internal static string Note(Player player)
        {
            FallenCompanion active = CompanionRecords.GetActive(player);
            return active == null ? "" : "\n(Your companion " + active.Label + " would go to rest at a Companion Cairn.)";
        }
    }
}
