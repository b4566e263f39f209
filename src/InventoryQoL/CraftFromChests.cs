/*
 * Lets crafting and building count and spend items held in chests near the local player. Enter and
 * Exit bracket the scope in which this applies. Applies is true only inside that scope, only for
 * the local player's own inventory, and only while Remove is not running. CountInChests sums
 * matching items over usable chests with a per-frame cache, and Remove takes from the player first
 * and then chest by chest from the same container list. That list is refilled at most once a
 * second, and Invalidate forces both the list and the counts to be rebuilt.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.InventoryQoL
{
    // Crafting and building also draw from nearby chests.
    //
    // Counting and removal go through the same set of usable chests, with the player's
    // own inventory used first, so that what is counted is what gets removed.
    internal static class CraftFromChests
    {
        /// <summary>
        /// Reused list of nearby containers, refilled in place by NearbyContainers.Find.
        /// </summary>
        private static readonly List<Container> s_containers = new List<Container>();
        /// <summary>
        /// Chest counts keyed by name, quality and the world-level flag, valid only for the frame
        /// stored in s_countsFrame.
        /// </summary>
        private static readonly Dictionary<(string, int, bool), int> s_counts = new Dictionary<(string, int, bool), int>();
        /// <summary>
        /// Starts at -1 so the first CountInChests call always clears and claims the cache.
        /// </summary>
        private static int s_countsFrame = -1;
        private const float RefreshSeconds = 1f;
        private static float s_nextRefresh;
        /// <summary>
        /// Nesting count of Enter calls; each Enter needs its own Exit before the scope closes.
        /// </summary>
        private static int s_depth;
        /// <summary>
        /// Raised for the length of Remove, which makes Applies return false until Remove finishes.
        /// </summary>
        private static int s_suspended;

        internal static void Enter() { s_depth++; }

        /// <summary>
        /// Stops at zero, so an extra Exit cannot leave the count negative and swallow a later
        /// Enter.
        /// </summary>
        internal static void Exit() { if (s_depth > 0) { s_depth--; } }

        internal static void Invalidate()
        {
            // Zero is never ahead of Time.time, so the next Containers call searches again.
            s_nextRefresh = 0f;
            s_counts.Clear();
        }

        internal static bool Applies(Inventory inventory)
        {
            return Settings.CraftFromChests
                && s_depth > 0
                && s_suspended == 0
                && inventory != null
                && Player.m_localPlayer != null
                && inventory == Player.m_localPlayer.GetInventory();
        }

        /// <summary>
        /// Counts only the chests, not the player's inventory. If two checks in one frame ask about
        /// the same name, quality and flag, the chests are walked once and the second read comes
        /// from the cache.
        /// </summary>
        internal static int CountInChests(string name, int quality, bool matchWorldLevel)
        {
            // Several requirement lines ask the same question in one frame, so the counts
            // are cached per frame rather than walking every chest's grid each time.
            if (Time.frameCount != s_countsFrame)
            {
                s_counts.Clear();
                s_countsFrame = Time.frameCount;
            }
            (string, int, bool) key = (name, quality, matchWorldLevel);
            // A cached zero is returned too, so an item that no chest holds is not searched for
            // again in that frame.
            if (s_counts.TryGetValue(key, out int count))
            {
                return count;
            }
            foreach (Container container in Containers())
            {
                if (Usable(container))
                {
                    count += container.GetInventory().CountItems(name, quality, matchWorldLevel);
                }
            }
            s_counts[key] = count;
            return count;
        }

        internal static void Remove(Inventory inventory, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            s_suspended++;
            try
            {
                // Example: 10 needed and 4 carried removes 4 here and leaves 6 for the chests.
                int removed = Mathf.Min(inventory.CountItems(name, itemQuality, worldLevelBased), amount);
                if (removed > 0)
                {
                    inventory.RemoveItem(name, removed, itemQuality, worldLevelBased);
                }

                int remaining = amount - removed;
                foreach (Container container in Containers())
                {
                    if (remaining <= 0)
                    {
                        break;
                    }
                    if (!Usable(container))
                    {
                        continue;
                    }

                    Inventory chest = container.GetInventory();
                    // Each chest gives at most what is still needed: with 6 remaining, chests
                    // holding 2 and then 9 give 2 and 4.
                    int taken = Mathf.Min(chest.CountItems(name, itemQuality, worldLevelBased), remaining);
                    if (taken <= 0)
                    {
                        continue;
                    }

                    // Claim ownership of the chest before changing its inventory.
                    ZNetView view = NearbyContainers.View(container);
                    if (!view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    chest.RemoveItem(name, taken, itemQuality, worldLevelBased);
                    remaining -= taken;
                }

                // A shortfall is only logged; the items already taken stay removed.
                if (remaining > 0)
                {
                    InventoryModule.Log.LogWarning(
                        "Crafting needed " + amount + " " + name + " but only found " + (amount - remaining) + ".");
                }
            }
            finally
            {
                // In finally so an exception cannot leave Applies switched off; the counts are
                // cleared because they were taken before the removal.
                s_suspended--;
                s_counts.Clear();
            }
        }

        private static List<Container> Containers()
        {
            // Nearby chests are collected at most once every RefreshSeconds.
            Player player = Player.m_localPlayer;
            // Without a local player the list is emptied and returned, and the refresh timer is
            // left as it was.
            if (player == null)
            {
                s_containers.Clear();
            }
            else if (Time.time >= s_nextRefresh)
            {
                NearbyContainers.Find(player.transform.position, Settings.CraftRange, s_containers);
                s_nextRefresh = Time.time + RefreshSeconds;
            }
            return s_containers;
        }

        private static bool Usable(Container container)
        {
            // Counting and removal both use this test, so a chest with no inventory or one that
            // BusyElsewhere flags is skipped by both and the two stay in step.
            return container != null && container.GetInventory() != null && !NearbyContainers.BusyElsewhere(container);
        }

    }
}
