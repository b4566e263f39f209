/*
 * Tests the Mage add-on end to end: items and recipes registered at world load, becoming a Mage
 * from the tome, eitr-based mana, staff attacks and their costs, the mana shield, cocktails,
 * armour stats and recolouring, and recipes edited in config. A module initializer paints the
 * vanilla mage armour textures in a red and blue checker before any test runs, so the recolouring
 * checks can tell which pixels changed. Helpers give items straight into the player's inventory,
 * consume or equip them, and press an attack for one frame before waiting a second. Reload quits
 * and restarts the world, which some settings need before they apply.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class MageTests : GameTest
    {
        /// <summary>
        /// Painted alternately into every texture, red at even indices and blue at odd ones. Blue's
        /// alpha of 128 lets Recoloured confirm those pixels were left alone.
        /// </summary>
        private static readonly Color32 Red = new Color32(200, 40, 40, 255);
        private static readonly Color32 Blue = new Color32(40, 60, 200, 128);
        /// <summary>
        /// Keys of the fourteen staffs; the registration test expects one info log line for each.
        /// </summary>
        private static readonly string[] Staffs =
        {
            "FrostStaff", "GlacialStaff", "EmberStaff", "BlazeStaff", "ArcaneStaff", "RimeStaff", "InfernoStaff",
            "MistruneStaff", "HoarfrostStaff", "SurtrStaff", "StormStaff", "JotunStaff", "MuspelStaff", "NornStaff"
        };

        /// <summary>
        /// The mod builds and recolours its armour once per process, so the vanilla mage armour's
        /// blank art gets red and blue pixels before any world loads.
        /// </summary>
        [ModuleInitializer]
        internal static void PaintVanillaMageArmour()
        {
            // Gathers every material on the prefab's renderers, inactive ones included, plus the
            // worn armour material. From these it takes the main, chest and legs textures, then
            // the first icon, and OfType drops nulls and non-Texture2D entries.
            foreach (string name in new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" })
            {
                GameObject prefab = VanillaPrefabs.Get(name);
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                var materials = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Append(shared.m_armorMaterial);
                var textures = materials.Where(m => m != null).SelectMany(m => new[] { "_MainTex", "_ChestTex", "_LegsTex" }.Select(m.GetTexture));
                foreach (Texture2D texture in textures.Append(shared.m_icons[0].texture).OfType<Texture2D>())
                {
                    // Index i is Red when even and Blue when odd, so pixel 0 is red and pixel 1
                    // blue. Without Apply, only the CPU-side pixels that GetPixels32 reads are
                    // changed.
                    texture.SetPixels32(Enumerable.Range(0, texture.width * texture.height).Select(i => i % 2 == 0 ? Red : Blue).ToArray());
                }
            }
        }

        /// <summary>
        /// Item prefabs are named 'FrostMage_' + key; stat tests read the shared data.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string key) => ObjectDB.instance.GetItemPrefab("FrostMage_" + key).GetComponent<ItemDrop>().m_itemData.m_shared;

        private static Recipe RecipeOf(string key) => ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_FrostMage_" + key);

        /// <summary>
        /// Returns the stack found in the inventory with the same shared data rather than the
        /// clone, so later stack checks see what the inventory holds.
        /// </summary>
        private ItemDrop.ItemData Give(string name, int amount = 1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            Player.GetInventory().AddItem(item);
            return Player.GetInventory().GetAllItems().Find(i => i.m_shared == item.m_shared);
        }

        private bool Consume(ItemDrop.ItemData item) => Player.ConsumeItem(Player.GetInventory(), item);

        /// <summary>
        /// The tome must be accepted, or the test fails here.
        /// </summary>
        private void Awaken() => Assert.True(Consume(Give("FrostMage_Tome")));

        private void Hold(string key) => Player.EquipItem(Give("FrostMage_" + key));

        /// <summary>Presses the attack or secondary attack button for a frame, then waits for the attack to end.</summary>
        private void Attack(bool secondary, bool crouch = false)
        {
            // The primary flag is !secondary and the secondary has its own slot; crouch is only
            // set for the crouched secondary that casts the mana shield.
            Player.SetControls(Vector3.zero, !secondary, false, secondary, false, false, false, false, crouch, false, false, false);
            Seconds(1f);
        }

        private static Character Spawn(string name, float x)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(name), new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        }

        private void Reload()
        {
            Game.Quit();
            Start();
        }

        [Fact]
        public void WorldLoadRegistersEveryMageItemWithItsRecipe()
        {
            Start();

            string[] ids = Game.World.GetComponent<ObjectDB>().m_items.Select(i => i.name).Where(n => n.StartsWith("FrostMage_")).ToArray();
            // Substring(10) strips 'FrostMage_' to get the recipe key; all 33 items need a prefab
            // and a matching recipe.
            Assert.Equal(33, ids.Length);
            Assert.All(ids, id => Assert.NotNull(ZNetScene.instance.GetPrefab(id)));
            Assert.All(ids, id => Assert.NotNull(RecipeOf(id.Substring(10))));
            Assert.Equal(33, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith("Recipe_FrostMage_")));
            Assert.Equal("$piece_workbench", RecipeOf("Tome").m_craftingStation.m_name);
            Assert.Equal(new[] { "DeerHide:2", "Resin:5", "Dandelion:3" }, RecipeOf("Tome").m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Equal("$piece_forge", RecipeOf("EmberStaff").m_craftingStation.m_name);
            Assert.Equal(2, RecipeOf("EmberStaff").m_minStationLevel);
            Assert.Equal("$piece_magetable", RecipeOf("NornStaff").m_craftingStation.m_name);
            Assert.Equal("$piece_cauldron", RecipeOf("CloudberryCocktail").m_craftingStation.m_name);
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("FrostMage_ManaShield".GetStableHashCode()));
            // Each staff must be logged exactly once at Info level.
            Assert.All(Staffs, key => Assert.Equal(1, Output.Count(l => l.Contains("[Info   :JalveVio.Mage] " + Shared(key).m_name + " ("))));
            Assert.True(Logged("Mage mana grows with 1 bosses: defeated_eikthyr."));
        }

        [Fact]
        public void ReadingTheTomeAwakensAMageOnlyOnce()
        {
            Start();
            ItemDrop.ItemData tomes = Give("FrostMage_Tome", 2);

            Assert.True(Consume(tomes));
            Assert.Equal("You have awakened as a Mage! (50 mana)", LastMessage);
            Assert.Equal(50f, Player.GetMaxEitr());
            Assert.Equal(50f, Player.GetEitr());

            // A second read is refused and the stack stays at 1.
            Assert.False(Consume(tomes));
            Assert.Equal("You are already a Mage.", LastMessage);
            Assert.Equal(1, tomes.m_stack);
        }

        [Fact]
        public void MageManaIsFoodEitrPlusBaseManaPlusBossesDefeated()
        {
            Start();
            Assert.True(Consume(Give("MushroomMagecap")));
            // The mushroom alone gives 25; reading the tome adds 50 for 75.
            Assert.Equal(25f, Player.GetMaxEitr());

            Awaken();
            Assert.Equal(75f, Player.GetMaxEitr());

            var hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            // 1000 blunt kills the 500-health boss, and a frame later max mana rises by 20 to 95.
            Spawn("Eikthyr", 3f).Damage(hit);
            Frames(1);
            Assert.Equal(95f, Player.GetMaxEitr());
        }

        [Fact]
        public void StaffAndArmourRecipesWaitForTheMageClass()
        {
            Start();
            Give("Wood", 10);
            Give("DeerHide", 4);
            Give("TrophyDeer");
            var recipes = new System.Collections.Generic.List<Recipe>();
            InventoryGui.instance.OnSelectedRecipe(RecipeOf("FrostStaff"));

            Player.GetAvailableRecipes(ref recipes);
            // Without the class, pressing craft with the Frost Staff selected makes nothing; after
            // the tome it makes one.
            InventoryGui.instance.OnCraftPressed();
            Assert.Contains(RecipeOf("Tome"), recipes);
            Assert.Contains(RecipeOf("BerryCocktail"), recipes);
            Assert.DoesNotContain(RecipeOf("FrostStaff"), recipes);
            Assert.DoesNotContain(RecipeOf("ApprenticeHood"), recipes);
            Assert.Equal(0, Player.GetInventory().CountItems("Frost Staff"));

            Awaken();
            Player.GetAvailableRecipes(ref recipes);
            InventoryGui.instance.OnCraftPressed();
            Assert.Contains(RecipeOf("FrostStaff"), recipes);
            Assert.Contains(RecipeOf("ApprenticeHood"), recipes);
            Assert.Equal(1, Player.GetInventory().CountItems("Frost Staff"));
        }

        [Fact]
        public void OnlyAMageCanAttackWithAMageStaff()
        {
            Start();
            Assert.True(Consume(Give("MushroomMagecap")));
            Hold("FrostStaff");
            const string refusal = "Only a Mage can use this staff. Read a Mage Tome first.";

            Attack(false);
            Attack(false);
            // The second attack a second later adds no second refusal, but one after a further 1.5
            // s does, and mana stays at 25.
            Assert.Equal(1, MessageHud.instance.m_messages.Count(m => m == refusal));
            Seconds(1.5f);
            Hold("ArcaneStaff");
            Attack(false);
            Assert.Equal(2, MessageHud.instance.m_messages.Count(m => m == refusal));
            Assert.Equal(25f, Player.GetEitr());

            Awaken();
            Attack(false);
            // One primary attack costs 12 × 0.87.
            Assert.Equal(75f - 12f * 0.87f, Player.GetEitr(), 3);
        }

        [Fact]
        public void StaffsScaleByTierAndMultipliersWithoutCompounding()
        {
            Start();
            Assert.Equal(60f * 0.17f, Shared("FrostStaff").m_damages.m_frost, 3);
            Assert.Equal(40f * 0.17f, Shared("FrostStaff").m_damages.m_pierce, 3);
            Assert.Equal(5f * 0.33f, Shared("FrostStaff").m_attack.m_attackEitr, 3);
            Assert.Equal(100f * 0.46f, Shared("EmberStaff").m_damages.m_fire, 3);
            Assert.Equal(30f * 0.60f, Shared("EmberStaff").m_attack.m_attackEitr, 3);
            HitData.DamageTypes arcane = Shared("ArcaneStaff").m_damages;
            // Arcane damage is 120 × 0.79 / 1.45, split 60% lightning and 40% spirit.
            Assert.Equal(120f * 0.79f / 1.45f * 0.6f, arcane.m_lightning, 3);
            Assert.Equal(120f * 0.79f / 1.45f * 0.4f, arcane.m_spirit, 3);
            Assert.Equal(arcane.m_lightning + arcane.m_spirit, arcane.GetTotalDamage(), 3);

            Setting<float>("Mage - Spells", "DamageMultiplier").Value = 2f;
            Setting<float>("Mage - Spells", "ManaCostMultiplier").Value = 0.5f;
            // Multipliers don't change loaded items; after two reloads frost is base × 2, not × 4,
            // so they never compound.
            Assert.Equal(60f * 0.17f, Shared("FrostStaff").m_damages.m_frost, 3);
            Reload();
            Reload();
            Assert.Equal(60f * 0.17f * 2f, Shared("FrostStaff").m_damages.m_frost, 3);
            Assert.Equal(5f * 0.33f * 0.5f, Shared("FrostStaff").m_attack.m_attackEitr, 3);
            Assert.Equal(120f * 0.79f / 1.45f * 0.6f * 2f, Shared("ArcaneStaff").m_damages.m_lightning, 3);
        }

        [Fact]
        public void FrostNovaHitsOnlyEnemiesWithinItsRadius()
        {
            Start();
            Awaken();
            Hold("FrostStaff");
            Character near = Spawn("Eikthyr", 3f), behind = Spawn("Eikthyr", -5f), far = Spawn("Eikthyr", 7f), friend = Spawn("Player", -3f);

            Attack(true);
            // The nova costs 5 × 0.33 × 8. Enemies 3 m ahead and 5 m behind take between 40% and
            // all of 17 × 4, the one at 7 m is untouched, and so is the other player.
            Assert.Equal(50f - 5f * 0.33f * 8f, Player.GetEitr(), 3);
            Assert.InRange(500f - near.GetHealth(), 17f * 4f * 0.4f, 17f * 4f);
            Assert.InRange(500f - behind.GetHealth(), 17f * 4f * 0.4f, 17f * 4f);
            Assert.Equal(500f, far.GetHealth());
            Assert.Equal(25f, friend.GetHealth());
            Assert.Equal(1f, Player.GetSkillLevel(Skills.SkillType.ElementalMagic));

            float health = near.GetHealth();
            // 5 mana is below the 13.2 cost, so the nova neither fires nor spends.
            Player.UseEitr(Player.GetEitr() - 5f);
            Attack(true);
            Assert.Equal(5f, Player.GetEitr());
            Assert.Equal(health, near.GetHealth());
        }

        [Fact]
        public void ManaShieldTakesDamageOnManaUntilItShatters()
        {
            Start();
            Awaken();
            Hold("FrostStaff");
            Attack(true, crouch: true);
            // A crouched secondary costs 30 × 0.33 and puts the shield on.
            Assert.Equal(50f - 30f * 0.33f, Player.GetEitr(), 3);
            Assert.NotNull(Player.GetSEMan().GetStatusEffect("FrostMage_ManaShield".GetStableHashCode()));
            Assert.Equal("staff_nova", Shared("FrostStaff").m_secondaryAttack.m_attackAnimation);

            Hold("EmberStaff");
            Attack(true);
            float mana = 50f - 30f * 0.33f - 30f * 0.60f;
            Assert.Equal(mana, Player.GetEitr(), 3);
            var shield = (JalveVio.Mage.SE_ManaShield)Player.GetSEMan().GetStatusEffect("FrostMage_ManaShield".GetStableHashCode());
            // The Ember Staff's secondary costs 30 × 0.60 and leaves the shield at 60 s.
            Assert.Equal(60f, shield.m_ttl);
            Assert.Contains("Each point of mana absorbs <color=orange>3.1</color> damage.", shield.GetTooltipString());

            // 2 × (1 + 4/7) ≈ 3.14 damage per mana, shown rounded as 3.1.
            float perMana = 2f * (1f + 2f * 2f / 7f);
            // 30 blunt is fully absorbed: health stays 25 and mana drops by about 9.55.
            Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
            Assert.Equal(25f, Player.GetHealth());
            Assert.Equal(mana - 30f / perMana, Player.GetEitr(), 3);

            float absorbed = Player.GetEitr() * perMana;
            // 50 blunt outlasts the remaining mana, so the excess hits health, the shield
            // shatters, and it is removed a frame later.
            Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f } });
            Assert.Equal(0f, Player.GetEitr());
            Assert.Equal(25f - (50f - absorbed), Player.GetHealth(), 3);
            Assert.Equal("Your Mana Shield shattered", LastMessage);
            Frames(1);
            Assert.Null(Player.GetSEMan().GetStatusEffect("FrostMage_ManaShield".GetStableHashCode()));
        }

        [Fact]
        public void CocktailsRestoreManaWithTheirCooldown()
        {
            // Written before Start, so the cocktails load with half mana and a 10 s cooldown.
            WriteConfig("[Mage - Cocktails]\nManaMultiplier = 0.5\nCooldownSeconds = 10\n");
            Start();
            ItemDrop.ItemData berry = Give("FrostMage_BerryCocktail");
            ItemDrop.ItemData blueberry = Give("FrostMage_BlueberryCocktail", 2);

            // With no mana pool the cocktail is refused and kept.
            Assert.False(Consume(berry));
            Assert.Equal("You have no mana to restore. Read a Mage Tome first.", LastMessage);
            Assert.Equal(1, berry.m_stack);

            Awaken();
            Player.UseEitr(50f);
            Assert.True(Consume(berry));
            // 40 × 0.5 = 20 mana. The blueberry is refused within the 10 s cooldown, then gives 70
            // × 0.5 = 35 once it passes.
            Assert.Equal(40f * 0.5f, Player.GetEitr());
            Assert.False(Consume(blueberry));
            Assert.Equal("You can't consume that yet.", LastMessage);
            Seconds(10.5f);
            Player.UseEitr(50f);
            Assert.True(Consume(blueberry));
            Assert.Equal(70f * 0.5f, Player.GetEitr());
        }

        [Fact]
        public void MageArmourHasItsStatsSetBonusAndLook()
        {
            Start();
            Assert.Equal(2f, Shared("ApprenticeHood").m_armor);
            Assert.Equal(0.05f, Shared("ApprenticeHood").m_eitrRegenModifier);
            Assert.Equal(13f, Shared("SunweaveRobe").m_armor);
            Assert.Equal(0.34f, Shared("SunweaveRobe").m_eitrRegenModifier);
            Assert.Empty(Shared("ApprenticeRobe").m_damageModifiers);
            Assert.Equal(HitData.DamageType.Poison, Shared("MirewitchHood").m_damageModifiers.Single().m_type);
            Assert.Equal(HitData.DamageType.Frost, Shared("FrostboundRobe").m_damageModifiers.Single().m_type);
            Assert.Equal(HitData.DamageModifier.Resistant, Shared("FrostboundRobe").m_damageModifiers.Single().m_modifier);

            Hold("ApprenticeHood");
            Hold("ApprenticeRobe");
            Assert.Equal(0f, Player.GetSkillLevel(Skills.SkillType.ElementalMagic));
            Hold("ApprenticeTrousers");
            // The 5-level set bonus needs all three apprentice pieces; swapping in a Mirewitch
            // hood removes it.
            Assert.Equal(5f, Player.GetSkillLevel(Skills.SkillType.ElementalMagic));
            Hold("MirewitchHood");
            Assert.Equal(0f, Player.GetSkillLevel(Skills.SkillType.ElementalMagic));

            Color32[] hood = Recoloured(ObjectDB.instance.GetItemPrefab("FrostMage_ApprenticeHood").GetComponentInChildren<Renderer>(true).sharedMaterial.GetTexture("_MainTex"));
            Color32[] robe = Recoloured(Shared("ApprenticeRobe").m_armorMaterial.GetTexture("_ChestTex"));
            Recoloured(Shared("ApprenticeTrousers").m_armorMaterial.GetTexture("_LegsTex"));
            Recoloured(Shared("ApprenticeHood").m_icons[0].texture);
            // Hood and robe of one set share a colour, while the Sunweave hood differs.
            Assert.Equal(hood[0], robe[0]);
            Assert.NotEqual(hood[0], Recoloured(Shared("SunweaveHood").m_icons[0].texture)[0]);
        }

        /// <summary>The red pixels take the set's colour; the blue ones stay as they are.</summary>
        private static Color32[] Recoloured(Texture texture)
        {
            // The cast throws if the texture isn't a Texture2D. Pixel 0 must have moved off Red at
            // full alpha, while pixel 1 must still be Blue.
            Color32[] pixels = ((Texture2D)texture).GetPixels32();
            Assert.NotEqual(Red, pixels[0]);
            Assert.Equal(255, pixels[0].a);
            Assert.Equal(Blue, pixels[1]);
            return pixels;
        }

        [Fact]
        public void EditedRecipesApplyAtTheNextWorldLoad()
        {
            Start();
            // Entries are item:amount[:perLevel]; unknown items and bad amounts are dropped, and a
            // recipe with none left is removed. Nothing changes until the next load, so three
            // requirements remain for now.
            Setting<string>("Mage - Recipes", "FrostStaff").Value = "Wood:5:2,Nope:1,DeerHide:x";
            Setting<string>("Mage - Recipes", "GlacialStaff").Value = "Nope:1";
            Assert.Equal(3, RecipeOf("FrostStaff").m_resources.Length);

            Reload();
            Piece.Requirement wood = RecipeOf("FrostStaff").m_resources.Single();
            Assert.Equal(("Wood", 5, 2), (wood.m_resItem.name, wood.m_amount, wood.m_amountPerLevel));
            Assert.True(Logged("Ingredient 'Nope' for Frost Staff is not an item this game knows; it is ignored."));
            Assert.True(Logged("Ingredient 'DeerHide:x' for Frost Staff has an invalid amount; it is ignored."));
            Assert.Null(RecipeOf("GlacialStaff"));
            Assert.True(Logged("The recipe for Glacial Staff has no valid ingredients, so it cannot be crafted."));
        }
    }
}
