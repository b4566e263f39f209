/*
 * Exercises the mod's inventory features from inside a running game: sorting, storing into an open
 * chest, quick stacking into nearby chests, crafting and building from chest contents, and item
 * search. Each test calls Start, places items at exact cells with Put, spawns chests with Chest,
 * and then triggers a feature with a key or pad combination that runs for one frame. It then
 * checks the result through grid cells (At), summed counts (Count) and the last HUD message.
 * Across the tests, items in row 0 of the bag are never moved by sort, store or quick stack.
 */
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JalveVio.Tests
{
    public class InventoryTests : GameTest
    {
        /// <summary>
        /// Looked up once; the search test checks whether a chest renderer's property block carries
        /// this id to tell if the glow is on.
        /// </summary>
        private static readonly int s_colorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Works on a Clone of the prefab's item data, sets its stack and drop prefab, and places
        /// it at the exact cell. The test fails at once if the add is refused. Returns the placed
        /// data so a test can watch its grid position.
        /// </summary>
        private static ItemDrop.ItemData Put(Inventory inventory, string prefab, int stack, int x, int y)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = stack;
            data.m_dropPrefab = item;
            Assert.True(inventory.AddItem(data, new Vector2i(x, y)));
            return data;
        }

        /// <summary>A wooden chest built by the given player, x metres east of the spawn point.</summary>
        private static Container Chest(float x, long creator = 42L)
        {
            // The creator id marks who built the chest; tests pass an id other than the default to
            // make a chest built by someone else.
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(x, 0f, 0f), Quaternion.identity);
            chest.GetComponent<Piece>().SetCreator(creator);
            return chest.GetComponent<Container>();
        }

        private void Press(KeyCode key)
        {
            // One frame after the press is enough for the shortcut to act, so callers assert
            // straight after.
            ZInput.PressKey(key);
            Frames(1);
        }

        private void Hold(string modifier, string button)
        {
            // Both buttons are down before the single frame, so the combination is seen together;
            // the sort test uses this for the pad.
            ZInput.HoldButton(modifier);
            ZInput.HoldButton(button);
            Frames(1);
        }

        private static string At(Inventory inventory, int x, int y)
        {
            // Describes a cell as shared name plus stack, e.g. 'Wood 30', or null when empty, so
            // several cells can be compared in one array assertion.
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            return item == null ? null : item.m_shared.m_name + " " + item.m_stack;
        }

        /// <summary>
        /// Found by object name under the player panel; tests show the inventory and run a frame
        /// before calling this.
        /// </summary>
        private static GuiInputField SearchBox() => InventoryGui.instance.m_player.Find("ValneTo_ItemSearch").GetComponent<GuiInputField>();

        private static TMP_Text SearchResults() => InventoryGui.instance.m_player.Find("ValneTo_ItemSearchResults").GetComponent<TMP_Text>();

        /// <summary>
        /// Sums every stack of the name, so Raspberry stacks of 5 and 2 count as 7.
        /// </summary>
        private static int Count(Inventory inventory, string name) => inventory.CountItems(name, -1, true);

        [Fact]
        public void StackSizesFollowTheMultiplierFromTheVanillaSize()
        {
            Start();
            ItemDrop.ItemData.SharedData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData berries = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((200, 80, 1), (wood.m_maxStackSize, berries.m_maxStackSize, sword.m_maxStackSize));

            // Sizes are recomputed from the vanilla size, not multiplied onto the current one: 125
            // is 50 × 2.5, and the starting 200 and 80 are 50 and 20 times 4. An unstackable sword
            // stays at 1.
            Setting<float>("Inventory - Stacks", "StackMultiplier").Value = 2.5f;

            Assert.Equal((125, 50, 1), (wood.m_maxStackSize, berries.m_maxStackSize, sword.m_maxStackSize));
            Assert.True(Logged("Stack sizes set to 2.5x vanilla"));
        }

        [Fact]
        public void SortMergesAndOrdersThePlayersItemsAndTheOpenChest()
        {
            Start();
            Inventory bag = Player.GetInventory();
            Put(bag, "Resin", 5, 0, 0);
            Put(bag, "Wood", 10, 3, 2);
            Put(bag, "Wood", 20, 5, 3);
            Put(bag, "SwordBronze", 1, 7, 1);
            Container chest = Chest(2f);
            Put(chest.GetInventory(), "Wood", 3, 2, 1);
            Put(chest.GetInventory(), "Stone", 5, 4, 0);
            // Opening the chest is what brings it into the sort; the store tests open one the same
            // way.
            chest.Interact(Player, false, false);

            Press(KeyCode.K);

            // Resin stays in row 0 while the rest is packed from the start of row 1. The Wood
            // stacks of 10 and 20 merge into one of 30, so three items remain.
            Assert.Equal(new[] { "Resin 5", "SwordBronze 1", "Wood 30", null }, new[] { At(bag, 0, 0), At(bag, 0, 1), At(bag, 1, 1), At(bag, 2, 1) });
            Assert.Equal(3, bag.GetAllItems().Count);
            // The open chest is sorted too, its two items packed from its first cell.
            Assert.Equal(new[] { "Stone 5", "Wood 3" }, new[] { At(chest.GetInventory(), 0, 0), At(chest.GetInventory(), 1, 0) });

            // The pad: View held with the right stick down.
            Put(bag, "Raspberry", 4, 6, 3);
            Hold("JoyBack", "JoyRStickDown");

            // The new Raspberry lands at (1,1) and pushes Wood to (2,1), showing the pad
            // combination ran the same sort.
            Assert.Equal("Raspberry 4", At(bag, 1, 1));
            Assert.Equal("Wood 30", At(bag, 2, 1));
        }

        [Fact]
        public void SortLeavesEverythingAloneWhileAnItemIsDragged()
        {
            Start();
            ItemDrop.ItemData wood = Put(Player.GetInventory(), "Wood", 10, 3, 2);
            InventoryGui.instance.Show(null);
            // With the wood picked up through OnSelectedItem, K must leave it at (3,2).
            InventoryGui.instance.OnSelectedItem(wood);

            Press(KeyCode.K);

            Assert.Equal(new Vector2i(3, 2), wood.m_gridPos);
        }

        [Fact]
        public void StoreMovesMaterialsAndConsumablesIntoTheOpenChest()
        {
            Start();
            Inventory bag = Player.GetInventory();
            Put(bag, "Stone", 7, 0, 0);
            Put(bag, "Resin", 20, 2, 1);
            Put(bag, "TrophyBoar", 1, 3, 1);
            Put(bag, "Raspberry", 5, 4, 1);
            Put(bag, "Raspberry", 2, 1, 0);
            Container chest = Chest(2f);
            chest.Interact(Player, false, false);

            // Only the 20 Resin from row 1 moves. Stone at (0,0) stays, and the trophy stays until
            // IncludeTrophies is set.
            Press(KeyCode.J);

            Assert.Equal("Stored 20 materials", LastMessage);
            Assert.Equal((20, 0, 7, 1), (Count(chest.GetInventory(), "Resin"), Count(bag, "Resin"), Count(bag, "Stone"), Count(bag, "TrophyBoar")));

            Setting<bool>("Inventory - Store materials", "IncludeTrophies").Value = true;
            // With the Resin already gone, only the trophy moves this time, giving 'Stored 1
            // materials'.
            Press(KeyCode.J);
            Assert.Equal("Stored 1 materials", LastMessage);

            // H stores consumables: the 5 Raspberry in row 1 go, the 2 at (1,0) stay.
            Press(KeyCode.H);
            Assert.Equal("Stored 5 consumables", LastMessage);
            Assert.Equal((5, 2), (Count(chest.GetInventory(), "Raspberry"), Count(bag, "Raspberry")));
        }

        [Fact]
        public void StoreNeedsAnOpenChestWithRoom()
        {
            Start();
            Put(Player.GetInventory(), "Resin", 20, 2, 1);
            InventoryGui.instance.Show(null);
            // The inventory is open but no chest is, so nothing can be stored.
            Press(KeyCode.J);
            Assert.Equal("Open a chest to store your materials in it", LastMessage);

            Container chest = Chest(2f);
            // Ten single swords fill cells (i % 5, i / 5), e.g. i = 7 goes to (2,1), leaving no
            // room for the Resin, which stays in the bag.
            for (int i = 0; i < 10; i++)
            {
                Put(chest.GetInventory(), "SwordBronze", 1, i % 5, i / 5);
            }
            chest.Interact(Player, false, false);
            Press(KeyCode.J);

            Assert.Equal("The chest is full", LastMessage);
            Assert.Equal(20, Count(Player.GetInventory(), "Resin"));
        }

        [Fact]
        public void QuickStackFillsNearbyChestsThatAlreadyHoldTheItem()
        {
            Start();
            Inventory bag = Player.GetInventory();
            Put(bag, "Wood", 7, 0, 0);
            Put(bag, "Wood", 30, 1, 1);
            Put(bag, "Stone", 10, 2, 2);
            Put(bag, "Resin", 4, 1, 3);
            Container woodChest = Chest(3f);
            Put(woodChest.GetInventory(), "Wood", 5, 0, 0);
            Container stoneChest = Chest(-6f);
            Put(stoneChest.GetInventory(), "Stone", 2, 0, 0);

            // Only chests in range that already hold the item receive it. Wood 30 from (1,1) goes
            // 3 m east (5 + 30 = 35) and Stone 10 goes 6 m west (2 + 10 = 12), giving 40 items
            // into 2 chests. Wood 7 in row 0 stays, and so does Resin, which no chest holds.
            Press(KeyCode.L);

            Assert.Equal("Quick stacked 40 items into 2 chests", LastMessage);
            Assert.Equal((35, 12), (Count(woodChest.GetInventory(), "Wood"), Count(stoneChest.GetInventory(), "Stone")));
            Assert.Equal(new[] { "Wood 7", null, null, "Resin 4" }, new[] { At(bag, 0, 0), At(bag, 1, 1), At(bag, 2, 2), At(bag, 1, 3) });
            // The stat reads 2, matching both the two chests and the two stacks moved here.
            Assert.Equal(2f, global::Game.instance.GetPlayerStat(PlayerStatType.ItemsStacked));
        }

        [Fact]
        public void QuickStackWithNoChestInRangeSaysSo()
        {
            Start();
            Put(Player.GetInventory(), "Wood", 30, 1, 1);
            // A chest 20 m away is outside quick stack range, unlike the ones at 3 and 6 m above.
            Put(Chest(20f).GetInventory(), "Wood", 5, 0, 0);

            Press(KeyCode.L);

            Assert.Equal("No chests nearby to quick stack into", LastMessage);
            Assert.Equal(30, Count(Player.GetInventory(), "Wood"));
        }

        [Fact]
        public void CraftingAndBuildingTakeFromNearbyChestsAfterTheInventory()
        {
            Start();
            Container chest = Chest(5f);
            Put(chest.GetInventory(), "Wood", 20, 0, 0);
            Put(chest.GetInventory(), "Stone", 5, 1, 0);
            Put(Player.GetInventory(), "Wood", 1, 0, 1);
            // A second passes before requirements are read; the private-chest test waits the same
            // way before its first check.
            Seconds(1f);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            gui.OnSelectedRecipe(ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_Hammer"));
            Frames(1);
            // Requirement text counts bag and chest together: 1 + 20 wood against 3, and 5 stone
            // against 2.
            Assert.Equal(new[] { "21/3", "5/2" }, new[] { gui.m_recipeRequirementList[0].text, gui.m_recipeRequirementList[1].text });

            gui.OnCraftPressed();

            // The bag's single Wood is spent first, then 2 from the chest (20 → 18), plus 2 Stone
            // (5 → 3).
            Assert.Equal((1, 0), (Count(Player.GetInventory(), "Hammer"), Count(Player.GetInventory(), "Wood")));
            Assert.Equal((18, 3), (Count(chest.GetInventory(), "Wood"), Count(chest.GetInventory(), "Stone")));

            // A chest costs 10 wood, all of it from the chest.
            Piece piece = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            // The chest piece needs 10 wood; with the bag empty it all comes from the chest, 18 →
            // 8.
            Player.ConsumeResources(piece.m_resources, 0);
            Assert.Equal(8, Count(chest.GetInventory(), "Wood"));

            Setting<bool>("Inventory - Craft from chests", "Enabled").Value = false;
            Put(chest.GetInventory(), "Wood", 10, 2, 0);
            // With the setting off, the chest's 18 wood no longer counts and the bag has none, so
            // building is refused.
            Assert.False(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void ChestsInUseElsewhereOrPrivateToOthersAreNotCounted()
        {
            Start();
            Container theirs = Chest(3f, 7L);
            // Private and built by creator 7, so this chest is skipped for the local player.
            theirs.m_privacy = Container.PrivacySetting.Private;
            Put(theirs.GetInventory(), "Wood", 10, 0, 0);
            Container held = Chest(-3f);
            Put(held.GetInventory(), "Wood", 10, 0, 0);
            ZDO heldZdo = held.GetComponent<ZNetView>().GetZDO();
            heldZdo.SetOwner(99L);
            // Owned by 99 and marked in use, so this chest is skipped too; with both skipped there
            // is no wood to build with.
            heldZdo.Set(ZDOVars.s_inUse, 1);
            Seconds(1f);
            Piece piece = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();

            Assert.False(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));

            // Once the other player closes it, building takes from it and claims it.
            heldZdo.Set(ZDOVars.s_inUse, 0);
            Frames(1);
            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Player.ConsumeResources(piece.m_resources, 0);
            // All 10 come from the formerly busy chest, the private chest keeps its 10, and the
            // local player now owns the busy chest's ZDO.
            Assert.Equal((0, 10), (Count(held.GetInventory(), "Wood"), Count(theirs.GetInventory(), "Wood")));
            Assert.True(heldZdo.IsOwner());
        }

        [Fact]
        public void SearchDimsListsAndMakesNearbyChestsGlow()
        {
            Start();
            Inventory bag = Player.GetInventory();
            Put(bag, "Wood", 10, 0, 1);
            Put(bag, "Stone", 10, 1, 1);
            Container chest = Chest(5f);
            Put(chest.GetInventory(), "Wood", 50, 0, 0);
            Put(chest.GetInventory(), "Wood", 30, 1, 0);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            Frames(1);
            GuiInputField field = SearchBox();
            TMP_Text results = SearchResults();

            Press(KeyCode.F);
            Assert.True(field.isFocused);
            // The query 'wo od' still matches Wood.
            field.text = "wo od";
            Frames(1);

            // Each result names the chest and its distance, with stacks summed, 50 + 30 = 80.
            Assert.Contains("Chest, 5 m: Wood x80", results.text);
            Image stone = gui.m_playerGrid.GetElement(1, 1, 8).m_icon;
            Image wood = gui.m_playerGrid.GetElement(0, 1, 8).m_icon;
            // Non-matching bag icons dim to alpha 0.12, while matching ones keep full alpha.
            Assert.Equal((0.12f, 1f), (stone.color.a, wood.color.a));

            // After a few frames the matching chest's renderer carries a _Color override.
            Frames(6);
            Renderer body = chest.GetComponentInChildren<Renderer>();
            var block = new MaterialPropertyBlock();
            body.GetPropertyBlock(block);
            Assert.True(block.HasProperty(s_colorId));

            // The inventory key doesn't close it while the box has the keyboard.
            ZInput.HoldButton("Inventory");
            Frames(1);
            Assert.True(InventoryGui.IsVisible());

            field.DeactivateInputField();
            gui.Hide();
            Frames(1);
            // Hiding the inventory clears the query.
            Assert.Equal("", field.text);

            // Dimming ends with the search, and the glow after GlowSeconds.
            gui.Show(null);
            Frames(1);
            Assert.Equal(1f, stone.color.a);
            gui.Hide();
            // 21 seconds outlasts the glow, so the override is gone afterwards.
            Seconds(21f);
            body.GetPropertyBlock(block);
            Assert.False(block.HasProperty(s_colorId));
        }

        [Fact]
        public void SearchWithNoMatchSaysSo()
        {
            Start();
            Put(Chest(5f).GetInventory(), "Wood", 50, 0, 0);
            InventoryGui.instance.Show(null);
            Frames(1);
            GuiInputField field = SearchBox();

            field.text = "iron";
            Frames(1);

            // With no match, the grey rich-text reply names the 40 m search radius.
            Assert.Equal("<color=#A0A0A0>Not in any chest within 40 m.</color>", SearchResults().text);
            field.text = "";
        }

        [Fact]
        public void ShortcutsWaitWhileSomethingElseHasTheKeyboard()
        {
            Start();
            InventoryGui.instance.Show(null);
            Frames(1);
            GuiInputField search = SearchBox();
            // Each pair turns on one thing that takes the keyboard and then off again; while any
            // is on, L must post no message at all.
            var typing = new (System.Action on, System.Action off)[]
            {
                (() => Chat.instance.m_input.ActivateInputField(), () => Chat.instance.m_input.DeactivateInputField()),
                (() => global::Console.instance.m_chatWindow.gameObject.SetActive(true), () => global::Console.instance.m_chatWindow.gameObject.SetActive(false)),
                (() => TextInput.instance.RequestText("sign", 50), () => TextInput.instance.Hide()),
                (() => Menu.instance.Show(), () => Menu.instance.Hide()),
                (() => StoreGui.instance.Show(), () => StoreGui.instance.Hide()),
                (() => Minimap.instance.m_nameInput.ActivateInputField(), () => Minimap.instance.m_nameInput.DeactivateInputField()),
                (() => search.ActivateInputField(), () => search.DeactivateInputField()),
            };
            foreach ((System.Action on, System.Action off) in typing)
            {
                on();
                Press(KeyCode.L);
                Assert.Null(LastMessage);
                off();
            }

            // With all of them off, the same press reaches quick stack, which finds no chest
            // because none was spawned.
            Press(KeyCode.L);
            Assert.Equal("No chests nearby to quick stack into", LastMessage);
        }
    }
}
