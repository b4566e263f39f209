using System.Linq;
using UnityEngine;

namespace JalveVio.Creatures
{
    /// <summary>
    /// Item costs as configured in "Name:Amount,..." recipes, matched against
    /// the hero's inventory. Bad parts are warned about and the rest of the spec
    /// is kept.
    /// </summary>
    internal static class Costs
    {
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>> Parse(string spec)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>>();
            foreach (string part in (spec ?? "").Split(','))
            {
                // A part with no amount costs 1, so "Wood" means 1 Wood.
                string[] split = part.Split(':');
                string name = split[0].Trim();
                if (name.Length == 0) continue;

                int amount = 1;
                // A zero, negative or non-numeric amount drops only that part. For example,
                // "Stone:0,Wood:5" keeps just 5 Wood.
                if (split.Length > 1 && (!int.TryParse(split[1].Trim(), out amount) || amount < 1))
                {
                    CreatureFactory.Warn("cost " + part, "'" + part.Trim()
                        + "' has an invalid amount; it is ignored.");
                    continue;
                }

                // Before ObjectDB exists, every item is reported unknown and the result is empty.
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    CreatureFactory.Warn("cost " + name, "'" + name
                        + "' is not an item this game knows; it is left out of the cost.");
                    continue;
                }

                result.Add(new System.Collections.Generic.KeyValuePair<ItemDrop, int>(drop, amount));
            }
            return result;
        }

        internal static string Describe(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>> costs)
        {
            // An empty cost reads as "nothing".
            return costs.Count != 0
                ? string.Join(", ", costs.Select(c => string.Format("{0} {1}",
                    c.Value, Localization.instance.Localize(c.Key.m_itemData.m_shared.m_name))).ToArray())
                : "nothing";
        }

        /// <summary>True when the player carries every item in the cost.</summary>
        internal static bool Has(Player player, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>> costs)
        {
            Inventory inventory = player.GetInventory();
            // Items are matched by their shared name, and an item listed twice must be carried for
            // both entries. All is true on an empty list, so an empty cost always passes.
            return costs.GroupBy(c => c.Key.m_itemData.m_shared.m_name)
                .All(g => inventory.CountItems(g.Key, -1, true) >= g.Sum(c => c.Value));
        }

        /// <summary>Takes the cost, matching the very same items the check counted.</summary>
        internal static void Take(Player player, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>> costs)
        {
            Inventory inventory = player.GetInventory();
            foreach (var cost in costs)
            {
                // This uses the same name and arguments as Has, so it removes the items that Has
                // counted.
                inventory.RemoveItem(cost.Key.m_itemData.m_shared.m_name, cost.Value, -1, true);
            }
        }
    }
}
