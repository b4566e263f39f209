/*
 * A plain data holder for one mage item: its identity, kind, crafting station and recipe, plus
 * values such as mana, armour, eitr regeneration and resistance.
 */
using Damage = HitData.DamageType;

namespace JalveVio.Mage
{
    internal sealed class MageItemDef
    {
        internal string Id;
        internal string Name;
        internal string Description;
        internal ItemKind Kind;

        /// <summary>Armour pieces only: the set tier.</summary>
        internal int Tier;

        internal School School;

        internal string Station;

        internal int StationLevel = 1;
        internal int CraftAmount = 1;

        internal string DefaultRecipe;

        internal float Mana;

        internal string ArmorSource;

        internal float Armor;
        internal float EitrRegen;
        internal Damage Resistance;

        /// <summary>
        /// Id must begin with MageContent.IdPrefix, and the rest becomes the key. An Id shorter
        /// than the prefix makes Substring throw.
        /// </summary>
        internal string ConfigKey => Id.Substring(MageContent.IdPrefix.Length);
    }
}
