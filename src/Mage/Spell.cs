namespace JalveVio.Mage
{
    /// <summary>
    /// The secondary spells that mage staffs cast.
    /// </summary>
    internal enum Spell
    {
        FrostNova,
        ManaShield
    }
}
