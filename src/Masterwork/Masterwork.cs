/*
 * Decides whether an item counts as masterwork and what that grants. KindOf sorts item types into
 * weapon, shield, armour or none. Is requires a maximum quality above 1 that the given quality
 * reaches, and its three-argument form also needs the module enabled and a matching kind. Describe
 * builds the tooltip text from Settings, and RegenMultiplier counts the masterwork armour being
 * worn.
 */
using HarmonyLib;
using static ItemDrop;

namespace JalveVio.Masterwork
{
    internal static class Masterwork
    {
        internal static GearKind KindOf(ItemData item)
        {
            // A null item or null shared data gives a null switch value, which falls to default
            // and returns None.
            switch (item?.m_shared?.m_itemType)
            {
                case ItemData.ItemType.Bow:
                case ItemData.ItemType.OneHandedWeapon:
                case ItemData.ItemType.TwoHandedWeapon:
                case ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemData.ItemType.Torch:
                case ItemData.ItemType.Tool:
                    return GearKind.Weapon;
                case ItemData.ItemType.Shield:
                    return GearKind.Shield;
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Legs:
                case ItemData.ItemType.Shoulder:
                    return GearKind.Armor;
                default:
                    return GearKind.None;
            }
        }

        /// <summary>
        /// Items with maxQuality 1 never qualify. With maxQuality 4, only quality 4 or above
        /// counts. Quality is a parameter so callers can ask about a level other than the item's
        /// own.
        /// </summary>
        internal static bool Is(ItemData item, int quality)
            => item?.m_shared != null && item.m_shared.m_maxQuality > 1 && quality >= item.m_shared.m_maxQuality && KindOf(item) != GearKind.None;

        internal static bool Is(ItemData item, int quality, GearKind kind)
            => Settings.Enabled && Is(item, quality) && KindOf(item) == kind;

        internal static string Describe(ItemData item)
        {
            switch (KindOf(item))
            {
                case GearKind.Weapon:
                    return $"+{Settings.DamageBonus * 100f:0}% damage, {Settings.CritChance * 100f:0}% chance of a critical hit "
                         + $"(x{Settings.CritMultiplier:0.#} damage)";
                case GearKind.Shield:
                    return $"+{Settings.BlockBonus * 100f:0}% block power";
                case GearKind.Armor:
                    return $"+{Settings.ArmorBonus * 100f:0}% armour, +{Settings.RegenPerPiece * 100f:0}% health regeneration";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns 1 when disabled, when the per-piece bonus is zero or when there is no player.
        /// </summary>
        internal static float RegenMultiplier(Player player)
        {
            if (!Settings.Enabled || Settings.RegenPerPiece <= 0f || player == null)
                return 1f;
            int masterwork = 0;
            foreach (ItemData worn in player.GetInventory().GetEquippedItems())
                if (Is(worn, worn.m_quality) && KindOf(worn) == GearKind.Armor)
                    masterwork++;
            // Each worn masterwork armour piece adds RegenPerPiece, so two pieces at 0.05 give
            // 1.10.
            return 1f + masterwork * Settings.RegenPerPiece;
        }
    }
}
