namespace JalveVio.Mage
{
    /// <summary>
    /// Decides how a MageItemDef is built and whether its recipe is locked to Mages.
    /// </summary>
    internal enum ItemKind
    {
        Tome,
        Staff,
        Cocktail,
        Armor
    }
}
