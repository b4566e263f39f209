namespace JalveVio.Mage
{
    /// <summary>
    /// The names build the armour ids, display names and config keys, so they must not change.
    /// </summary>
    internal enum ArmorSlot
    {
        Hood,
        Robe,
        Trousers
    }
}
