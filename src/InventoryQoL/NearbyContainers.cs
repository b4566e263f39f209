// Inventory QoL - nearby containers

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.InventoryQoL
{
    /// <summary>
    /// Finds containers on player-placed pieces near a point that the local player may open. It
    /// also exposes a container's private net view and the private Inventory.Changed method to
    /// other classes.
    /// </summary>
    internal static class NearbyContainers
    {
        private static readonly AccessTools.FieldRef<Container, ZNetView> s_nview =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// May be null if the method is not found. NotifyChanged then does nothing, because of the
        /// null-conditional call.
        /// </summary>
        private static readonly MethodInfo s_changed =
            AccessTools.Method(typeof(Inventory), "Changed");

        internal static ZNetView View(Container container) =>
            container != null ? s_nview(container) : null;

        internal static void NotifyChanged(Inventory inventory) => s_changed?.Invoke(
            inventory, new object[] { false, false });

        /// <summary>
        /// A reused piece buffer, cleared before and after each search.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();

        internal static void Find(Vector3 center, float radius, List<Container> result)
        {
            // The result is cleared first, so it is empty on every early return.
            result.Clear();
            s_pieces.Clear();

            // Without a Game there is no player profile to check ownership against.
            if (Game.instance == null) return;

            Piece.GetAllPiecesInRadius(center, radius, s_pieces);

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();

            foreach (Piece piece in s_pieces)
            {
                if (piece == null || !piece.IsPlacedByPlayer()) continue;

                // Only the first Container under each piece is considered.
                Container container = piece.GetComponentInChildren<Container>();
                if (container == null) continue;

                // A grave contains nothing a living player may move.
                if (container.GetComponent<TombStone>() != null) continue;

                // Skips a container that was already added through another piece.
                if (!result.Contains(container) && MayOpen(container, piece, playerId))
                    result.Add(container);
            }
            s_pieces.Clear();
        }

        /// <summary>
        /// Requires a valid net view and an inventory. A private chest must have been built by this
        /// player and, if it checks guard stones, must pass the ward check. A public chest needs
        /// only the ward check. Every other privacy setting is refused.
        /// </summary>
        private static bool MayOpen(Container container, Piece piece, long playerId)
        {
            ZNetView view = View(container);
            if (view == null || !view.IsValid() || container.GetInventory() == null) return false;

            switch (container.m_privacy)
            {
                case Container.PrivacySetting.Private:
                    return piece.GetCreator() == playerId
                        && (!container.m_checkGuardStone
                            || PrivateArea.CheckAccess(container.transform.position, 0f, false, false));
                case Container.PrivacySetting.Public:
                    return !container.m_checkGuardStone
                        || PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Another player holds the chest.
        /// </summary>
        internal static bool BusyElsewhere(Container container)
        {
            ZNetView view = View(container);
            // A chest with no usable view is treated as busy.
            if (view == null || !view.IsValid()) return true;
            // If this client owns the chest's data, no other player can hold it.
            if (view.IsOwner()) return false;

            // Busy when the chest's in-use flag is 1, or when its wagon is in use.
            return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1
                || (container.m_wagon != null && container.m_wagon.InUse());
        }
    }
}
