/*
 * Holds the static catalogue of mage-line items: the awakening tome, fourteen staffs, three mana
 * cocktails and fifteen armour pieces, all built while the class initialises. The small factory
 * methods Staff, Cocktail and Armor assemble each MageItemDef from per-tier lookup arrays, so an
 * item's tier picks its biome label, armour value, eitr regeneration and set bonus. Static field
 * initialisers run in textual order, so the tables and schools declared above Items are filled
 * before Items is built. Moving Items above them would make the factories read null arrays and
 * fail the class's initialisation.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Mage
{
    /// <summary>
    /// The items of the mage line: the tome that awakens a mage, staffs of three schools
    /// spread over the biome tiers, mana cocktails and five tiers of mage armour.
    ///
    /// Meadows -> Black Forest -> Swamp -> Mountain -> Plains -> Mistlands -> Ashlands -> Deep North
    /// </summary>
    internal static class MageContent
    {
        /// <summary>
        /// Every Id in Items starts with this prefix, e.g. "FrostMage_" + "FrostStaff" gives
        /// "FrostMage_FrostStaff", and armour set ids add "Set_" after it.
        /// </summary>
        internal const string IdPrefix = "FrostMage_";

        /// <summary>
        /// Crafting stations are referred to by the game's $-prefixed piece tokens rather than by
        /// display text.
        /// </summary>
        private const string Workbench = "$piece_workbench";
        private const string Forge     = "$piece_forge";
        /// <summary>
        /// Every staff from tier 5 up is made here, while lower staffs use the workbench or the
        /// forge.
        /// </summary>
        private const string GaldrTable = "$piece_magetable";
        /// <summary>
        /// Only the blueberry and cloudberry cocktails use the cauldron; the berry cocktail stays
        /// on the workbench.
        /// </summary>
        private const string Cauldron  = "$piece_cauldron";

        // --------------------------------------------------------- tiers & schools

        /// <summary>Biome names, meadows first.</summary>
        internal static readonly string[] Biomes =
        {
            "Meadows", "Black Forest", "Swamp", "Mountain",
            "Plains", "Mistlands", "Ashlands", "Deep North",
        };

        /// <summary>Staff damage per tier, mistlands rate 1.0.</summary>
        internal static readonly float[] TierDamage = { 0.17f, 0.29f, 0.46f, 0.63f, 0.79f, 1.0f, 1.21f, 1.45f };

        /// <summary>Mana cost multiplier per tier.</summary>
        internal static readonly float[] TierManaCost = { 0.33f, 0.47f, 0.60f, 0.73f, 0.87f, 1.0f, 1.0f, 1.0f };

        /// <summary>
        /// The five set names, indexed by armour tier 0 to 4; they also become the start of each
        /// armour piece's Id and Name. An armour tier beyond 4 would go out of range here and in
        /// the four armour tables.
        /// </summary>
        internal static readonly string[] ArmorSetNames =
        {
            "Apprentice", "Mossweave", "Mirewitch", "Frostbound", "Sunweave",
        };

        /// <summary>Armor value for the hood/robe/trousers, by tier.</summary>
        internal static readonly float[] TierArmor = { 2f, 4f, 7f, 10f, 13f };

        // Eitr regen of a whole set per tier: the hood carries 20% of it, robe and trousers 40% each.
        // The full set adds the bonus below to Elemental Magic.
        internal static readonly float[] TierSetEitrRegen = { 0.25f, 0.40f, 0.55f, 0.70f, 0.85f };
        /// <summary>
        /// Whole-number Elemental Magic bonus per set tier, quoted in each piece's description,
        /// e.g. tier 4 reads "+15 Elemental Magic".
        /// </summary>
        internal static readonly int[]   TierSetBonus     = { 5, 5, 10, 10, 15 };

        /// <summary>
        /// One palette per armour tier, in the same order as ArmorSetNames; the trailing comments
        /// name the intended look of each entry.
        /// </summary>
        internal static readonly ArmorPalette[] ArmorPalettes =
        {
            new ArmorPalette(  34f, 0.45f, 1.35f, 0.0f ),   // homespun, gold
            new ArmorPalette( 100f, 0.55f, 0.75f, 0.5f ),   // green forest
            new ArmorPalette( 285f, 0.50f, 0.70f, 0.5f ),   // swamp purple
            new ArmorPalette( 205f, 0.45f, 1.40f, 0.5f ),   // glacial ice
            new ArmorPalette(  44f, 0.60f, 1.50f, 0.3f ),   // sunlit white-gold
        };

        /// <summary>
        /// Frost and Fire each list a single (name, number) pair and pass null where Arcane passes
        /// its damage converter.
        /// </summary>
        internal static readonly School Frost = new School("Frost",
            new[] { ("StaffIceShards", 5) }, null);
        /// <summary>
        /// Fire staffs sit at the Swamp, Mountain and every tier from Mistlands up.
        /// </summary>
        internal static readonly School Fire = new School("Fire",
            new[] { ("StaffFireball", 5) }, null);
        /// <summary>
        /// Arcane turns a staff's whole damage into 60% lightning and 40% spirit.
        /// </summary>
        internal static readonly School Arcane = new School("Arcane",
            new[] { ("StaffThunderBlood", 7), ("StaffLightning", 6), ("StaffFireball", 5) },
            d =>
            {
                // The converter sums all damage types of the incoming value first, so the school
                // ignores how the damage was split.
                float total = d.GetTotalDamage();
                // The total is redistributed and nothing else is kept: 100 total becomes 60
                // lightning and 40 spirit, so the sum is unchanged.
                return new HitData.DamageTypes { m_lightning = total * 0.6f, m_spirit = total * 0.4f };
            });

        /// <summary>
        /// Plain name lists kept with the tome and cocktail definitions; nothing in this class
        /// reads them.
        /// </summary>
        internal static readonly string[] TomeSources     = { "Crystal", "FreezeGland", "Resin" };
        /// <summary>
        /// Holds a single entry, unlike TomeSources.
        /// </summary>
        internal static readonly string[] CocktailSources = { "MeadEitrMinor" };

        // ----------------------------------------------------- item definitions

        internal static readonly MageItemDef[] Items =
        {
            // The tome that awakens a player as a mage.
            new MageItemDef
            {
                // The tome sets no Tier, School or StationLevel, so those keep whatever defaults
                // MageItemDef gives them. Its recipe uses the same comma-separated name:amount
                // format as every other item.
                Id = IdPrefix + "Tome", Kind = ItemKind.Tome, Name = "Mage Tome",
                Description = "Frozen runes of the old mages. Read it to awaken as a Mage: "
                            + "you gain a pool of mana (eitr) that grows with every boss you "
                            + "defeat, and learn to craft and wield mage staffs.",
                Station = Workbench, DefaultRecipe = "DeerHide:2,Resin:5,Dandelion:3",
            },

            // ------------------------------------------------------ Meadows
            Staff("FrostStaff", "Frost Staff", 0, Frost, Workbench, 1,
                "Wood:10,DeerHide:4,TrophyDeer:1",
                "An apprentice's staff that hurls shards of ice, chilling whatever they hit."),

            // ------------------------------------------------------ Black Forest
            Staff("GlacialStaff", "Glacial Staff", 1, Frost, Forge, 1,
                "RoundLog:10,Bronze:6,GreydwarfEye:10,TrophyGreydwarfShaman:1",
                "Bronze-bound and bitterly cold. Its shards bite deeper than the apprentice's staff."),

            // ------------------------------------------------------ Swamp
            Staff("EmberStaff", "Ember Staff", 2, Fire, Forge, 2,
                "ElderBark:10,Iron:8,SurtlingCore:4,TrophyDraugr:1",
                "A surtling's heart smoulders in its tip. Hurls balls of fire that burst on impact."),

            // ------------------------------------------------------ Mountain
            Staff("BlazeStaff", "Blaze Staff", 3, Fire, Forge, 3,
                "ElderBark:10,Silver:10,Obsidian:6,SurtlingCore:6,TrophyCultist:1",
                "Taken from the fire cults of the mountain caves. Its fireballs burn hot enough to melt frost."),

            // ------------------------------------------------------ Plains
            Staff("ArcaneStaff", "Arcane Staff", 4, Arcane, Forge, 4,
                "FineWood:10,BlackMetal:10,LinenThread:6,TrophyGoblinShaman:1",
                "Fuling shamans guarded this secret: raw magic, shaped into a bolt of lightning and spirit."),

            // ------------------------------------------------------ Mistlands (Galdr table)
            Staff("RimeStaff", "Rime Staff", 5, Frost, GaldrTable, 1,
                "YggdrasilWood:20,FreezeGland:4,Eitr:16",
                "Frost magic refined with eitr. Unleashes a storm of ice shards."),
            Staff("InfernoStaff", "Inferno Staff", 5, Fire, GaldrTable, 1,
                "YggdrasilWood:20,SurtlingCore:4,Eitr:16",
                "Fire magic refined with eitr. Its fireballs level anything caught in the blast."),
            Staff("MistruneStaff", "Mistrune Staff", 5, Arcane, GaldrTable, 1,
                "YggdrasilWood:20,BlackCore:2,Eitr:16",
                "Dvergr runes channel arcane bolts of lightning and spirit."),

            // ------------------------------------------------------ Ashlands
            Staff("HoarfrostStaff", "Hoarfrost Staff", 6, Frost, GaldrTable, 2,
                "Blackwood:10,FlametalNew:4,CelestialFeather:3,FreezeGland:6",
                "Cold that even the Ashlands cannot thaw."),
            Staff("SurtrStaff", "Surtr's Staff", 6, Fire, GaldrTable, 2,
                "Blackwood:10,FlametalNew:4,CelestialFeather:3,MoltenCore:2",
                "Forged in flametal, burning with the fury of the fire giant."),
            Staff("StormStaff", "Stormcaller Staff", 6, Arcane, GaldrTable, 2,
                "Blackwood:10,FlametalNew:4,CelestialFeather:3,TrophyCharredMage:1",
                "Arcane lightning wrested from the charred warlocks."),

            // ------------------------------------------------------ Deep North (Frostwood reqs)
            Staff("JotunStaff", "Jotun Frost Staff", 7, Frost, GaldrTable, 3,
                "Frostwood:10,Gold:10,NornThread:5,Ice:10",
                "The deep cold of the north, bound in gold."),
            Staff("MuspelStaff", "Muspel Staff", 7, Fire, GaldrTable, 3,
                "Frostwood:10,Gold:10,NornThread:5,MoltenCore:4",
                "A fire that burns even in the endless northern winter."),
            Staff("NornStaff", "Norn Staff", 7, Arcane, GaldrTable, 3,
                "Frostwood:10,Gold:10,NornThread:5,TrophyJotunWitch:1",
                "Spun from the threads of fate. The mightiest arcane bolt a mage can cast."),

            // ------------------------------------------------ cocktails (refill mana)
            Cocktail("BerryCocktail", "Meadow Berry Cocktail", 0, Workbench,
                "Raspberry:6,Dandelion:2", 40f,
                "Crushed raspberries and a sprig of dandelion. Tart, sweet, and it refills a mage's mana at once."),
            Cocktail("BlueberryCocktail", "Blueberry Cocktail", 1, Cauldron,
                "Blueberries:6,Thistle:2", 70f,
                "Blueberries muddled with thistle. The glow of the forest restores more mana."),
            Cocktail("CloudberryCocktail", "Cloudberry Cocktail", 4, Cauldron,
                "Cloudberry:6,Barley:2", 110f,
                "Golden cloudberries over barley. A mage's favourite on the plains."),

            // ------------------------------------------------ armour sets
            // Each complete set adds to Elemental Magic.
            Armor(ArmorSlot.Hood, 0, "DeerHide:4,Dandelion:3",
                "A soft deer-hide hood, stitched with meadow flowers."),
            Armor(ArmorSlot.Robe, 0, "DeerHide:6,LeatherScraps:4,Resin:5",
                "Every mage starts somewhere. This is where."),
            Armor(ArmorSlot.Trousers, 0, "DeerHide:5,LeatherScraps:4",
                "Plain, warm, and light enough to run in."),

            Armor(ArmorSlot.Hood, 1, "TrollHide:3,GreydwarfEye:6",
                "Troll hide lined with moss. The greydwarves' eyes still glow faintly."),
            Armor(ArmorSlot.Robe, 1, "TrollHide:5,GreydwarfEye:10,Bronze:2",
                "A heavy forest robe fastened with bronze."),
            Armor(ArmorSlot.Trousers, 1, "TrollHide:4,GreydwarfEye:8",
                "Mossy leggings that muffle a mage's steps."),

            Armor(ArmorSlot.Hood, 2, "Guck:8,Root:4,LeatherScraps:4",
                "Root-woven and soaked in guck. The swamp's poison slides off it.", HitData.DamageType.Poison),
            Armor(ArmorSlot.Robe, 2, "Guck:10,Bloodbag:6,Iron:4",
                "Iron-clasped robes stained dark with the swamp."),
            Armor(ArmorSlot.Trousers, 2, "Guck:8,Bloodbag:4,Iron:2",
                "Waterproofed with guck, at a price to the nose."),

            Armor(ArmorSlot.Hood, 3, "WolfPelt:3,FreezeGland:3,Silver:2",
                "A wolf-pelt hood with a silver circlet."),
            Armor(ArmorSlot.Robe, 3, "WolfPelt:5,WolfHairBundle:10,Silver:6,FreezeGland:4",
                "Lined with freeze glands, it keeps the mountain's cold out.", HitData.DamageType.Frost),
            Armor(ArmorSlot.Trousers, 3, "WolfPelt:4,WolfHairBundle:8,Silver:4",
                "Thick wolf fur, bound with silver thread."),

            Armor(ArmorSlot.Hood, 4, "LinenThread:12,Feathers:4,BlackMetal:2",
                "A sun-bleached linen hood with a black metal brow."),
            Armor(ArmorSlot.Robe, 4, "LinenThread:20,LoxPelt:3,BlackMetal:4",
                "Fine linen over lox pelt. The robe of a seasoned mage."),
            Armor(ArmorSlot.Trousers, 4, "LinenThread:16,LoxPelt:2,BlackMetal:3",
                "Linen and lox, made for long marches across the plains."),
        };

        /// <summary>
        /// Builds the id of a whole armour set from its tier, e.g. tier 2 gives
        /// "FrostMage_Set_Mirewitch". This id has no "Set_" counterpart among the per-piece ids
        /// made by Armor. The tier must be 0 to 4 or the array lookup throws.
        /// </summary>
        internal static string ArmorSetId(int tier)
        {
            return IdPrefix + "Set_" + ArmorSetNames[tier];
        }

        /// <summary>
        /// Staff tier indexes Biomes, so it must be 0 to 7. Level is the required station level,
        /// which grows from 1 within each station's run of tiers.
        /// </summary>
        private static MageItemDef Staff(string key, string name, int tier, School school,
                                         string station, int level, string recipe, string flavour)
        {
            // The description appends the school name and biome to the flavour text, e.g. tier 0
            // Frost reads "... Frost magic (Meadows). Spends mana (eitr) with every cast."
            return new MageItemDef
            {
                Id = IdPrefix + key, Kind = ItemKind.Staff, Name = name, Tier = tier,
                School = school, Station = station, StationLevel = level,
                DefaultRecipe = recipe,
                Description = flavour + " " + school.Name + " magic (" + Biomes[tier]
                            + "). Spends mana (eitr) with every cast.",
            };
        }

        /// <summary>
        /// The mana argument is stored as given: 40, 70 and 110 for tiers 0, 1 and 4. Unlike staffs
        /// and armour, the description is the flavour text alone.
        /// </summary>
        private static MageItemDef Cocktail(string key, string name, int tier, string station,
                                            string recipe, float mana, string flavour)
        {
            // No StationLevel is set, so cocktails keep MageItemDef's default for it.
            return new MageItemDef
            {
                Id = IdPrefix + key, Kind = ItemKind.Cocktail, Name = name, Tier = tier,
                Station = station, DefaultRecipe = recipe, Mana = mana, Description = flavour,
            };
        }

        /// <summary>
        /// Resistance defaults to the enum's zero value, which this method treats as "no
        /// resistance"; only the tier 2 hood and tier 3 robe pass one.
        /// </summary>
        private static MageItemDef Armor(ArmorSlot slot, int tier, string recipe,
                                         string flavour,
                                         HitData.DamageType resistance = default(HitData.DamageType))
        {
            // The tier picks the set name here and indexes TierArmor, TierSetEitrRegen,
            // TierSetBonus and Biomes below, so it is bound by the shortest table, 0 to 4.
            string tierName = ArmorSetNames[tier];
            // The hood takes 20% of the set's regeneration and any other slot 40%, so hood, robe
            // and trousers together add up to the whole set value.
            float perPiece = slot == ArmorSlot.Hood ? 0.20f : 0.40f;
            // Rounded to two places so the stored value matches the percentage in the description;
            // tier 2 hood gives 0.55 × 0.20 = 0.11, shown as "+11%". Math.Round on a midpoint
            // rounds to even by default.
            float regen = (float)Math.Round(TierSetEitrRegen[tier] * perPiece, 2);
            // The switch below assigns this on every path, with default covering the trousers and
            // any other slot.
            string source;
            // Each slot is tied to one existing game item name through ArmorSource.
            switch (slot)
            {
                // Hood pieces of all five tiers share this one name.
                case ArmorSlot.Hood:     source = "HelmetMage"; break;
                // Robe pieces of all five tiers share this one name.
                case ArmorSlot.Robe:     source = "ArmorMageChest"; break;
                // Any slot other than hood or robe lands here.
                default:                 source = "ArmorMageLegs"; break;
            }

            // The enum name is lower-cased into the sentence, so Poison becomes " Resistant to
            // poison."; with no resistance the clause is empty and adds nothing.
            string resist = resistance == default(HitData.DamageType) ? ""
                          : " Resistant to " + resistance.ToString().ToLowerInvariant() + ".";
            // The Id has no separator between set name and slot, e.g. tier 2 hood gives
            // "FrostMage_MirewitchHood" and the Name "Mirewitch Hood". Every piece is made at the
            // workbench at level 2 whatever its tier. The "0" format prints the regeneration as a
            // whole percent, so 0.34 becomes "34".
            return new MageItemDef
            {
                Id = IdPrefix + tierName + slot.ToString(), Kind = ItemKind.Armor,
                Name = tierName + " " + slot.ToString(), Tier = tier,
                Station = Workbench, StationLevel = 2, DefaultRecipe = recipe,
                ArmorSource = source, Armor = TierArmor[tier], EitrRegen = regen,
                Resistance = resistance,
                Description = flavour + " Mage armour (" + Biomes[tier] + "): +"
                            + (regen * 100).ToString("0") + "% eitr regeneration."
                            + resist + " "
                            + "Wear the " + tierName + " hood, robe and trousers together for +"
                            + TierSetBonus[tier] + " Elemental Magic.",
            };
        }
    }
}
