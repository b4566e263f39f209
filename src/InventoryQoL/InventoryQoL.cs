/*
 * Plugs the inventory features into the host as one IModule. It lists the Harmony patch classes,
 * binds every config entry, and copies the values into the static Settings class, which the
 * features read. OnSettingChanged repeats that copy, reapplies stack sizes only when the
 * multiplier changed, and clears the crafting caches. Update runs each frame: it feeds the search,
 * stops while the player is missing, dead or typing, and then dispatches sort and the two store
 * actions only while the inventory is visible, and quick stack at any time. Keyboard keys and
 * controller combos trigger the same actions.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Inventory quality of life: bigger stacks, a button to sort your inventory,
// a button to move what you just got into the open chest, a button to quick stack
// what you are carrying into nearby chests, crafting that can use chests you can open,
// and an item search box.

namespace JalveVio.InventoryQoL
{
    // ------------------------------------------------------------------- module

    internal sealed class InventoryModule : IModule
    {
        /// <summary>
        /// One log source shared by the module's features, such as the crafting shortfall warning
        /// and the error log in Update.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("JalveVio.Inventory");

        // Controller buttons offered for the shortcuts. None disables a shortcut.
        private static readonly string[] GamepadButtons = { "None", "JoyBack",
            "JoyRStickUp", "JoyRStickDown", "JoyRStickLeft", "JoyRStickRight",
            "JoyRStick", "JoyLStick",
            "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight" };

        /// <summary>
        /// Shared description text for every GamepadModifier entry.
        /// </summary>
        private const string ModifierNote = "Controller button to hold while pressing GamepadButton. JoyBack is the View/Select button (Share/Create on PlayStation), which does nothing in the inventory. None = GamepadButton works on its own.";

        /// <summary>
        /// Appended to every GamepadButton description.
        /// </summary>
        private const string GamepadNote = "The right stick does nothing in the inventory, so View + right stick never clashes with the game. Buttons the inventory already uses (A, B, X, Y, bumpers, triggers, stick clicks, D-pad, left stick) would do both things at once. Set to None to turn the controller shortcut off.";

        // --- settings ---
        private ConfigEntry<float> _stackMultiplier;
        /// <summary>
        /// The entries are kept so PullSettings can read their current Value whenever settings are
        /// bound or changed.
        /// </summary>
        private ConfigEntry<KeyCode> _sortKey;
        private ConfigEntry<string> _sortModifier;
        private ConfigEntry<string> _sortButton;
        private ConfigEntry<bool> _sortSkipHotbar;

        private ConfigEntry<KeyCode> _dumpKey;
        private ConfigEntry<string> _dumpModifier;
        private ConfigEntry<string> _dumpButton;
        private ConfigEntry<bool> _dumpIncludeTrophies;
        private ConfigEntry<bool> _dumpSkipHotbar;

        private ConfigEntry<KeyCode> _consumablesKey;
        private ConfigEntry<string> _consumablesModifier;
        private ConfigEntry<string> _consumablesButton;
        private ConfigEntry<bool> _consumablesSkipHotbar;

        private ConfigEntry<KeyCode> _quickStackKey;
        private ConfigEntry<float> _quickStackRange;
        private ConfigEntry<bool> _quickStackSkipHotbar;

        private ConfigEntry<bool> _craftFromChests;
        private ConfigEntry<float> _craftRange;

        private ConfigEntry<bool> _searchEnabled;
        private ConfigEntry<KeyCode> _searchKey;
        private ConfigEntry<string> _searchModifier;
        private ConfigEntry<string> _searchButton;
        private ConfigEntry<float> _searchRange;
        private ConfigEntry<float> _searchGlow;

        /// <summary>
        /// One GamepadCombo per shortcut, because each keeps its own held-last-frame flag; a shared
        /// one would let one shortcut's state hide another's press.
        /// </summary>
        private readonly GamepadCombo _sortCombo = new GamepadCombo();
        private readonly GamepadCombo _dumpCombo = new GamepadCombo();
        private readonly GamepadCombo _consumablesCombo = new GamepadCombo();
        private readonly GamepadCombo _searchCombo = new GamepadCombo();

        public string Name => "Inventory";

        // --------------------------------------------------------- IModule

        public string Description =>
            "Inventory quality of life: bigger stacks, sorting, storing materials or consumables in a chest, quick stack to nearby chests, crafting from nearby chests, item search.";

        public Type[] PatchClasses { get; } =
        {
            typeof(Patches.ObjectDBAwake),
            typeof(Patches.ObjectDBCopyOtherDB),
            typeof(Patches.InventoryStackAll),
            typeof(Patches.ContainerStackResponse),
            typeof(Patches.PlayerHaveRequirementItems),
            typeof(Patches.PlayerHaveRequirementsPiece),
            typeof(Patches.PlayerConsumeResources),
            typeof(Patches.InventoryGuiSetupRequirement),
            typeof(Patches.InventoryCountItems),
            typeof(Patches.InventoryHaveItem),
            typeof(Patches.InventoryRemoveItemByName),
            typeof(Patches.InventoryGridUpdateGui),
            typeof(Patches.InventoryGuiUpdate),
        };

        /// <summary>
        /// Left empty; settings come from Bind and the per-frame work from Update.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Binds each entry under its section and key with defaults that match the starting values
        /// in Settings, then copies them across. Section and key identify the saved value, so
        /// renaming either starts from the default again.
        /// </summary>
        public void Bind(ConfigFile config)
        {
            // Clamped to 1 through 20 by its acceptable range.
            _stackMultiplier = config.Bind("Inventory - Stacks", "StackMultiplier", 4f,
                new ConfigDescription(
                    "Multiplies the stack size of every item that already stacks (4 = wood stacks to 200 instead of 50). 1 keeps vanilla stack sizes. Items that don't stack (weapons, armour) are never changed.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // KeyCode entries accept None, which KeyPressed treats as off.
            _sortKey = config.Bind("Inventory - Sort", "SortKey", KeyCode.K,
                "Press while the inventory is open to sort it, and the open chest if there is one. Stacks are merged and items grouped by type. Set to None to turn sorting off.");
            // Modifier and button entries only accept the names in GamepadButtons.
            _sortModifier = config.Bind("Inventory - Sort", "GamepadModifier", "JoyBack",
                new ConfigDescription(ModifierNote, new AcceptableValueList<string>(GamepadButtons)));
            _sortButton = config.Bind("Inventory - Sort", "GamepadButton", "JoyRStickDown",
                new ConfigDescription(
                    "Controller shortcut for sorting: hold GamepadModifier and press this. Default: hold View and push the right stick down. " + GamepadNote,
                    new AcceptableValueList<string>(GamepadButtons)));
            _sortSkipHotbar = config.Bind("Inventory - Sort", "SkipHotbar", true,
                "Leave the hotbar (the top row of the inventory, keys 1-8) untouched when sorting.");

            // The store sections reuse the key names Key, GamepadModifier and GamepadButton; the
            // section name keeps them apart.
            _dumpKey = config.Bind("Inventory - Store materials", "Key", KeyCode.J,
                "Press while a chest is open to move all crafting materials from your inventory into it. Set to None to turn this off.");
            _dumpModifier = config.Bind("Inventory - Store materials", "GamepadModifier", "JoyBack",
                new ConfigDescription(ModifierNote, new AcceptableValueList<string>(GamepadButtons)));
            _dumpButton = config.Bind("Inventory - Store materials", "GamepadButton", "JoyRStickUp",
                new ConfigDescription(
                    "Controller shortcut for storing materials: hold GamepadModifier and press this. Default: hold View and push the right stick up (towards the chest panel). " + GamepadNote,
                    new AcceptableValueList<string>(GamepadButtons)));
            // Read in ChestStore.StoreMaterials, where it widens the match to trophies as well.
            _dumpIncludeTrophies = config.Bind("Inventory - Store materials", "IncludeTrophies", false,
                "Also store trophies.");
            // Both store actions treat row 0 of the grid as the hotbar.
            _dumpSkipHotbar = config.Bind("Inventory - Store materials", "SkipHotbar", true,
                "Keep materials that are on the hotbar (top row).");

            _consumablesKey = config.Bind("Inventory - Store consumables", "Key", KeyCode.H,
                "Press while a chest is open to move all consumables (food, meads, potions, cocktails) from your inventory into it. Set to None to turn this off.");
            _consumablesModifier = config.Bind("Inventory - Store consumables", "GamepadModifier", "JoyBack",
                new ConfigDescription(ModifierNote, new AcceptableValueList<string>(GamepadButtons)));
            _consumablesButton = config.Bind("Inventory - Store consumables", "GamepadButton", "JoyRStickLeft",
                new ConfigDescription(
                    "Controller shortcut for storing consumables: hold GamepadModifier and press this. Default: hold View and push the right stick left. " + GamepadNote,
                    new AcceptableValueList<string>(GamepadButtons)));
            _consumablesSkipHotbar = config.Bind("Inventory - Store consumables", "SkipHotbar", true,
                "Keep consumables that are on the hotbar (top row), so the food and meads you carry stay with you.");

            // Quick stack has no controller combo; Update only checks this key.
            _quickStackKey = config.Bind("Inventory - Quick stack", "QuickStackKey", KeyCode.L,
                "Moves items from your inventory into nearby chests that already hold that item. Works with or without the inventory open. Set to None to turn quick stack off.");
            // Clamped to 1 through 50 metres.
            _quickStackRange = config.Bind("Inventory - Quick stack", "Range", 10f,
                new ConfigDescription("How far (in metres) quick stack reaches.", new AcceptableValueRange<float>(1f, 50f)));
            _quickStackSkipHotbar = config.Bind("Inventory - Quick stack", "SkipHotbar", true,
                "Never quick stack items on the hotbar (top row). Equipped items are never moved.");

            // CraftFromChests.Applies checks this flag, so turning it off stops chest counting at
            // once.
            _craftFromChests = config.Bind("Inventory - Craft from chests", "Enabled", true,
                "Crafting, upgrading and building also use materials from nearby chests you can open. Your inventory is used first.");
            // CraftFromChests uses this as its search radius. After a change, the Invalidate call
            // in OnSettingChanged makes the new range apply on the next lookup instead of after
            // the one-second refresh.
            _craftRange = config.Bind("Inventory - Craft from chests", "Range", 40f,
                new ConfigDescription("How far (in metres) from you chests are used for crafting and building.", new AcceptableValueRange<float>(1f, 100f)));

            _searchEnabled = config.Bind("Inventory - Search", "Enabled", true,
                "Show a search box next to your inventory. Items whose name doesn't match are dimmed in your inventory and the open chest, and nearby chests holding matches are listed and glow.");
            _searchKey = config.Bind("Inventory - Search", "FocusKey", KeyCode.F,
                "With the inventory open, press to start typing in the search box (you can also click it). Set to None to turn this off.");
            _searchModifier = config.Bind("Inventory - Search", "GamepadModifier", "JoyBack",
                new ConfigDescription(ModifierNote, new AcceptableValueList<string>(GamepadButtons)));
            _searchButton = config.Bind("Inventory - Search", "GamepadButton", "JoyRStickRight",
                new ConfigDescription(
                    "Controller shortcut for the search box: hold GamepadModifier and press this. Default: hold View and push the right stick right. " + GamepadNote,
                    new AcceptableValueList<string>(GamepadButtons)));
            _searchRange = config.Bind("Inventory - Search", "Range", 40f,
                new ConfigDescription("How far (in metres) the search looks through chests you can open.", new AcceptableValueRange<float>(1f, 100f)));
            // 0 is inside the range and turns the glow off.
            _searchGlow = config.Bind("Inventory - Search", "GlowSeconds", 20f,
                new ConfigDescription("How long chests holding what you searched for glow, so you can find them after closing the inventory. 0 = no glow.", new AcceptableValueRange<float>(0f, 120f)));

            // Must follow every Bind, because PullSettings reads each entry's Value.
            PullSettings();
        }

        public void OnSettingChanged()
        {
            // Captured before the pull so the old and new multipliers can be compared.
            float before = Settings.StackMultiplier;
            PullSettings();
            // Approximately avoids reapplying stack sizes over float noise; a change to any other
            // setting skips the reapply.
            if (!Mathf.Approximately(before, Settings.StackMultiplier))
            {
                StackSizes.Apply(ObjectDB.instance);
            }
            // Always run, so a new craft range or a toggled feature is seen on the next count.
            CraftFromChests.Invalidate();
        }

        /// <summary>
        /// Number of exceptions caught in Update; it is never reset, so after the third nothing
        /// more is logged.
        /// </summary>
        private int _hotkeyErrors;

        // --------------------------------------------------------- per frame

        public void Update()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Read once per frame; it masks the search shortcut and stops every other action
                // below.
                bool typing = IsTyping();

                // The non-short-circuit | makes the combo's Pressed run every frame even when the
                // key fired, so its held flag stays current; with || a keypress frame would skip
                // that update.
                bool searchPressed = KeyPressed(Settings.SearchKey)
                    | _searchCombo.Pressed(Settings.SearchModifier, Settings.SearchButton);
                if (player != null)
                {
                    // Search is updated before the typing check below, so it keeps running while
                    // its own box has focus; only the shortcut is masked while typing.
                    ItemSearch.Update(player, searchPressed && !typing);
                }

                // Dead or typing players get no sort, store or quick stack.
                if (player == null || player.IsDead() || typing)
                {
                    return;
                }

                // The sort and store combos are polled only while the inventory is visible, so
                // their held flags only update then.
                if (InventoryGui.IsVisible())
                {
                    if (KeyPressed(Settings.SortKey)
                        | _sortCombo.Pressed(Settings.SortModifier, Settings.SortButton))
                    {
                        // Each check stands alone, so one frame can run sort and both store
                        // actions, in that order, if their inputs arrive together.
                        Sorting.SortOpenInventories(player);
                    }
                    if (KeyPressed(Settings.DumpKey)
                        | _dumpCombo.Pressed(Settings.DumpModifier, Settings.DumpButton))
                    {
                        ChestStore.StoreMaterials(player);
                    }
                    if (KeyPressed(Settings.ConsumablesKey)
                        | _consumablesCombo.Pressed(Settings.ConsumablesModifier, Settings.ConsumablesButton))
                    {
                        ChestStore.StoreConsumables(player);
                    }
                }

                // Checked whether or not the inventory is open; GetKeyDown fires once per press.
                if (Settings.QuickStackKey != KeyCode.None && ZInput.GetKeyDown(Settings.QuickStackKey))
                {
                    QuickStack.Run(player);
                }
            }
            catch (Exception e)
            {
                // A keypress is no reason to freeze the frame, but one error in Update would
                // otherwise be logged every frame. Three are enough to find the problem.
                if (++_hotkeyErrors <= 3)
                {
                    Log.LogError(e);
                }
            }
        }

        /// <summary>
        /// None turns a shortcut off; any other key fires once, on the frame it goes down.
        /// </summary>
        private static bool KeyPressed(KeyCode key)
        {
            return key != KeyCode.None && ZInput.GetKeyDown(key);
        }

        // Never steal keystrokes from a text box, including the search box this mod owns.
        private static bool IsTyping()
        {
            // An open chat, console, text input, menu, store or map text entry all count as
            // typing.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || StoreGui.IsVisible() || Minimap.InTextInput())
            {
                return true;
            }
            // Checked last, so the search box counts as a text box too.
            return ItemSearch.IsFocused;
        }

        /// <summary>
        /// Copies every config value into Settings. The features read only Settings, so a changed
        /// entry takes effect only after this runs.
        /// </summary>
        private void PullSettings()
        {
            Settings.StackMultiplier = _stackMultiplier.Value;
            Settings.SortKey = _sortKey.Value;
            Settings.SortModifier = _sortModifier.Value;
            Settings.SortButton = _sortButton.Value;
            Settings.SortSkipHotbar = _sortSkipHotbar.Value;
            Settings.DumpKey = _dumpKey.Value;
            Settings.DumpModifier = _dumpModifier.Value;
            Settings.DumpButton = _dumpButton.Value;
            Settings.DumpIncludeTrophies = _dumpIncludeTrophies.Value;
            Settings.DumpSkipHotbar = _dumpSkipHotbar.Value;
            Settings.ConsumablesKey = _consumablesKey.Value;
            Settings.ConsumablesModifier = _consumablesModifier.Value;
            Settings.ConsumablesButton = _consumablesButton.Value;
            Settings.ConsumablesSkipHotbar = _consumablesSkipHotbar.Value;
            Settings.QuickStackKey = _quickStackKey.Value;
            Settings.QuickStackRange = _quickStackRange.Value;
            Settings.QuickStackSkipHotbar = _quickStackSkipHotbar.Value;
            Settings.CraftFromChests = _craftFromChests.Value;
            Settings.CraftRange = _craftRange.Value;
            Settings.SearchEnabled = _searchEnabled.Value;
            Settings.SearchKey = _searchKey.Value;
            Settings.SearchModifier = _searchModifier.Value;
            Settings.SearchButton = _searchButton.Value;
            Settings.SearchRange = _searchRange.Value;
            Settings.SearchGlowSeconds = _searchGlow.Value;
        }
    }

    // Current values of the settings, read by the features.
    internal static class Settings
    {
        /// <summary>
        /// Starting values mirror the defaults passed to Bind and hold until PullSettings first
        /// runs.
        /// </summary>
        internal static float StackMultiplier = 4f;

        internal static KeyCode SortKey = KeyCode.K;
        internal static string SortModifier = "JoyBack";
        internal static string SortButton = "JoyRStickDown";
        internal static bool SortSkipHotbar = true;

        internal static KeyCode DumpKey = KeyCode.J;
        internal static string DumpModifier = "JoyBack";
        internal static string DumpButton = "JoyRStickUp";
        /// <summary>
        /// Left at false, the bool default, which matches the IncludeTrophies default.
        /// </summary>
        internal static bool DumpIncludeTrophies;
        internal static bool DumpSkipHotbar = true;

        internal static KeyCode ConsumablesKey = KeyCode.H;
        internal static string ConsumablesModifier = "JoyBack";
        internal static string ConsumablesButton = "JoyRStickLeft";
        internal static bool ConsumablesSkipHotbar = true;

        internal static KeyCode QuickStackKey = KeyCode.L;
        internal static float QuickStackRange = 10f;
        internal static bool QuickStackSkipHotbar = true;

        internal static bool CraftFromChests = true;
        /// <summary>
        /// Metres; CraftFromChests passes it to NearbyContainers.Find when it refreshes its chest
        /// list.
        /// </summary>
        internal static float CraftRange = 40f;

        internal static bool SearchEnabled = true;
        internal static KeyCode SearchKey = KeyCode.F;
        internal static string SearchModifier = "JoyBack";
        internal static string SearchButton = "JoyRStickRight";
        internal static float SearchRange = 40f;
        internal static float SearchGlowSeconds = 20f;
    }
}
