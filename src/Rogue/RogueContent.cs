/*
 * Fixed content for the Rogue class: the tome's ID, name, description and recipe, the source names
 * the tome and daggers are built from, and five dagger definitions for tiers 0 to 4. Recipes are
 * comma-separated "item:count" pairs. Dagger IDs must begin with IdPrefix, because
 * DaggerDef.ConfigKey cuts that many characters off the front. Damage rises from 7 to 34 and
 * stamina from 12 to 36 with tier, and only Silver Fangs sets Spirit, so the others keep 0.
 */
namespace JalveVio.Rogue
{
    internal static class RogueContent
    {
        /// <summary>
        /// Shared by TomeId and every dagger Id; changing it without changing them breaks
        /// ConfigKey.
        /// </summary>
        internal const string IdPrefix = "ValneToRogue_";
        internal const string TomeId = "ValneToRogue_Shadowstone";
        internal const string TomeName = "Rogue's Shadowstone";
        internal const string TomeDescription = "A stone that swallows the light around it. Hold it close to learn the ways of shadow and become a Rogue: you move quieter and harder to spot, sneaking tires you less, your daggers strike harder, and you can craft and wield dual daggers.";
        /// <summary>
        /// Example: "Flint:6" asks for six Flint.
        /// </summary>
        internal const string TomeRecipe = "LeatherScraps:4,Flint:6,Mushroom:3";
        internal const string DaggerSource = "KnifeSkollAndHati";
        internal const float SourceDamage = 45f;
        internal const float SourceStamina = 42f;

        /// <summary>
        /// Stations are stored as the game's $-prefixed piece name tokens, not as display names.
        /// </summary>
        private const string Workbench = "$piece_workbench";
        private const string Forge = "$piece_forge";

        /// <summary>
        /// Kept as a plain array of names in the order given.
        /// </summary>
        internal static readonly string[] TomeSources = { "Thunderstone", "Flint" };

        /// <summary>
        /// Kept as a plain array of biome names in the order given.
        /// </summary>
        internal static readonly string[] Biomes = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains" };

        /// <summary>
        /// Array order follows Tier, 0 to 4. Entries that leave StationLevel unset get the default
        /// of 1 from DaggerDef.
        /// </summary>
        internal static readonly DaggerDef[] Daggers =
        {
            new DaggerDef
            {
                // Palette arguments are handle hue in degrees, saturation and brightness factor,
                // then the same three for the blade; a blade saturation of 0.08 gives an almost
                // grey blade.
                Id = "ValneToRogue_FlintFangs",
                Name = "Flint Fangs",
                Tier = 0,
                Station = Workbench,
                StationLevel = 2,
                DefaultRecipe = "Wood:4,Flint:10,LeatherScraps:4",
                Damage = 7f,
                Stamina = 12f,
                Description = "A pair of knapped flint blades bound in leather. Quick, quiet and cruel.",
                Palette = new DaggerPalette(28f, 0.55f, 1.6f, 30f, 0.08f, 0.7f)
            },
            new DaggerDef
            {
                Id = "ValneToRogue_BronzeFangs",
                Name = "Bronze Fangs",
                Tier = 1,
                Station = Forge,
                StationLevel = 1,
                DefaultRecipe = "Wood:4,Bronze:8,DeerHide:4",
                Damage = 14f,
                Stamina = 18f,
                Description = "Twin bronze daggers, balanced for throwing your weight behind every cut.",
                Palette = new DaggerPalette(20f, 0.5f, 1.3f, 32f, 0.6f, 0.85f)
            },
            new DaggerDef
            {
                Id = "ValneToRogue_IronFangs",
                Name = "Iron Fangs",
                Tier = 2,
                Station = Forge,
                StationLevel = 2,
                DefaultRecipe = "ElderBark:4,Iron:10,LeatherScraps:6",
                Damage = 20f,
                Stamina = 24f,
                Description = "Iron daggers wrapped in blood-dark leather. They find the gaps in any armour.",
                Palette = new DaggerPalette(355f, 0.55f, 1.4f, 210f, 0.08f, 0.75f)
            },
            new DaggerDef
            {
                Id = "ValneToRogue_SilverFangs",
                Name = "Silver Fangs",
                Tier = 3,
                Station = Forge,
                StationLevel = 3,
                DefaultRecipe = "ElderBark:4,Silver:12,WolfPelt:2",
                Damage = 26f,
                Spirit = 10f,
                Stamina = 30f,
                Description = "Silver bites the undead. Wolf-pelt grips keep your hands warm on the mountain.",
                Palette = new DaggerPalette(205f, 0.35f, 2f, 200f, 0.06f, 1f)
            },
            new DaggerDef
            {
                Id = "ValneToRogue_BlackmetalFangs",
                Name = "Blackmetal Fangs",
                Tier = 4,
                Station = Forge,
                StationLevel = 4,
                DefaultRecipe = "FineWood:4,BlackMetal:12,LinenThread:6",
                Damage = 34f,
                Stamina = 36f,
                Description = "Fuling black metal with gilded grips. The last word before Skoll and Hati.",
                Palette = new DaggerPalette(44f, 0.6f, 2.6f, 160f, 0.25f, 0.35f)
            }
        };
    }
}
