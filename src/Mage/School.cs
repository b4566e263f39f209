/*
 * An immutable school record: a name, an array of string and int pairs, and an optional damage
 * conversion that is null when omitted.
 */
using System;

namespace JalveVio.Mage
{
    internal sealed class School
    {
        internal readonly string Name;
        internal readonly (string, int)[] Sources;
        internal readonly Func<HitData.DamageTypes, HitData.DamageTypes> Convert;

        internal School(string name, (string, int)[] sources, Func<HitData.DamageTypes, HitData.DamageTypes> convert = null)
        {
            Name = name;
            Sources = sources;
            Convert = convert;
        }
    }
}
