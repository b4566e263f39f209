using System.Collections.Generic;
using System.Linq;

namespace JalveVio.Creatures
{
    /// <summary>
    /// This is one roster entry. The same shape also stores the active companion.
    /// </summary>
    internal sealed class FallenCompanion
    {
        public string Id;
        public int Level = 1;
        public string Name = "";
        public int Bond;
        /// <summary>
        /// A nonzero Token marks the active companion. Roster entries always carry 0.
        /// </summary>
        public long Token;
        public bool Resting;

        public string Label
        {
            get
            {
                CreatureDef def;
                string species = CreatureContent.ById.TryGetValue(Id, out def) ? def.Name : Id;
                string label = string.IsNullOrEmpty(Name) ? species : Name + " the " + species;
                var notes = new List<string>();
                // Level 1 shows no stars. Level 3 shows "2 stars".
                if (Level > 1) notes.Add(string.Format("{0} star{1}", Level - 1, Level > 2 ? "s" : ""));
                int rank = BondRanks.RankOf(Bond);
                if (rank > 0) notes.Add(BondRanks.Names[rank]);
                if (Resting) notes.Add("resting");
                return notes.Count > 0 ? label + " (" + string.Join(", ", notes) + ")" : label;
            }
        }

        public string Serialize()
        {
            // The fields are tab-separated and records are joined by newlines. Clean keeps a name
            // from breaking either.
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", Id, Level, Clean(Name), Bond, Token, Resting ? 1 : 0);
        }

        public static FallenCompanion Parse(string line)
        {
            string[] parts = (line ?? "").Split('\t');
            int level;
            // Only Id and Level are required. Missing fields take their defaults, and an
            // unparsable bond or token becomes 0.
            if (parts.Length < 2 || parts[0].Length == 0 || !int.TryParse(parts[1], out level))
                return null;
            int bond = 0;
            if (parts.Length > 3) int.TryParse(parts[3], out bond);
            long token = 0;
            if (parts.Length > 4) long.TryParse(parts[4], out token);
            return new FallenCompanion
            {
                Id = parts[0],
                Level = level,
                Name = parts.Length > 2 ? parts[2] : "",
                Bond = bond,
                Token = token,
                Resting = parts.Length > 5 && parts[5] == "1"
            };
        }

        private static string Clean(string text)
        {
            return (text ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }

    /// <summary>
    /// A character's roster holds companions that fell in combat or were sent to
    /// rest and wait at a cairn to be raised. Each keeps its stars and name. The
    /// roster is stored in the owner's save (PlayerData.m_customData).
    /// </summary>
    internal static class CompanionRecords
    {
        private const string Key = "ValneToCompanions_Fallen";
        private const string ActiveKey = "ValneToCompanions_Active";

        internal static List<FallenCompanion> Load(Player player)
        {
            string data;
            if (player == null || !player.m_customData.TryGetValue(Key, out data) || string.IsNullOrEmpty(data))
                return new List<FallenCompanion>();
            // Lines that fail to parse are dropped. The next Save writes the roster without them.
            return data.Split('\n').Select(FallenCompanion.Parse).Where(f => f != null).ToList();
        }

        internal static void Save(Player player, List<FallenCompanion> fallen)
        {
            if (player == null) return;
            // An empty roster removes the key instead of storing an empty string.
            if (fallen.Count == 0) player.m_customData.Remove(Key);
            else player.m_customData[Key] = string.Join("\n", fallen.Select(f => f.Serialize()).ToArray());
        }

        private const string FallenRpc = "ValneToCompanions_Fallen";

        /// <summary>
        /// The routed RPC instance the handler was registered on, so each
        /// instance gets it only once.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;

        internal static void RegisterRpc(ZRoutedRpc rpc)
        {
            // A new ZRoutedRpc instance gets the handler again. The same instance is skipped.
            if (rpc == null || rpc == s_registeredOn) return;
            s_registeredOn = rpc;
            rpc.Register<long, string>(FallenRpc, OnFallenMessage);
        }

        /// <summary>
        /// Records the fallen companion directly when the owner is the local
        /// player. Otherwise it is broadcast by RPC, so the owner's own game adds
        /// it to their save.
        /// </summary>
        internal static void Remember(long friendId, FallenCompanion fallen)
        {
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == friendId)
            {
                Add(local, fallen);
            }
            else
            {
                // Sent to everyone (0L). Each receiver keeps it only if it is the owner.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, FallenRpc, friendId, fallen.Serialize());
            }
        }

        private static void OnFallenMessage(long sender, long friendId, string data)
        {
            Player local = Player.m_localPlayer;
            FallenCompanion fallen = FallenCompanion.Parse(data);
            // Games whose local player isn't the owner ignore the message.
            if (local != null && fallen != null && local.GetPlayerID() == friendId) Add(local, fallen);
        }

        private static void Add(Player player, FallenCompanion fallen)
        {
            // A companion with a token falls only while it is still the active
            // one; one already sent to rest must not come back as fallen.
            if (fallen.Token != 0L)
            {
                var active = GetActive(player);
                // A fall reported for a companion that is no longer active, such as one already
                // sent to rest, is dropped.
                if (active == null || active.Token != fallen.Token) return;
                ClearActive(player);
            }
            // The token is cleared so the roster entry is never taken for the active one.
            fallen.Token = 0L;
            List<FallenCompanion> fallenList = Load(player);
            fallenList.Add(fallen);
            Save(player, fallenList);
            player.Message(MessageHud.MessageType.Center,
                fallen.Label + " has fallen. Raise them again at a Companion Cairn.");
        }

        internal static FallenCompanion GetActive(Player player)
        {
            string data;
            if (player == null || !player.m_customData.TryGetValue(ActiveKey, out data)) return null;
            var active = FallenCompanion.Parse(data);
            return active != null && active.Token != 0L ? active : null;
        }

        internal static void SetActive(Player player, FallenCompanion active)
        {
            // A record with token 0 is ignored, because GetActive would not return it anyway.
            if (player != null && active != null && active.Token != 0L)
                player.m_customData[ActiveKey] = active.Serialize();
        }

        private static void ClearActive(Player player)
        {
            if (player != null) player.m_customData.Remove(ActiveKey);
        }

        /// <summary>
        /// Puts the active companion aside. Its name, stars and bond stay in the
        /// roster as a resting companion. Returns it, or null if there isn't one.
        /// </summary>
        internal static FallenCompanion SendActiveToRest(Player player)
        {
            FallenCompanion active = GetActive(player);
            if (active == null) return null;
            // The active record is cleared before the rest entry is added, so the companion never
            // counts as both.
            ClearActive(player);
            AddResting(player, active);
            return active;
        }

        internal static void AddResting(Player player, FallenCompanion companion)
        {
            // A copy made without Token, so the resting entry carries 0.
            var resting = new FallenCompanion
            {
                Id = companion.Id,
                Level = companion.Level,
                Name = companion.Name,
                Bond = companion.Bond,
                Resting = true
            };
            List<FallenCompanion> fallen = Load(player);
            fallen.Add(resting);
            Save(player, fallen);
        }
    }
}
