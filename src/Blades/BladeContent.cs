/*
 * Holds the fixed data for eight new blades: four twinblades and four greatswords, one per tier
 * from 1 to 4, made at the forge. Each entry's Id is IdPrefix plus a name, and BladeDef.ConfigKey
 * cuts exactly IdPrefix.Length characters off the front, so every Id must start with this prefix.
 * Only greatsword entries set a GreatswordPalette, and its hue arguments are in degrees that the
 * palette divides by 360. Twinblade entries leave Palette at the struct default.
 */
using UnityEngine;

namespace JalveVio.Blades;

internal static class BladeContent
{
    /// <summary>
    /// Changing this string changes every Id built below and every ConfigKey derived from them,
    /// since all of them share it as their front.
    /// </summary>
    internal const string IdPrefix = "ValneToBlades_";
    internal const string TwinbladeSource = "AxeBerzerkr";
    internal const string GreatswordSource = "THSwordKrom";
    internal const string Forge = "$piece_forge";

    /// <summary>
    /// Per-level amounts for slash and spirit. In the table only the two silver entries set a
    /// Spirit base, at 30.
    /// </summary>
    internal const float SlashPerLevel = 6f;
    internal const float SpiritPerLevel = 5f;

    /// <summary>
    /// Five biome names, kept in this order.
    /// </summary>
    internal static readonly string[] Biomes =
    {
        "Meadows", "Black Forest", "Swamp", "Mountain", "Plains"
    };

    /// <summary>
    /// In every entry Tier equals StationLevel, and both kinds of the same metal name the same
    /// Sword. DefaultRecipe is a comma-separated list of Item:amount pairs; for example,
    /// "Wood:4,Bronze:14,LeatherScraps:4" asks for 4 wood, 14 bronze and 4 leather scraps.
    /// </summary>
    internal static readonly BladeDef[] Blades =
    {
        new()
        {
            Id = IdPrefix + "BronzeTwinblades", Name = "Bronze Twinblades",
            Kind = BladeKind.Twinblades, Tier = 1, StationLevel = 1,
            Sword = "SwordBronze", DefaultRecipe = "Wood:4,Bronze:14,LeatherScraps:4",
            Slash = 38f, Stamina = 10f, SecondaryStamina = 20f, Block = 12f, Weight = 1.6f,
            Description = "A bronze sword for each hand. No shield, no mercy."
        },
        new()
        {
            Id = IdPrefix + "IronTwinblades", Name = "Iron Twinblades",
            Kind = BladeKind.Twinblades, Tier = 2, StationLevel = 2,
            Sword = "SwordIron", DefaultRecipe = "Wood:4,Iron:34,LeatherScraps:5",
            Slash = 60f, Stamina = 12f, SecondaryStamina = 24f, Block = 21f, Weight = 1.6f,
            Description = "Two iron swords, forged as a pair. Where one parries, the other bites."
        },
        new()
        {
            Id = IdPrefix + "SilverTwinblades", Name = "Silver Twinblades",
            Kind = BladeKind.Twinblades, Tier = 3, StationLevel = 3,
            Sword = "SwordSilver", DefaultRecipe = "Wood:4,Silver:65,Iron:8,LeatherScraps:5",
            Slash = 82f, Spirit = 30f, Stamina = 14f, SecondaryStamina = 28f, Block = 30f, Weight = 2f,
            Description = "Twin silver swords that burn the restless dead."
        },
        new()
        {
            Id = IdPrefix + "BlackmetalTwinblades", Name = "Blackmetal Twinblades",
            Kind = BladeKind.Twinblades, Tier = 4, StationLevel = 4,
            Sword = "SwordBlackmetal", DefaultRecipe = "FineWood:4,BlackMetal:32,LinenThread:8",
            Slash = 104f, Stamina = 17f, SecondaryStamina = 34f, Block = 39f, Weight = 1.6f,
            Description = "Fuling black metal, one blade for each hand and both of them hungry."
        },
        new()
        {
            Id = IdPrefix + "BronzeGreatsword", Name = "Bronze Greatsword",
            Kind = BladeKind.Greatsword, Tier = 1, StationLevel = 1,
            Sword = "SwordBronze", DefaultRecipe = "Wood:6,Bronze:16,DeerHide:4",
            Slash = 52f, Stamina = 14f, SecondaryStamina = 28f, Block = 20f, Weight = 3f,
            Description = "A long bronze blade that needs both hands and rewards them.",
            Palette = new GreatswordPalette(32f, 0.55f, 0.95f, 22f, 0.65f, 0.75f)
        },
        new()
        {
            Id = IdPrefix + "IronGreatsword", Name = "Iron Greatsword",
            Kind = BladeKind.Greatsword, Tier = 2, StationLevel = 2,
            Sword = "SwordIron", DefaultRecipe = "ElderBark:6,Iron:36,LeatherScraps:6",
            Slash = 82f, Stamina = 16f, SecondaryStamina = 32f, Block = 30f, Weight = 3.5f,
            Description = "Heavy swamp iron, long enough to keep the draugr at arm's length.",
            Palette = new GreatswordPalette(210f, 0.06f, 0.8f, 20f, 0.35f, 0.5f)
        },
        new()
        {
            Id = IdPrefix + "SilverGreatsword", Name = "Silver Greatsword",
            Kind = BladeKind.Greatsword, Tier = 3, StationLevel = 3,
            Sword = "SwordSilver", DefaultRecipe = "ElderBark:6,Silver:70,Iron:6,WolfPelt:4",
            Slash = 112f, Spirit = 30f, Stamina = 18f, SecondaryStamina = 36f, Block = 40f, Weight = 4f,
            Description = "A frost-bright silver greatsword. The undead of the mountain fear its shine.",
            Palette = new GreatswordPalette(205f, 0.1f, 1.25f, 200f, 0.15f, 1f)
        },
        new()
        {
            Id = IdPrefix + "BlackmetalGreatsword", Name = "Blackmetal Greatsword",
            Kind = BladeKind.Greatsword, Tier = 4, StationLevel = 4,
            Sword = "SwordBlackmetal", DefaultRecipe = "FineWood:6,BlackMetal:36,LinenThread:8",
            Slash = 142f, Stamina = 19f, SecondaryStamina = 38f, Block = 48f, Weight = 4f,
            Description = "Black metal with a gilded guard. The last greatsword before Krom.",
            Palette = new GreatswordPalette(170f, 0.22f, 0.45f, 44f, 0.6f, 1f)
        }
    };
}
