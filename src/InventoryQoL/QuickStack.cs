// Inventory QoL - quick stack

using System.Collections.Generic;
using HarmonyLib;

namespace JalveVio.InventoryQoL
{
    /// <summary>
    /// Quick stack. Asks each nearby chest to StackAll, then reports running totals as replies
    /// arrive.
    /// </summary>
    internal static class QuickStack
    {
        private static readonly List<Container> s_found = new List<Container>();
        private static readonly HashSet<Inventory> s_pending = new HashSet<Inventory>();

        internal static void Run(Player player)
        {
            NearbyContainers.Find(player.transform.position, Settings.QuickStackRange, s_found);
            if (s_found.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No chests nearby to quick stack into");
                return;
            }

            s_pending.Clear();
            s_moved = 0;
            s_chests = 0;
            s_expires = UnityEngine.Time.time + ReplyTimeout;
            // Chests must be pending before StackAll is called, because the StackAll patch only
            // takes over pending chests.
            foreach (Container container in s_found) s_pending.Add(container.GetInventory());

            foreach (Container chest in s_found.ToArray()) chest.StackAll();
            s_found.Clear();
        }

        /// <summary>
        /// A chest stays pending for ReplyTimeout (5 s) after Run. Later replies get the game's own
        /// handling.
        /// </summary>
        internal static bool IsPending(Inventory chest) =>
            chest != null && UnityEngine.Time.time < s_expires && s_pending.Contains(chest);

        private const float ReplyTimeout = 5f;

        private static float s_expires;
        private static int s_moved;
        private static int s_chests;

        internal static void Granted(Inventory chest, int moved)
        {
            s_pending.Remove(chest);
            // A chest counts only if something actually moved into it.
            if (moved > 0) { s_moved += moved; s_chests++; }
            Report();
        }

        internal static void Refused(Inventory chest)
        {
            s_pending.Remove(chest);
            Report();
        }

        private static void Report()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Called for each reply. While anything has moved, each reply shows the running
            // totals. "None" shows only once every reply is in and nothing moved.
            if (s_moved > 0)
            {
                string place = s_chests == 1 ? "1 chest" : $"{s_chests} chests";
                player.Message(MessageHud.MessageType.Center, $"Quick stacked {s_moved} items into {place}");
            }
            else if (s_pending.Count == 0)
                player.Message(MessageHud.MessageType.Center, "$msg_stackall_none");
        }

        /// <summary>
        /// Moves carried items into the chest, skipping anything equipped and, if
        /// asked, the hotbar row. Returns the count actually moved.
        /// </summary>
        internal static int StackInto(Inventory chest, Inventory from, bool skipHotbar)
        {
            Player player = Player.m_localPlayer;
            int before = chest.CountItems(null, -1, true);

            // The collection mutates as items move, so work from a snapshot.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(from.GetAllItems());
            foreach (ItemDrop.ItemData item in items)
            {
                // Row 0 is the hotbar.
                if (skipHotbar && item.m_gridPos.y == 0) continue;

                // Name only, like the game's own StackAll: ContainsItem would
                // also demand it be the exact same item slot.
                if (!chest.ContainsItemByName(item.m_shared.m_name)) continue;
                if (player != null && player.IsItemEquiped(item)) continue;
                if (chest.AddItem(item)) from.RemoveItem(item);
            }

            // The count is of what the chest gained - one stack may land in
            // several slots, or merge into one already there.
            int moved = chest.CountItems(null, -1, true) - before;
            NearbyContainers.NotifyChanged(chest);
            NearbyContainers.NotifyChanged(from);
            // Counted once per chest, even when nothing moved.
            Game.instance?.IncrementPlayerStat(PlayerStatType.ItemsStacked);
            return moved;
        }
    }
}
