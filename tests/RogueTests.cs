/*
 * Exercises the Rogue class in a live session. This covers crafting and consuming the Shadowstone,
 * the class status effect that follows settings, five dagger tiers with stats, recoloured art and
 * recipes, and the lock that keeps daggers from non-Rogues. It also covers the Shadowstep
 * secondary attack and the Rogue's sneak-attack bonus. BecomeRogue, Boar, Swing and SneakAttack
 * give every test the same steps: consume a stone, place boars facing the origin, press one attack
 * button, and collect the single damage event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class RogueTests : GameTest
    {
        private const string Stone = "ValneToRogue_Shadowstone";

        /// <summary>Id, pierce, spirit, stamina, station, level, recipe and the handle's new hue.</summary>
        private static readonly (string id, float damage, float spirit, float stamina, string station, int level, string recipe, float hue)[] Daggers =
        {
            ("FlintFangs", 7f, 0f, 12f, "$piece_workbench", 2, "Wood:4:2,Flint:10:5,LeatherScraps:4:2", 28f),
            ("BronzeFangs", 14f, 0f, 18f, "$piece_forge", 1, "Wood:4:2,Bronze:8:4,DeerHide:4:2", 20f),
            ("IronFangs", 20f, 0f, 24f, "$piece_forge", 2, "Iron:3:1", 355f),
            ("SilverFangs", 26f, 10f, 30f, "$piece_forge", 3, "ElderBark:4:2,Silver:12:6,WolfPelt:2:1", 205f),
            ("BlackmetalFangs", 34f, 0f, 36f, "$piece_forge", 4, "FineWood:4:2,BlackMetal:12:6,LinenThread:6:3", 44f)
        };

        /// <summary>
        /// The daggers are built from Skoll and Hati in the first world of the process, so its
        /// blank placeholder art gets a green handle half and an orange blade half before any.
        /// </summary>
        [ModuleInitializer]
        internal static void PaintSkollAndHati()
        {
            // ModuleInitializer runs once when the test assembly loads, before any test.
            ItemDrop knife = VanillaPrefabs.Get("KnifeSkollAndHati").GetComponent<ItemDrop>();
            var model = (Texture2D)knife.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetTexture("_MainTex");
            foreach (Texture2D texture in new[] { model, knife.m_itemData.m_shared.m_icons[0].texture })
            {
                // i % width is the pixel's column, so on a 64-pixel-wide texture columns 0–31 turn
                // green and 32–63 orange; pixel 0, which HandleHue reads, is always on the green
                // half.
                texture.SetPixels32(Enumerable.Range(0, texture.width * texture.height)
                    .Select(i => i % texture.width < texture.width / 2 ? new Color32(60, 160, 70, 255) : new Color32(200, 110, 40, 255)).ToArray());
            }
        }

        [Fact]
        public void ShadowstoneIsCraftedAtTheWorkbenchFromItsRecipeEntry()
        {
            // A missing per-level count comes out as 1: "LeatherScraps:2" is expected back as
            // "LeatherScraps:2:1".
            WriteConfig("[Rogue - Recipes]\nShadowstone = LeatherScraps:2,Flint:1\n");
            Start();

            // The stone must be the same prefab object in both ObjectDB and ZNetScene.
            Assert.Same(ObjectDB.instance.GetItemPrefab(Stone), ZNetScene.instance.GetPrefab(Stone));
            Recipe recipe = RecipeFor(Stone);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            Assert.Equal(1, recipe.m_minStationLevel);
            Assert.Equal("LeatherScraps:2:1,Flint:1:1", Ingredients(recipe));

            // Exactly the recipe's amounts are spawned, so crafting has to leave no Flint behind.
            Game.Type("spawn LeatherScraps 2 1 p");
            Game.Type("spawn Flint 1 1 p");
            InventoryGui.instance.OnSelectedRecipe(recipe);
            InventoryGui.instance.OnCraftPressed();
            ItemDrop.ItemData stone = Item(Stone);
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, stone.m_shared.m_itemType);
            Assert.Equal(1, stone.m_shared.m_maxStackSize);
            Assert.False(Player.GetInventory().HaveItem("Flint"));
        }

        [Fact]
        public void ShadowstoneRecipeWithoutAKnownIngredientIsLeftOut()
        {
            WriteConfig("[Rogue - Recipes]\nShadowstone = Nope:2\n");
            Start();

            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == Stone);
            Assert.True(Logged("Ingredient 'Nope' for Rogue's Shadowstone is not an item this game knows; it is ignored."));
            Assert.True(Logged("The recipe for Rogue's Shadowstone has no valid ingredients, so it cannot be crafted."));
        }

        [Fact]
        public void ConsumingTheShadowstoneMakesARogue()
        {
            Start();
            Game.Type("spawn " + Stone + " 1 1 p");

            // ConsumeItem returns true only once the stone has been used up.
            Assert.True(Player.ConsumeItem(Player.GetInventory(), Item(Stone)));

            Assert.Equal("Rogue", Player.m_customData["ValneTo.Rogue"]);
            Assert.Equal("You have become a Rogue!", LastMessage);
            // The class effect is looked up by the stable hash of its name.
            Assert.True(Player.GetSEMan().HaveStatusEffect("ValneToRogue_Class".GetStableHashCode()));
            Assert.True(Logged(" became a Rogue."));
            Assert.False(Player.GetInventory().HaveItem("Rogue's Shadowstone"));
        }

        [Fact]
        public void ARogueKeepsASecondShadowstone()
        {
            Start();
            BecomeRogue();
            Game.Type("spawn " + Stone + " 1 1 p");

            // A second stone is refused with false and a message, and stays in the inventory.
            Assert.False(Player.ConsumeItem(Player.GetInventory(), Item(Stone)));

            Assert.Equal("You are already a Rogue.", LastMessage);
            Assert.True(Player.GetInventory().HaveItem("Rogue's Shadowstone"));
        }

        [Fact]
        public void ARogueAlwaysCarriesTheClassEffectWithTheSettingsOfTheMoment()
        {
            Start();
            BecomeRogue();
            int effect = "ValneToRogue_Class".GetStableHashCode();

            Setting<float>("Rogue - Class", "KnifeDamageBonus").Value = 0.25f;
            Setting<float>("Rogue - Class", "SneakStaminaReduction").Value = 0.3f;
            Setting<float>("Rogue - Class", "StealthBonus").Value = 0.4f;
            // The ObjectDB template already shows 1.25, and the player's active instance must
            // carry the same values.
            Assert.Equal(1.25f, ((SE_Stats)ObjectDB.instance.GetStatusEffect(effect)).m_damageModifier);

            var rogue = (SE_Stats)Player.GetSEMan().GetStatusEffect(effect);
            Assert.Equal(Skills.SkillType.Knives, rogue.m_modifyAttackSkill);
            Assert.Equal(1.25f, rogue.m_damageModifier);
            // Reductions are stored as negative modifiers, and StealthBonus 0.4 sets both the
            // noise and stealth modifiers to -0.4.
            Assert.Equal(-0.3f, rogue.m_sneakStaminaUseModifier);
            Assert.Equal(-0.4f, rogue.m_noiseModifier);
            Assert.Equal(-0.4f, rogue.m_stealthModifier);
            Assert.Equal("Knives and daggers: +25% damage, +50% sneak attack damage", rogue.m_tooltip);
        }

        [Fact]
        public void FiveDaggersCarryTheirTierAndShadowstep()
        {
            WriteConfig("[Rogue - Recipes]\nIronFangs = Iron:3:1\n");
            Start();
            // A bare item named Upgrader2Weapon is registered and CopyOtherDB is run again. After
            // that, only IronFangs' recipe is expected to gain it, at 1 with none per level.
            var upgrader = new GameObject("Upgrader2Weapon");
            upgrader.AddComponent<ItemDrop>();
            ObjectDB.instance.m_items.Add(upgrader);
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);

            foreach (var dagger in Daggers)
            {
                string id = "ValneToRogue_" + dagger.id;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(id));
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(dagger.damage, shared.m_damages.m_pierce, 3);
                Assert.Equal(dagger.spirit, shared.m_damages.m_spirit, 3);
                Assert.Equal(dagger.stamina, shared.m_attack.m_attackStamina, 3);
                // The secondary attack is typed None but costs the same stamina as the primary.
                Assert.Equal(global::Attack.AttackType.None, shared.m_secondaryAttack.m_attackType);
                Assert.Equal(dagger.stamina, shared.m_secondaryAttack.m_attackStamina);
                Assert.Contains("Secondary attack: Shadowstep.", shared.m_description);
                var model = (Texture2D)prefab.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetTexture("_MainTex");
                // Within 1.5 degrees, checked on both the model texture and the icon.
                Assert.InRange(HandleHue(model), dagger.hue - 1.5f, dagger.hue + 1.5f);
                Assert.InRange(HandleHue(shared.m_icons[0].texture), dagger.hue - 1.5f, dagger.hue + 1.5f);

                Recipe recipe = RecipeFor(id);
                Assert.Equal(dagger.station, recipe.m_craftingStation.m_name);
                Assert.Equal(dagger.level, recipe.m_minStationLevel);
                Assert.Equal(dagger.recipe + (dagger.id == "IronFangs" ? ",Upgrader2Weapon:1:0" : ""), Ingredients(recipe));
            }
        }

        [Fact]
        public void DaggersAreLockedToRogues()
        {
            Start();
            var recipes = new List<Recipe>();
            Player.GetAvailableRecipes(ref recipes);
            // A non-Rogue sees no dagger recipes but does see the Shadowstone.
            Assert.DoesNotContain(recipes, r => r.m_item.name.EndsWith("Fangs"));
            Assert.Contains(recipes, r => r.m_item.name == Stone);

            Game.Type("spawn Wood 4 1 p");
            Game.Type("spawn Flint 10 1 p");
            Game.Type("spawn LeatherScraps 4 1 p");
            InventoryGui.instance.OnSelectedRecipe(RecipeFor("ValneToRogue_FlintFangs"));
            InventoryGui.instance.OnCraftPressed();
            // Even with every ingredient in hand, crafting the dagger yields nothing.
            Assert.False(Player.GetInventory().HaveItem("Flint Fangs"));

            Game.Type("spawn ValneToRogue_FlintFangs 1 1 e");
            Swing(false);
            // The swing starts no attack and explains why.
            Assert.False(Player.InAttack());
            Assert.Equal("Only a Rogue can fight with these. Use a Rogue's Shadowstone first.", LastMessage);
        }

        [Fact]
        public void DaggerLockFollowsItsSettingAndSparesVanillaKnives()
        {
            Start();
            Game.Type("spawn KnifeSkollAndHati 1 1 e");
            Swing(false);
            // The vanilla knife attacks normally for a non-Rogue.
            Assert.True(Player.InAttack());

            Setting<bool>("Rogue - Class", "DaggersRequireRogue").Value = false;
            var recipes = new List<Recipe>();
            Player.GetAvailableRecipes(ref recipes);
            Assert.Equal(5, recipes.Count(r => r.m_item.name.EndsWith("Fangs")));
            Game.Type("spawn ValneToRogue_IronFangs 1 1 e");
            Swing(false);
            Assert.True(Player.InAttack());
        }

        [Fact]
        public void ShadowstepLandsBehindTheEnemyAndStrikesIt()
        {
            Start();
            BecomeRogue();
            // Knife skill is raised to 100 before the Shadowstep.
            Player.RaiseSkill(Skills.SkillType.Knives, 100f);
            Game.Type("spawn ValneToRogue_IronFangs 1 1 e");
            Character boar = Boar(new Vector3(0f, 0f, 5f));
            boar.transform.localScale = Vector3.one * 2f;
            var dealt = new List<float>();
            boar.m_onDamaged += (damage, attacker) => dealt.Add(damage);

            Swing(true);

            // 0.9 m beyond the boar's radius of 0.5, doubled with its size.
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 6.9f), Player.transform.position) < 0.01f);
            // Facing -z means the player, now past the boar, looks back at it.
            Assert.True(Vector3.Distance(Vector3.back, Player.transform.forward) < 0.01f);
            Seconds(0.6f);
            // Iron Fangs' 20 pierce, 2.5 times, and the Rogue's knife bonus of 10%.
            Assert.Equal(55f, dealt.Single(), 3);
        }

        [Fact]
        public void ShadowstepPicksTheEnemyInSightNearestTheAim()
        {
            Start();
            BecomeRogue();
            Game.Type("spawn ValneToRogue_IronFangs 1 1 e");
            var wall = new GameObject("wall");
            // The wall spans x -0.45 to -0.15 at z 1, and the line from the origin to (-0.4, 2)
            // crosses z 1 at x -0.2, so that boar is hidden. The one at (1, 1.73) sits 30° off the
            // aim.
            wall.transform.position = new Vector3(-0.3f, 1f, 1f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.3f, 2f, 0.1f);
            Boar(new Vector3(0f, 0f, 9f));
            Boar(new Vector3(1f, 0f, 1.73f));
            Boar(new Vector3(-0.4f, 0f, 2f));

            Swing(true);

            // The boar straight ahead at 9 wins despite being farthest: 9 + 0.5 + 0.9 = 10.4.
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 10.4f), Player.transform.position) < 0.01f);
        }

        [Fact]
        public void ShadowstepWithNoEnemyInReachIsRefused()
        {
            Start();
            BecomeRogue();
            Game.Type("spawn ValneToRogue_IronFangs 1 1 e");
            Seconds(2f);
            // At 12 m the boar is out of reach, so nothing moves and no attack starts.
            Boar(new Vector3(0f, 0f, 12f));

            Swing(true);

            Assert.False(Player.InAttack());
            Assert.Equal(Vector3.zero, Player.transform.position);
            Assert.Equal("No enemy in reach to Shadowstep behind.", LastMessage);
        }

        [Fact]
        public void ARoguesSneakAttackHitsHarder()
        {
            Start();
            BecomeRogue();
            Setting<float>("Rogue - Class", "SneakAttackBonus").Value = 1f;

            // Skoll and Hati's 45 pierce with its backstab bonus of 10, doubled, plus 10% for knives.
            Assert.Equal(990f, SneakAttack(), 3);
        }

        [Fact]
        public void OnlyARoguesSneakAttackGetsTheBonus()
        {
            Start();

            // Without the class: 45 × 10 = 450.
            Assert.Equal(450f, SneakAttack(), 3);
        }

        private void BecomeRogue()
        {
            Game.Type("spawn " + Stone + " 1 1 p");
            Player.ConsumeItem(Player.GetInventory(), Item(Stone));
        }

        /// <summary>Stabs a boar that has not noticed anyone with Skoll and Hati; the damage dealt.</summary>
        private float SneakAttack()
        {
            Game.Type("spawn KnifeSkollAndHati 1 1 e");
            Character boar = Boar(new Vector3(0f, 0f, 1.5f));
            // A view range of zero keeps the boar from noticing anyone, so the stab counts as a
            // sneak attack.
            boar.GetComponent<BaseAI>().m_viewRange = 0f;
            var dealt = new List<float>();
            boar.m_onDamaged += (damage, attacker) => dealt.Add(damage);
            Swing(false);
            Seconds(0.6f);
            // Single throws unless the boar took exactly one hit.
            return dealt.Single();
        }

        private Character Boar(Vector3 position)
        {
            // Turned 180° about y, so each boar faces -z, toward the player at the origin.
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), position, Quaternion.Euler(0f, 180f, 0f));
            return boar.GetComponent<Character>();
        }

        private void Swing(bool secondary)
        {
            // Presses either the primary or the secondary attack, never both.
            Player.SetControls(Vector3.zero, !secondary, false, secondary, false, false, false, false, false, false, false, false);
        }

        /// <summary>
        /// First throws if no inventory item has that prefab name.
        /// </summary>
        private ItemDrop.ItemData Item(string id) => Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == id);

        /// <summary>
        /// Single throws on no recipe or on several, so each call also asserts exactly one.
        /// </summary>
        private static Recipe RecipeFor(string id) => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == id);

        private static string Ingredients(Recipe recipe)
        {
            // Each ingredient is written as name:amount:perLevel, joined with commas.
            return string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount + ":" + r.m_amountPerLevel));
        }

        /// <summary>The hue in degrees of the first pixel, on the handle half.</summary>
        private static float HandleHue(Texture2D texture)
        {
            // RGBToHSV gives hue in 0–1, so it is scaled to degrees.
            Color.RGBToHSV(texture.GetPixels32()[0], out float hue, out _, out _);
            return hue * 360f;
        }
    }
}
