namespace JalveVio.Blades;

/// <summary>
/// Twinblades are a pair of swords cloned from the berserkr axes; a greatsword is cloned from
/// Krom.
/// </summary>
internal enum BladeKind
{
    Twinblades,
    Greatsword
}
