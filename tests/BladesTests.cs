/*
 * Tests that start the plug-in in a hosted game and check the twinblade and greatsword items it
 * registers, the recipes it builds from the config file, how an equipped pair sits in the hands
 * and on the back, and the valneto_blades debug command. A module initializer first writes known
 * pixels into vanilla art, so each recoloured or composed texture can be checked pixel by pixel
 * against those inputs. Each test writes any settings, calls Start, drives the game through typed
 * console commands and frames, then reads ObjectDB, ZNetScene, the console buffer, the log or
 * files under Folder.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using JalveVio.Blades;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class BladesTests : GameTest
    {
        /// <summary>
        /// These colours are the only known pixels in the art: Steel and Brass fill pixels 0 and 1
        /// of Krom's texture and icon, and Red fills pixel 0 of each sword's icon.
        /// </summary>
        private static readonly Color32 Steel = new Color32(150, 150, 155, 255);
        private static readonly Color32 Brass = new Color32(220, 140, 60, 255);
        private static readonly Color32 Red = new Color32(200, 30, 30, 255);

        /// <summary>
        /// The blades are built once per process from the vanilla art, so the art gets its pixels
        /// before any world loads: steel and brass on Krom, one red corner on each sword's icon.
        /// </summary>
        [ModuleInitializer]
        internal static void PaintVanillaArt()
        {
            GameObject krom = VanillaPrefabs.Get("THSwordKrom");
            // The renderer search includes inactive children, and _MainTex is cast to Texture2D so
            // Paint can write it. The same two colours go on the icon, because greatswords
            // recolour the texture and the icon through different palette calls.
            Paint((Texture2D)krom.GetComponentInChildren<Renderer>(true).sharedMaterial.GetTexture("_MainTex"), Steel, Brass);
            Paint(krom.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture, Steel, Brass);
            foreach (string sword in new[] { "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal" })
            {
                Paint(VanillaPrefabs.Get(sword).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture, Red);
            }
        }

        /// <summary>
        /// Each given colour overwrites one pixel in order from index 0, and every other pixel is
        /// left as it was. Giving more colours than the texture has pixels makes CopyTo throw.
        /// </summary>
        private static void Paint(Texture2D texture, params Color32[] first)
        {
            Color32[] pixels = texture.GetPixels32();
            first.CopyTo(pixels, 0);
            texture.SetPixels32(pixels);
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Single throws unless exactly one recipe is named "Recipe_" plus the id, so each lookup
        /// also checks that the item has no duplicate recipe.
        /// </summary>
        private static Recipe RecipeFor(string id) => ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + id);

        /// <summary>
        /// The tests read the last entry of this snapshot as the reply to the command typed last.
        /// </summary>
        private string[] ConsoleLines => global::Console.instance.m_chatBuffer.ToArray();

        [Fact]
        public void TwinbladesAreBerserkrAxesCarryingTwoVanillaSwords()
        {
            Start();

            foreach (BladeDef def in BladeContent.Blades.Where(d => d.Kind == BladeKind.Twinblades))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(def.Id);
                // Both registries must hold the same prefab object, not two copies of it.
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(def.Id));
                ItemDrop.ItemData.SharedData shared = Shared(prefab);
                // One tuple checks the name, the Swords skill, max quality 4, attachment as a
                // one-handed weapon, the slash damage and the dual_axes animation, so a failure
                // shows every field at once.
                Assert.Equal((def.Name, Skills.SkillType.Swords, 4, ItemDrop.ItemData.ItemType.OneHandedWeapon, def.Slash, "dual_axes"),
                    (shared.m_name, shared.m_skillType, shared.m_maxQuality, shared.m_attachOverride, shared.m_damages.m_slash, shared.m_attack.m_attackAnimation));
                Assert.Null(prefab.transform.Find("attach_skin"));
                Assert.NotNull(prefab.transform.Find("attach/right/blade").GetComponent<MeshFilter>());
                // The left sword's holder sits 0.12 along x; the vanilla skin attach is gone, and
                // the back holder starts inactive with only a right child.
                Assert.Equal(new Vector3(0.12f, 0f, 0f), prefab.transform.Find("attach/left").localPosition);
                Assert.NotNull(prefab.transform.Find("attach/left/blade"));
                Transform back = prefab.transform.Find("attach_back");
                Assert.False(back.gameObject.activeSelf);
                Assert.Equal(new[] { "right" }, back.Cast<Transform>().Select(t => t.name));

                // The sword's red corner, over its dimmed mirror in the opposite corner.
                Color32[] icon = shared.m_icons[0].texture.GetPixels32();
                Assert.Equal(Red, icon[0]);
                // 160 and 24 are Red's 200 and 30 multiplied by 0.8, with alpha kept at 255.
                Assert.Equal(new Color32(160, 24, 24, 255), icon[31]);

                Recipe recipe = RecipeFor(def.Id);
                Assert.Equal(("$piece_forge", def.StationLevel), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
            }
            // The vanilla berserkr axe keeps the Axes skill, so the Swords skill was set on the
            // twinblades' own shared data only.
            Assert.Equal(Skills.SkillType.Axes, Shared(ObjectDB.instance.GetItemPrefab("AxeBerzerkr")).m_skillType);
        }

        [Fact]
        public void GreatswordsAreKromRecolouredInTheirOwnMetal()
        {
            Start();

            Color32[] seen = new Color32[0];
            foreach (BladeDef def in BladeContent.Blades.Where(d => d.Kind == BladeKind.Greatsword))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(def.Id);
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(def.Id));
                Assert.Equal((def.Name, def.Slash, def.Spirit), (Shared(prefab).m_name, Shared(prefab).m_damages.m_slash, Shared(prefab).m_damages.m_spirit));

                Material material = prefab.GetComponentInChildren<Renderer>(true).sharedMaterial;
                // The material is named after Krom's plus "_" and the config key, so each
                // greatsword owns its own material.
                Assert.Equal("THSwordKrom_" + def.ConfigKey, material.name);
                Color32[] texture = ((Texture2D)material.GetTexture("_MainTex")).GetPixels32();
                Assert.Equal(new[] { def.Palette.ApplyTexture(Steel), def.Palette.ApplyTexture(Brass) }, texture.Take(2));
                Color32[] icon = Shared(prefab).m_icons[0].texture.GetPixels32();
                Assert.Equal(new[] { def.Palette.ApplyIcon(Steel), def.Palette.ApplyIcon(Brass) }, icon.Take(2));
                Assert.DoesNotContain(texture[0], seen.Append(Steel));
                seen = seen.Append(texture[0]).ToArray();

                Assert.Equal(("$piece_forge", def.StationLevel), (RecipeFor(def.Id).m_craftingStation.m_name, RecipeFor(def.Id).m_minStationLevel));
            }
            Texture vanilla = ObjectDB.instance.GetItemPrefab("THSwordKrom").GetComponentInChildren<Renderer>(true).sharedMaterial.GetTexture("_MainTex");
            // Krom still shows unchanged Steel, so every recolour was made on a copy.
            Assert.Equal(Steel, ((Texture2D)vanilla).GetPixels32()[0]);
        }

        [Fact]
        public void RecipeSettingsBuildTheRecipesAndSkipUnknownIngredients()
        {
            // The entries use name:amount or name:amount:per-level. 'Nope' names no item.
            WriteConfig("[Blades - Recipes]\nIronGreatsword = Wood:2,Nope:3\nBronzeTwinblades = Stone:5:4\n");
            Start();

            Piece.Requirement[] iron = RecipeFor("ValneToBlades_IronGreatsword").m_resources;
            // Wood:2 gives amount 2 and per-level 1 when the third field is left out, and the
            // unknown Nope:3 is dropped.
            Assert.Equal(new[] { ("Wood", 2, 1) }, iron.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
            Piece.Requirement[] bronze = RecipeFor("ValneToBlades_BronzeTwinblades").m_resources;
            Assert.Equal(new[] { ("Stone", 5, 4) }, bronze.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
            Assert.True(Logged("Ingredient 'Nope' for Iron Greatsword is not an item this game knows; it is ignored."));
        }

        [Fact]
        public void EquippedPairHasASwordInEachHandAndLiesOnTheBackWhenSheathed()
        {
            Start();
            VisEquipment equipment = Player.GetComponent<VisEquipment>();

            // The pair ends up equipped, as the attach(Clone) under the right hand shows.
            Game.Type("spawn ValneToBlades_IronTwinblades 1 4 e");

            Transform drawn = equipment.m_rightHand.Find("attach(Clone)");
            Assert.Equal(equipment.m_rightHand.position, drawn.Find("right").position);
            // The left hand bone is moved and turned after the pair is drawn. After one frame the
            // left sword must match it within 1e-4 in position and 0.1 degrees in angle, so it
            // follows the bone on each frame.
            equipment.m_leftHand.localPosition += new Vector3(-0.1f, 0.2f, 0.3f);
            equipment.m_leftHand.localRotation = Quaternion.Euler(0f, 0f, 40f);
            Frames(1);
            Transform left = drawn.Find("left");
            Assert.True(Vector3.Distance(equipment.m_leftHand.position, left.position) < 1e-4f);
            Assert.True(Quaternion.Angle(equipment.m_leftHand.rotation, left.rotation) < 0.1f);

            // A turned back bone must not turn the sheathed pair off the back.
            equipment.m_backMelee.localRotation = Quaternion.Euler(30f, 70f, 0f);
            Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Player.HideHandItems();
            Frames(1);
            Transform sheathed = equipment.m_backMelee.Find("attach_back(Clone)");
            Assert.Null(equipment.m_rightHand.Find("attach(Clone)"));
            Assert.True(Vector3.Distance(equipment.m_backMelee.position, sheathed.position) < 1e-4f);
            Assert.True(Vector3.Distance(Player.transform.right, sheathed.right) < 1e-4f);
            Assert.True(Vector3.Distance(Player.transform.up, sheathed.up) < 1e-4f);
            Assert.True(Vector3.Distance(Player.transform.forward, sheathed.forward) < 1e-4f);
        }

        [Fact]
        public void BladesCommandPhotographsTheEquippedPairAndReportsWhereTheSwordsSit()
        {
            Start();
            Game.Type("spawn ValneToBlades_IronTwinblades 1 4 e");

            Game.Type("valneto_blades");
            // Three seconds of frames give the command time to take all four pictures and write
            // the report.
            Seconds(3f);

            string folder = Path.Combine(Folder, "BepInEx", "ValneToDebug");
            Assert.Equal("Done. Pictures and report.txt are in " + folder, ConsoleLines.Last());
            string report = File.ReadAllText(Path.Combine(folder, "report.txt"));
            // The left sword mirrors the right one at x -0.35 against 0.35, and each tip sits 1
            // above its grip. The right sword's line is checked in the log output instead of the
            // file.
            Assert.Contains("  left: grip (-0.35, 1.10, 0.20), tip (-0.35, 2.10, 0.20)", report);
            Assert.Contains("Attached to joint 'BackMelee' at (0.00, 1.30, -0.20)", report);
            Assert.True(Logged("  right: grip (0.35, 1.10, 0.20), tip (0.35, 2.10, 0.20)"));
            foreach (string shot in new[] { "drawn_front", "drawn_left", "sheathed_back", "sheathed_top" })
            {
                // Each picture must start with the PNG signature bytes 0x89, 'P', 'N', 'G'.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(folder, shot + ".png")).Take(4));
            }
            // After taking the pictures, the command leaves the pair drawn in the right hand
            // again.
            Assert.NotNull(Player.GetComponent<VisEquipment>().m_rightHand.Find("attach(Clone)"));
        }

        [Fact]
        public void BladesCommandWantsAPairEquipped()
        {
            Start();
            // A single vanilla sword is equipped, not a pair.
            Game.Type("spawn SwordIron 1 1 e");

            Game.Type("valneto_blades");

            Assert.Equal("Equip a pair of twinblades first (for example: spawn ValneToBlades_IronTwinblades 1 4 e).", ConsoleLines.Last());
            // When it refuses, the command creates no debug folder at all.
            Assert.False(Directory.Exists(Path.Combine(Folder, "BepInEx", "ValneToDebug")));
        }
    }
}
