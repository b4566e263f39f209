// Inventory QoL - stack size multiplier

using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.InventoryQoL
{
    // Scales Shared.m_maxStackSize.
    internal static class StackSizes
    {
        /// <summary>
        /// Sets each stackable item's maximum to the rounded product of its first-seen maximum and
        /// the multiplier, but never below that base. A base of 50 becomes 125 at 2.5x and stays 50
        /// at 0.5x. Items with a base of 1 or less are left alone.
        /// </summary>
        internal static void Apply(ObjectDB db)
        {
            if (db == default || db.m_items == null) return;

            int changed = 0;
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop.ItemData.SharedData shared = prefab != default
                    ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : default;
                if (shared == default) continue;

                // Keyed by the shared-data instance. A later call sees an already scaled value but
                // still works from the cached base, so repeating the call with the same multiplier
                // changes nothing.
                if (!s_vanilla.TryGetValue(shared, out int vanilla))
                {
                    // Capture the value first seen - sizes come off that base,
                    // not a previous output.
                    vanilla = shared.m_maxStackSize;
                    s_vanilla[shared] = vanilla;
                }
                if (vanilla <= 1) continue;
                int wanted = Mathf.Max(vanilla,
                    Mathf.RoundToInt(vanilla * Settings.StackMultiplier));
                if (shared.m_maxStackSize != wanted)
                {
                    shared.m_maxStackSize = wanted;
                    changed++;
                }
            }
            // Logs only when at least one item changed.
            if (changed > 0)
                InventoryModule.Log.LogInfo($"Stack sizes set to {Settings.StackMultiplier:0.##}x vanilla ({changed} items).");
        }

        /// <summary>
        /// The first maximum seen for each shared item data. Nothing in this code removes entries.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> s_vanilla =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();
    }
}
