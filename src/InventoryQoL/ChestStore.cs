/*
 * Moves every carried item of one category into the open chest. StoreMaterials and
 * StoreConsumables only choose the match test and the hotbar setting, and Run does the work. Run
 * gives up while an item is dragged, or when no owned chest panel is open. It then walks a copy of
 * the inventory, skipping items that don't match, are equipped or sit on the hotbar row, and it
 * records whether any item failed to fit. The amount reported is measured on the chest afterwards
 * and shown as a centre message.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.InventoryQoL
{
    // "Store materials" and "Store consumables": move everything of one category out of
    // the carried inventory into the chest that is open, leaving what is equipped and
    // what the player chose to keep untouched.
    //
    //   H - store consumables   (food, meads, potions, cocktails)
    //   J - store materials     (crafting materials)
    internal static class ChestStore
    {
        internal static void StoreMaterials(Player player)
        {
            // Trophies count as materials only while DumpIncludeTrophies is on.
            Run(player, "materials", Settings.DumpSkipHotbar, item =>
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                || (Settings.DumpIncludeTrophies && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy));
        }

        internal static void StoreConsumables(Player player)
        {
            Run(player, "consumables", Settings.ConsumablesSkipHotbar,
                item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable);
        }

        private static void Run(Player player, string what, bool skipHotbar, System.Func<ItemDrop.ItemData, bool> matches)
        {
            // Leave everything alone while an item is being dragged.
            if (InventoryGuiAccess.IsDragging())
            {
                return;
            }

            Container container = InventoryGuiAccess.OpenContainer();
            if (container == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Open a chest to store your " + what + " in it");
                return;
            }

            Inventory chest = container.GetInventory();
            Inventory inventory = player.GetInventory();
            // The same count is taken before and after the loop, so moved is what the chest
            // gained: 30 items before and 80 after reports 50.
            int before = chest.CountItems(null, -1, true);
            bool full = false;

            // Iterating a copy lets RemoveItem change the inventory inside the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (!matches(item) || player.IsItemEquiped(item))
                {
                    continue;
                }
                // Row 0 of the grid is the hotbar, so with skipHotbar set every item there stays
                // with the player.
                if (skipHotbar && item.m_gridPos.y == 0)
                {
                    continue;
                }
                // An item that doesn't fit only sets full and the loop moves on, so smaller items
                // later in the list can still go in.
                if (!chest.CanAddItem(item, 1))
                {
                    full = true;
                    continue;
                }
                if (chest.AddItem(item))
                {
                    // Removed only after AddItem succeeded, so a failed add leaves the item with
                    // the player.
                    inventory.RemoveItem(item);
                }
                else
                {
                    full = true;
                }
            }

            int moved = chest.CountItems(null, -1, true) - before;
            NearbyContainers.NotifyChanged(chest);
            NearbyContainers.NotifyChanged(inventory);
            // Four outcomes: some stored with or without the full note, nothing stored because the
            // chest was full, or nothing matched.
            if (moved > 0)
            {
                InventoryGui.instance?.m_moveItemEffects.Create(container.transform.position, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center,
                    full ? "Stored " + moved + " " + what + " (chest is full)" : "Stored " + moved + " " + what);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center,
                    full ? "The chest is full" : "No " + what + " to store");
            }
        }
    }
}
