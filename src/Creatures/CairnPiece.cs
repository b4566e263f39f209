/*
 * Builds the Companion Cairn prefab once and then adds it to the hammer's build table. Build must
 * run first, because AddToHammer returns early while the prefab is still null. AddToHammer then
 * fills in the icon and costs that Build leaves empty. The finished object is kept in one static
 * field that both methods share, so repeated calls reuse it.
 */
using UnityEngine;

namespace JalveVio.Creatures
{
    /// <summary>
    /// The Companion Cairn: a craftable structure built from the vanilla grave
    /// mound. The copy loses every behaviour except its ZNetView and moves to the
    /// piece layer. It then gets a Piece and a WearNTear, with effects borrowed
    /// from a stone wall.
    /// </summary>
    internal static class CairnPiece
    {
        private static GameObject s_prefab;

        internal static GameObject Prefab
        {
            get { return s_prefab; }
        }

        internal static void Build(ZNetScene scene, Transform container)
        {
            // Once the prefab exists, later calls stop here, so the copy is made only once.
            if (s_prefab != null) return;

            GameObject mound = scene.GetPrefab(CompanionContent.CairnSource);
            // On failure s_prefab stays null, so a later Build tries again and AddToHammer does
            // nothing meanwhile.
            if (mound == null)
            {
                CreatureFactory.Warn("cairn", "The vanilla " + CompanionContent.CairnSource
                    + " was not found, so the " + CompanionContent.CairnName + " can't be built.");
                return;
            }

            // Passing false keeps the copy's local transform values when it is placed under the
            // container.
            GameObject go = Object.Instantiate(mound, container, false);
            go.name = CompanionContent.CairnId;
            // Passing true also reaches inactive children, so no behaviour on a hidden part
            // survives.
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is ZNetView) continue;
                // DestroyImmediate removes each component now rather than at the end of the frame,
                // so none is left when Piece and WearNTear are added below.
                Object.DestroyImmediate(behaviour);
            }

            int pieceLayer = LayerMask.NameToLayer("piece");
            // Inactive children are included here too, so every part of the copy ends up on the
            // piece layer, not just the root.
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = pieceLayer;
            }

            GameObject wallPrefab = scene.GetPrefab("stone_wall_1x1");
            // If the wall prefab is missing, the borrowed effects stay at their defaults.
            Piece wallPiece = wallPrefab != null ? wallPrefab.GetComponent<Piece>() : null;
            WearNTear wallWear = wallPrefab != null ? wallPrefab.GetComponent<WearNTear>() : null;
            GameObject bench = scene.GetPrefab("piece_workbench");

            Piece piece = go.AddComponent<Piece>();
            piece.m_name = CompanionContent.CairnName;
            piece.m_description = "Lay an offering here to raise a companion that has fallen.";
            piece.m_category = Piece.PieceCategory.Misc;
            // Without a workbench prefab the crafting station is left null.
            piece.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
            // Costs start empty; AddToHammer replaces them with the configured recipe.
            piece.m_resources = new Piece.Requirement[0];
            if (wallPiece != null) piece.m_placeEffect = wallPiece.m_placeEffect;

            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_materialType = WearNTear.MaterialType.Stone;
            wear.m_health = 1000f;
            wear.m_burnable = false;
            if (wallWear != null)
            {
                wear.m_destroyedEffect = wallWear.m_destroyedEffect;
                wear.m_hitEffect = wallWear.m_hitEffect;
            }

            go.AddComponent<CompanionCairn>();
            s_prefab = go;
        }

        internal static void AddToHammer(ObjectDB db)
        {
            if (s_prefab == null || db == null) return;

            Piece piece = s_prefab.GetComponent<Piece>();
            GameObject trophy = db.GetItemPrefab(CompanionContent.CairnIconItem);
            Sprite[] icons = trophy != null
                ? trophy.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons
                : null;
            // Only the item's first icon is used; with no item or no icons the piece keeps its
            // current icon.
            if (icons != null && icons.Length > 0) piece.m_icon = icons[0];
            var requirements = new System.Collections.Generic.List<Piece.Requirement>();
            // Costs.Parse drops unknown items and bad amounts. A spec like
            // "Stone:20,Wood:5,Resin:5" yields three requirements of 20, 5 and 5, each marked
            // recoverable.
            foreach (var cost in Costs.Parse(Settings.CairnRecipe))
            {
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = cost.Key,
                    m_amount = cost.Value,
                    m_recover = true
                });
            }
            // The list is rebuilt on every call, so a changed recipe replaces the old costs.
            piece.m_resources = requirements.ToArray();

            PieceTable table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?
                .m_itemData?.m_shared?.m_buildPieces;
            if (table == null)
            {
                CreatureFactory.Warn("hammer", "The hammer was not found, so the " + CompanionContent.CairnName + " can't be built.");
                return;
            }
            // The Contains check stops repeated calls from listing the cairn twice.
            if (!table.m_pieces.Contains(s_prefab)) table.m_pieces.Add(s_prefab);
        }
    }
}
