namespace JalveVio.Rogue
{
    internal sealed class DaggerDef
    {
        internal string Id;
        internal string Name;
        internal string Description;
        internal int Tier;
        internal string Station;
        internal int StationLevel = 1;
        internal string DefaultRecipe;
        internal float Damage;
        internal float Spirit;
        internal float Stamina;
        internal DaggerPalette Palette;

        /// <summary>
        /// The Id without IdPrefix, so "ValneToRogue_FlintFangs" gives "FlintFangs". This throws
        /// if Id is shorter than the prefix.
        /// </summary>
        internal string ConfigKey => Id.Substring(RogueContent.IdPrefix.Length);
    }
}
