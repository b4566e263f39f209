namespace JalveVio.Blades;

internal sealed class BladeDef
{
    internal string Id, Name, Description;
    internal BladeKind Kind;
    internal int Tier, StationLevel;
    internal string DefaultRecipe;
    internal string Sword;
    internal float Slash, Spirit, Stamina, SecondaryStamina, Block, Weight;
    internal GreatswordPalette Palette;

    /// <summary>
    /// Id must be longer than the prefix. For example, ValneToBlades_IronGreatsword gives
    /// IronGreatsword, and a shorter Id throws.
    /// </summary>
    internal string ConfigKey => Id.Substring(BladeContent.IdPrefix.Length);
}
