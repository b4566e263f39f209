/*
 * Reads two private fields of InventoryGui through field references built once, giving the open
 * chest panel and the dragged item.
 */
using HarmonyLib;

namespace JalveVio.InventoryQoL
{
    // The container whose panel is up right now, if the player is in control of it.
    internal static class InventoryGuiAccess
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> s_currentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_dragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        internal static Container OpenContainer()
        {
            InventoryGui gui = InventoryGui.instance;
            // Null unless the GUI exists and is visible; the chest must also be owned by this
            // client and have an inventory.
            Container container = gui != null && InventoryGui.IsVisible()
                ? s_currentContainer(gui) : null;
            return container != null && container.IsOwner() && container.GetInventory() != null ? container : null;
        }

        internal static bool IsDragging()
        {
            InventoryGui gui = InventoryGui.instance;
            // Any non-null dragged item counts as dragging.
            return gui != null && s_dragItem(gui) != null;
        }
    }
}
