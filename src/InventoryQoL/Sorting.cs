// Inventory QoL - inventory sorting
//
// Sorts the player inventory and the open container with the same call.

using System.Collections.Generic;
using System.Linq;

namespace JalveVio.InventoryQoL
{
    /// <summary>
    /// Sorts the player's inventory and any open container. Partial stacks are merged first. Items
    /// are then ordered by type rank, localized name, higher quality first and larger stack first,
    /// and laid out again row-major.
    /// </summary>
    internal static class Sorting
    {
        internal static void SortOpenInventories(Player player)
        {
            // Nothing is sorted while an item is being dragged.
            if (InventoryGuiAccess.IsDragging()) return;

            // With SortSkipHotbar, row 0 is left untouched and sorting starts at row 1.
            Sort(player.GetInventory(), Settings.SortSkipHotbar ? 1 : 0, player);

            Container open = InventoryGuiAccess.OpenContainer();
            if (open != null)
            {
                // A container is always sorted from its first row.
                Sort(open.GetInventory(), 0, player);
            }
        }

        private static void Sort(Inventory inventory, int firstRow, Player player)
        {
            if (inventory == default) return;

            // Only items at or below firstRow are merged, sorted and moved. Items above it keep
            // their slots.
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            List<ItemDrop.ItemData> items = all.FindAll(i => i.m_gridPos.y >= firstRow);
            if (items.Count == 0) return;

            MergeStacks(items, player);

            // Merging empties source slots.
            foreach (ItemDrop.ItemData empty in items.FindAll(i => i.m_stack <= 0))
            {
                // Emptied stacks are removed from both lists, so they are neither placed nor left
                // in the inventory.
                all.Remove(empty);
                items.Remove(empty);
            }

            items.Sort(Compare);

            // Width is at least 1, so the division below is never by zero.
            int width = System.Math.Max(1, inventory.GetWidth());
            // In a grid 8 wide starting at row 1, item 10 lands at (2, 2).
            for (int i = 0; i < items.Count; i++)
                items[i].m_gridPos = new Vector2i(i % width, firstRow + (i / width));

            NearbyContainers.NotifyChanged(inventory);
        }

        // Shared.m_maxStackSize already carries the stack multiplier.
        private static void MergeStacks(List<ItemDrop.ItemData> items, Player player)
        {
            // Fills each stack from later stacks with the same name, quality and world level,
            // until it reaches the maximum. With a maximum of 50, stacks of 30 and 40 become 50
            // and 20. Equipped items are left alone on both sides.
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData target = items[i];
                int max = target.m_shared.m_maxStackSize;
                // A maximum of 1 or less means the item does not stack.
                if (max <= 1 || target.m_stack <= 0 || player.IsItemEquiped(target)) continue;

                for (int j = i + 1; j < items.Count && target.m_stack < max; j++)
                {
                    ItemDrop.ItemData source = items[j];
                    if (source.m_stack <= 0 || source.m_shared.m_name != target.m_shared.m_name
                        || source.m_quality != target.m_quality || source.m_worldLevel != target.m_worldLevel
                        || player.IsItemEquiped(source)) continue;

                    // Moves only what fits, so the source keeps the remainder.
                    int move = System.Math.Min(source.m_stack, max - target.m_stack);
                    target.m_stack += move;
                    source.m_stack -= move;
                }
            }
        }

        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int byType = TypeOrder(a).CompareTo(TypeOrder(b));
            if (byType != 0) return byType;

            int byName = string.Compare(DisplayName(a), DisplayName(b),
                System.StringComparison.CurrentCultureIgnoreCase);
            if (byName != 0) return byName;
            // The operands are reversed, so higher quality and then larger stacks come first.
            int byQuality = b.m_quality.CompareTo(a.m_quality);
            return byQuality != 0 ? byQuality : b.m_stack.CompareTo(a.m_stack);
        }

        private static string DisplayName(ItemDrop.ItemData item)
        {
            // The localized name, not the token.
            string name = item.m_shared.m_name ?? "";
            // Without a Localization instance, the raw token is compared instead.
            return Localization.instance == default ? name : Localization.instance.Localize(name);
        }

        /// <summary>
        /// Unlisted types get the table's count, 23, so they sort after all listed types.
        /// </summary>
        private static int TypeOrder(ItemDrop.ItemData item) =>
            s_typeOrder.TryGetValue(item.m_shared.m_itemType, out int rank) ? rank : s_typeOrder.Count;

        private static System.Collections.Generic.Dictionary<ItemDrop.ItemData.ItemType, int> BuildTypeOrder()
        {
            // Reads top to bottom in rough gameplay order, not the enum order.
            ItemDrop.ItemData.ItemType[] order =
            {
                ItemDrop.ItemData.ItemType.OneHandedWeapon,
                ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
                ItemDrop.ItemData.ItemType.Attach_Atgeir,
                ItemDrop.ItemData.ItemType.Bow,
                ItemDrop.ItemData.ItemType.Shield,
                ItemDrop.ItemData.ItemType.Ammo,
                ItemDrop.ItemData.ItemType.AmmoNonEquipable,
                ItemDrop.ItemData.ItemType.Torch,
                ItemDrop.ItemData.ItemType.Tool,
                ItemDrop.ItemData.ItemType.Helmet,
                ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Hands,
                ItemDrop.ItemData.ItemType.Shoulder,
                ItemDrop.ItemData.ItemType.Utility,
                ItemDrop.ItemData.ItemType.Trinket,
                ItemDrop.ItemData.ItemType.Consumable,
                ItemDrop.ItemData.ItemType.Fish,
                ItemDrop.ItemData.ItemType.Material,
                ItemDrop.ItemData.ItemType.Trophy,
                ItemDrop.ItemData.ItemType.Misc,
                ItemDrop.ItemData.ItemType.Customization,
            };
            Dictionary<ItemDrop.ItemData.ItemType, int> table = new Dictionary<ItemDrop.ItemData.ItemType, int>();
            // Each type's rank is its position in the array above.
            for (int i = 0; i < order.Length; i++) table[order[i]] = i;
            return table;
        }

        private static readonly Dictionary<ItemDrop.ItemData.ItemType, int> s_typeOrder = BuildTypeOrder();
    }
}
