namespace JalveVio.Masterwork
{
    /// <summary>
    /// The kinds of gear that can be masterwork. None covers every other item.
    /// </summary>
    internal enum GearKind
    {
        None,
        Weapon,
        Shield,
        Armor
    }
}
