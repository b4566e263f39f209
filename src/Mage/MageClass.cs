/*
 * Marks a player as a Mage with a string flag in m_customData and derives their mana bonus from
 * how many boss defeat keys are set. FindBosses fills the key list from a ZNetScene, and until it
 * runs no bosses are counted. The Refuse methods return true when an action is refused, after
 * showing a centred message. OnConsumed sets the flag when a non-Mage consumes a Tome, then calls
 * the game's food update through reflection and adds eitr.
 */
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Mage
{
    /// <summary>Mages are a per-character choice presented as an upgrade: reading a Tome awakens one forever
    /// (the mark is in the player's custom data, saved with the character), and the awakening grants the
    /// Mage's mana pool. Optionally, staffs can only be used by Mages.</summary>
    internal static class MageClass
    {
        private const string ClassKey = "FrostMage.Class";
        private const string ClassValue = "Mage";
        /// <summary>
        /// Time.time before which RefuseStaff stays silent, so repeated refusals show the message
        /// at most once every 2 seconds.
        /// </summary>
        private static float s_nextRefusal;

        /// <summary>
        /// A null player or missing custom data counts as not a Mage.
        /// </summary>
        internal static bool IsMage(Player player)
            => player != null && player.m_customData != null
            && player.m_customData.TryGetValue(ClassKey, out string value) && value == ClassValue;

        internal static bool StaffsLocked(Player player)
            => Settings.StaffsRequireMage && player != null && !IsMage(player);

        internal static bool RefuseStaff(Player player)
        {
            // Only the local player is checked; other players and non-staff weapons are never
            // refused.
            if (player != Player.m_localPlayer || !StaffsLocked(player) || !MageItems.IsStaff(player.GetCurrentWeapon()))
                return false;
            if (Time.time >= s_nextRefusal)
            {
                s_nextRefusal = Time.time + 2f;
                player.Message(MessageHud.MessageType.Center, "Only a Mage can use this staff. Read a Mage Tome first.");
            }
            return true;
        }

        /// <summary>Mana bonus a Mage gains: a base amount plus a share for each defeated boss.</summary>
        internal static float BonusMana(Player player)
            => IsMage(player) ? Settings.BaseMana + Settings.ManaPerBoss * BossesDefeated(player) : 0f;

        /// <summary>Collects the defeat keys of every boss among the scene's prefabs.</summary>
        internal static void FindBosses(ZNetScene scene)
        {
            // Cleared first so a call for a new scene keeps no stale keys; the Contains check
            // below makes a key shared by two prefabs count once.
            s_bossKeys.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null && character.m_boss && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey)
                    && !s_bossKeys.Contains(character.m_defeatSetGlobalKey))
                    s_bossKeys.Add(character.m_defeatSetGlobalKey);
            }
            MageModule.Log.LogInfo($"Mage mana grows with {s_bossKeys.Count} bosses: {string.Join(", ", s_bossKeys)}.");
        }

        private static int BossesDefeated(Player player)
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            int defeated = 0;
            // A boss counts if its key is set world-wide or as a unique key on the player, and
            // without a ZoneSystem only the player's keys count. With BaseMana 50, ManaPerBoss 25
            // and three bosses, BonusMana is 125.
            foreach (string key in s_bossKeys)
                if ((zoneSystem != null && zoneSystem.GetGlobalKey(key)) || player.HaveUniqueKey(key))
                    defeated++;
            return defeated;
        }

        internal static bool RefuseTome(Player player, ItemDrop.ItemData item)
        {
            if (!MageItems.IsTome(item) || !IsMage(player))
                return false;
            player.Message(MessageHud.MessageType.Center, "You are already a Mage.");
            return true;
        }

        internal static bool RefuseCocktail(Player player, ItemDrop.ItemData item)
        {
            // A cocktail is refused only while the player has no eitr capacity at all.
            if (!MageItems.IsCocktail(item) || player.GetMaxEitr() > 0f)
                return false;
            player.Message(MessageHud.MessageType.Center, "You have no mana to restore. Read a Mage Tome first.");
            return true;
        }

        internal static void OnConsumed(Player player, ItemDrop.ItemData item)
        {
            if (!MageItems.IsTome(item) || IsMage(player))
                return;
            // The flag is set before BonusMana because BonusMana returns 0 for non-Mages.
            player.m_customData[ClassKey] = ClassValue;
            float bonus = BonusMana(player);
            try
            {
                // If the method lookup failed, ?. skips the call. Any exception here is only
                // logged, and the Mage flag stays set.
                s_updateFood?.Invoke(player, new object[] { 0f, true });
                player.AddEitr(bonus);
            }
            catch (System.Exception e)
            {
                MageModule.Log.LogWarning($"Mana pool will appear within a second ({e.Message}).");
            }
            player.Message(MessageHud.MessageType.Center, $"You have awakened as a Mage! ({bonus:0} mana)");
            MageModule.Log.LogInfo($"{player.GetPlayerName()} became a Mage.");
        }

        /// <summary>
        /// Looked up once by name and parameter types; null if Player has no such method.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_updateFood = AccessTools.Method(
            typeof(Player), "UpdateFood", new System.Type[] { typeof(float), typeof(bool) });

        /// <summary>
        /// Defeat keys filled by FindBosses; while empty, BonusMana is just the base amount.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> s_bossKeys = new System.Collections.Generic.List<string>();
    }
}
