/*
 * Tracks the Rogue class per player as a string entry in the player's m_customData, which IsRogue
 * reads and OnConsumed writes when a tome is used. Dagger refusals apply only to the local player
 * and only while Settings.DaggersRequireRogue is on. Refusal messages and status effect checks are
 * throttled by static timestamps, so these timers are shared by every player and every caller.
 * KeepEffect re-adds the Rogue status effect when it is missing, at most once a second unless
 * forced.
 */
using UnityEngine;

namespace JalveVio.Rogue
{
    internal static class RogueClass
    {
        private const string ClassKey = "ValneTo.Rogue";
        private const string ClassValue = "Rogue";

        /// <summary>
        /// Time.time values before which Refuse stays silent and KeepEffect skips its check.
        /// </summary>
        private static float s_nextRefusal;
        private static float s_nextEffectCheck;

        internal static bool IsRogue(Player player)
        {
            return player != null
                && player.m_customData != null
                && player.m_customData.TryGetValue(ClassKey, out string value)
                && value == ClassValue;
        }

        internal static bool DaggersLocked(Player player)
        {
            return Settings.DaggersRequireRogue && player != null && !IsRogue(player);
        }

        internal static bool RefuseDagger(Player player)
        {
            // Players other than the local one are never refused here, so the method returns false
            // for them.
            if (player != Player.m_localPlayer || !DaggersLocked(player) || !RogueItems.IsDagger(player.GetCurrentWeapon()))
            {
                return false;
            }
            Refuse(player, "Only a Rogue can fight with these. Use a Rogue's Shadowstone first.");
            return true;
        }

        internal static void Refuse(Player player, string message)
        {
            if (Time.time >= s_nextRefusal)
            {
                // The timestamp only moves when a message is shown, so calls within two seconds
                // return without a message.
                s_nextRefusal = Time.time + 2f;
                player.Message(MessageHud.MessageType.Center, message, 0, null, false);
            }
        }

        /// <summary>
        /// Returns true only for a tome used by a player who already is a Rogue, and unlike Refuse
        /// it shows its message every time.
        /// </summary>
        internal static bool RefuseTome(Player player, ItemDrop.ItemData item)
        {
            if (!RogueItems.IsTome(item) || !IsRogue(player))
            {
                return false;
            }
            player.Message(MessageHud.MessageType.Center, "You are already a Rogue.", 0, null, false);
            return true;
        }

        internal static void OnConsumed(Player player, ItemDrop.ItemData item)
        {
            if (!RogueItems.IsTome(item) || IsRogue(player))
            {
                return;
            }
            // After this write IsRogue reads the same key, so later checks for this player return
            // true.
            player.m_customData[ClassKey] = ClassValue;
            KeepEffect(player, true);
            player.Message(MessageHud.MessageType.Center, "You have become a Rogue!", 0, null, false);
            RogueModule.Log.LogInfo(player.GetPlayerName() + " became a Rogue.");
        }

        internal static void KeepEffect(Player player, bool force = false)
        {
            if (!force && Time.time < s_nextEffectCheck)
            {
                return;
            }
            // The window is used up before the null, dead and class checks, so even a skipped
            // check delays the next one by a second; force lets OnConsumed apply the effect at
            // once.
            s_nextEffectCheck = Time.time + 1f;

            SE_Stats effect = RogueItems.RogueEffect;
            if (player == null || effect == null || player.IsDead() || !IsRogue(player))
            {
                return;
            }

            SEMan statusEffects = player.GetSEMan();
            if (statusEffects != null && !statusEffects.HaveStatusEffect(effect.NameHash()))
            {
                statusEffects.AddStatusEffect(effect, false, 0, 0f, -1);
            }
        }
    }
}
