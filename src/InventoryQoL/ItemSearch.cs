// Inventory QoL - live item search

using System.Collections.Generic;
using System.Linq;
using System.Text;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JalveVio.InventoryQoL
{
    /// <summary>
    /// Adds a live item search to the inventory panel. The box is a clone of the build menu's
    /// search field. A non-empty term dims non-matching slots in any grid passed to DimGrid, lists
    /// nearby chests that hold matches, and makes those chests pulse for a while. All state is
    /// static and shared, and Update drives it once per call: it updates the glow, creates the UI
    /// on first need and rescans chests.
    /// </summary>
    internal static class ItemSearch
    {
        /// <summary>
        /// Tint for non-matching icons: white keeps the icon's own colors, and alpha 0.12 leaves it
        /// faintly visible.
        /// </summary>
        private static readonly Color DimmedIcon = new Color(1f, 1f, 1f, 0.12f);
        /// <summary>
        /// Blended into a chest's material color and scaled into its emission by UpdateGlow.
        /// </summary>
        private static readonly Color GlowColor = new Color(1f, 0.8f, 0.35f);

        /// <summary>
        /// The build menu's private search field. CreateUi clones it as the template for this box.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, GuiInputField> s_buildSearch =
            AccessTools.FieldRefAccess<BuildUi, GuiInputField>("m_searchField");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> s_gridInventory =
            AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        /// <summary>
        /// The slot widgets, indexed by y * width + x in DimGrid.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> s_gridElements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Set to zero by HoldInventoryOpen while the box has focus.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, int> s_shownFrames =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_shownFrames");

        /// <summary>
        /// Property ids are resolved once, so the per-frame SetValue and ResetValue calls in
        /// UpdateGlow pass ints rather than names.
        /// </summary>
        private static readonly int s_colorId = Shader.PropertyToID("_Color");
        private static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// The normalized term, lowercased with spaces removed. An empty term means the search is
        /// off, as Active reports.
        /// </summary>
        private static string s_term = "";
        /// <summary>
        /// Stays null until CreateUi succeeds. Update checks it before touching the box.
        /// </summary>
        private static GuiInputField s_field;
        /// <summary>
        /// The rich-text label under the box. CreateUi creates it together with s_field.
        /// </summary>
        private static TMP_Text s_results;
        /// <summary>
        /// Set when no template could be found, so CreateUi is not retried and does not log again
        /// every frame.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Time.time at which the next rescan is allowed. Zero forces one on the next Update.
        /// </summary>
        private static float s_nextRefresh;

        /// <summary>Chests shown each refresh, and items shown per chest.</summary>
        private const int MaxChestsListed = 5;
        /// <summary>
        /// A chest matching five item types shows its top three followed by ", +2 more".
        /// </summary>
        private const int MaxItemsPerChest = 3;
        /// <summary>Seconds between two rescans.</summary>
        private const float RefreshSeconds = 1f;

        /// <summary>
        /// Reused buffer filled by NearbyContainers.Find and cleared after each refresh.
        /// </summary>
        private static readonly List<Container> s_nearby = new List<Container>();
        /// <summary>
        /// Maps each glowing chest to the Time.time at which its glow ends.
        /// </summary>
        private static readonly Dictionary<Container, float> s_glowing = new Dictionary<Container, float>();
        /// <summary>
        /// Collects keys to drop after the glow loop, since a dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        private static readonly List<Container> s_expired = new List<Container>();
        /// <summary>
        /// Maps a name token to its localized, lowercased, space-free form, so Matches localizes
        /// each token once.
        /// </summary>
        private static readonly Dictionary<string, string> s_localized =
            new Dictionary<string, string>();

        internal static bool Active => s_term.Length > 0;
        /// <summary>
        /// An open virtual keyboard also counts as focus, so gamepad typing keeps the inventory
        /// held open.
        /// </summary>
        internal static bool IsFocused => s_field != null
            && (s_field.isFocused || GuiInputField.VirtualKeyboardOpen);

        /// <summary>
        /// Call once per frame. focusPressed asks to move focus into the box.
        /// </summary>
        internal static void Update(Player player, bool focusPressed)
        {
            // Runs before the enabled check, so glows still expire and reset their materials after
            // the search is switched off.
            UpdateGlow();

            if (!Settings.SearchEnabled) return;

            if (!InventoryGui.IsVisible())
            {
                // Empties the box whenever the inventory is hidden, so the next opening starts
                // without a stale term.
                if (s_field != null && s_field.text.Length > 0) s_field.text = "";
                return;
            }

            // The UI is built lazily, the first time the inventory is visible and no earlier
            // attempt has failed.
            if (s_field == null && !s_failed) CreateUi();
            if (s_field == null) return;

            // Only activates the field when it is not already focused.
            if (focusPressed && !IsFocused) s_field.ActivateInputField();

            // Rescans at most once per RefreshSeconds while a term is set. A new term zeroes
            // s_nextRefresh, so it is scanned at once.
            if (Active && Time.time >= s_nextRefresh) RefreshResults(player);
        }

        internal static void HoldInventoryOpen(InventoryGui gui)
        {
            // Holds the gui's shown-frame counter at zero for as long as the box has focus.
            if (IsFocused) s_shownFrames(gui) = 0;
        }

        /// <summary>
        /// Only dims: matching items and empty slots keep whatever color the grid gave them.
        /// </summary>
        internal static void DimGrid(InventoryGrid grid)
        {
            if (!Active) return;

            Inventory inventory = s_gridInventory(grid);
            List<InventoryElement> elements = s_gridElements(grid);
            if (inventory == null || elements == null) return;

            int width = inventory.GetWidth();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Row-major slot index. In a grid 8 wide, an item at (3, 2) maps to element 19.
                int slot = item.m_gridPos.y * width + item.m_gridPos.x;
                // Items whose slot falls outside the element list are skipped rather than indexed.
                if (slot < 0 || slot >= elements.Count) continue;

                if (!Matches(item)) elements[slot].m_icon.color = DimmedIcon;
            }
        }

        /// <summary>
        /// Substring match on the normalized localized name. "Fine Wood" becomes "finewood", so the
        /// terms "ewo" or "fine wood" both match. A null item or an item with no name never
        /// matches.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item)
        {
            string internalName = item?.m_shared?.m_name;
            if (string.IsNullOrEmpty(internalName)) return false;

            if (!s_localized.TryGetValue(internalName, out string name))
            {
                // Normalized exactly as OnTextChanged normalizes the term, so spaces and case
                // never affect a match.
                name = Localization.instance.Localize(internalName).ToLowerInvariant().Replace(" ", "");
                s_localized[internalName] = name;
            }
            return name.Contains(s_term);
        }

        private static void OnTextChanged(string text)
        {
            // Null text is treated as empty, which turns the search off.
            s_term = (text ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            s_nextRefresh = 0f;
            // Clears the list as soon as the term is emptied. Glowing chests keep glowing until
            // their deadline passes.
            if (!Active && s_results != null) s_results.text = "";
        }

        /// <summary>
        /// Scans chests in SearchRange, totals the matching stacks per localized item name, then
        /// writes the nearest MaxChestsListed chests into the label. Every chest with a match also
        /// gets its glow deadline pushed out.
        /// </summary>
        private static void RefreshResults(Player player)
        {
            // The next rescan is scheduled first, so a chest scan happens at most once per
            // RefreshSeconds.
            s_nextRefresh = Time.time + RefreshSeconds;
            NearbyContainers.Find(player.transform.position, Settings.SearchRange, s_nearby);

            Container open = InventoryGuiAccess.OpenContainer();
            List<(Container chest, float distance, string summary)> hits =
                new List<(Container chest, float distance, string summary)>();

            foreach (Container container in s_nearby)
            {
                // The open container's items are already visible in its own grid.
                if (container == open) continue;

                // What matched, by item type, since the chest may hold hundreds of items.
                Dictionary<string, int> content = new Dictionary<string, int>();
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    if (!Matches(item)) continue;
                    string localizedName = Localization.instance.Localize(item.m_shared.m_name);
                    // A missing key leaves stacked at zero, so the first stack starts the total.
                    content.TryGetValue(localizedName, out int stacked);
                    content[localizedName] = stacked + item.m_stack;
                }
                // Chests without a match are neither listed nor lit.
                if (content.Count == 0) continue;

                // The largest totals come first. For example, Stone x120, Wood x40, Resin x3.
                string summary = string.Join(", ", content
                    .OrderByDescending(c => c.Value)
                    .Take(MaxItemsPerChest)
                    .Select(c => $"{c.Key} x{c.Value}")
                    .ToArray());
                if (content.Count > MaxItemsPerChest)
                    summary += $", +{content.Count - MaxItemsPerChest} more";

                hits.Add((container, Vector3.Distance(player.transform.position, container.transform.position), summary));
                // The deadline is refreshed on every scan that still finds a match, so the glow
                // lasts SearchGlowSeconds after the last such scan.
                s_glowing[container] = Time.time + Settings.SearchGlowSeconds;
            }
            // Cleared so the buffer holds no chest references between scans.
            s_nearby.Clear();

            if (s_results == null) return;
            if (hits.Count == 0)
            {
                // The range is printed without decimals.
                s_results.text = $"<color=#A0A0A0>Not in any chest within {Settings.SearchRange:0} m.</color>";
                return;
            }

            StringBuilder sb = new StringBuilder("<color=#FFD27F>In nearby chests:</color>\n");
            // Nearest first. With seven hits, five lines are shown and then "...and 2 more
            // chests".
            foreach ((Container chest, float distance, string summary) in
                hits.OrderBy(h => h.distance).Take(MaxChestsListed))
            {
                sb.Append($"{Localization.instance.Localize(chest.m_name)}, {distance:0} m: {summary}\n");
            }
            if (hits.Count > MaxChestsListed)
                sb.Append($"...and {hits.Count - MaxChestsListed} more chests\n");
            // The glow note appears only when glowing is enabled.
            if (Settings.SearchGlowSeconds > 0f)
                sb.Append($"<color=#A0A0A0>These chests glow for {Settings.SearchGlowSeconds:0} s.</color>");

            s_results.text = sb.ToString();
        }

        /// <summary>
        /// Pulses every glowing chest and resets the material of any chest whose glow is over. The
        /// chest has expired when it has been destroyed, its deadline has passed, or the search is
        /// disabled.
        /// </summary>
        private static void UpdateGlow()
        {
            if (s_glowing.Count == 0 || MaterialMan.instance == null) return;

            // The pulse swings between 0.1 and 1.0, with a period of 2π/4, about 1.57 s.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 4f);
            foreach (KeyValuePair<Container, float> glow in s_glowing)
            {
                Container chest = glow.Key;
                if (chest == null || Time.time > glow.Value || !Settings.SearchEnabled)
                {
                    s_expired.Add(chest);
                    continue;
                }

                GameObject target = GlowTarget(chest);
                MaterialMan.instance.SetValue(target, s_colorId, Color.Lerp(Color.white, GlowColor, pulse));
                // Emission runs from 0.05 to 0.5 times GlowColor as the pulse swings.
                MaterialMan.instance.SetValue(target, s_emissionId, GlowColor * (0.5f * pulse));
            }

            foreach (Container chest in s_expired)
            {
                s_glowing.Remove(chest);
                // Unity reports a destroyed chest as null, and it has no material left to reset.
                if (chest == null) continue;

                // Back to the material's own values.
                GameObject target = GlowTarget(chest);
                MaterialMan.instance.ResetValue(target, s_colorId);
                MaterialMan.instance.ResetValue(target, s_emissionId);
            }
            s_expired.Clear();
        }

        /// <summary>
        /// The whole build piece is targeted, so all of its renderers light up. UpdateGlow uses the
        /// same target for setting and resetting, so the reset undoes exactly what was set.
        /// </summary>
        private static GameObject GlowTarget(Container chest)
        {
            Piece piece = chest.GetComponentInParent<Piece>();
            return piece != null ? piece.gameObject : chest.gameObject;
        }

        /// <summary>
        /// Clones the build menu's search field under the inventory's player panel and adds a
        /// results label below it. Both are anchored to the panel's top-right corner with a
        /// top-left pivot, so they sit 12 units to the right of the panel.
        /// </summary>
        private static void CreateUi()
        {
            InventoryGui gui = InventoryGui.instance;
            // The build menu's own box serves as the template.
            GuiInputField template = Hud.instance != null && Hud.instance.m_buildUi != null
                ? s_buildSearch(Hud.instance.m_buildUi) : null;
            // Any missing piece marks the search as failed for the rest of the session, so Update
            // stops trying.
            if (gui == null || gui.m_player == null || template == null)
            {
                s_failed = true;
                InventoryModule.Log.LogWarning("The build menu's search box was not found, so the inventory search is unavailable.");
                return;
            }

            GameObject boxObj = Object.Instantiate(template.gameObject, gui.m_player, worldPositionStays: false);
            boxObj.name = "ValneTo_ItemSearch";
            // The clone inherits the template's active state, which may be off, so it is switched
            // on explicitly.
            boxObj.SetActive(true);

            RectTransform boxRt = (RectTransform)boxObj.transform;
            boxRt.anchorMin = boxRt.anchorMax = Vector2.one;
            boxRt.pivot = new Vector2(0f, 1f);
            boxRt.anchoredPosition = new Vector2(12f, 0f);
            // The box is 260 units wide and at least 32 tall, keeping a taller height from the
            // template.
            boxRt.sizeDelta = new Vector2(260f, Mathf.Max(32f, boxRt.sizeDelta.y));

            s_field = boxObj.GetComponent<GuiInputField>();
            // No UI navigation, so directional input does not move selection into or out of the
            // box.
            s_field.navigation = new Navigation { mode = Navigation.Mode.None };
            s_field.VirtualKeyboardOnActivate = true;
            s_field.VirtualKeyboardTitle = "Search items";
            // Clears any text copied from the template.
            s_field.text = "";

            if (s_field.placeholder is TMP_Text placeholder) placeholder.text = "Search items...";
            // The listener is added after the text is cleared, so that reset does not call
            // OnTextChanged.
            s_field.onValueChanged.AddListener(OnTextChanged);

            GameObject resultsObj = new GameObject("ValneTo_ItemSearchResults",
                typeof(RectTransform));
            RectTransform rt = (RectTransform)resultsObj.transform;
            rt.SetParent(gui.m_player, worldPositionStays: false);
            rt.anchorMin = rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0f, 1f);
            // Placed 8 units below the box's final height.
            rt.anchoredPosition = new Vector2(12f, -(boxRt.sizeDelta.y + 8f));
            rt.sizeDelta = new Vector2(360f, 260f);

            TMP_Text text = resultsObj.AddComponent<TextMeshProUGUI>();
            if (s_field.textComponent != null) text.font = s_field.textComponent.font;
            text.fontSize = 16f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.TopLeft;
            // The label ignores raycasts, so it does not block clicks on elements beneath it.
            text.raycastTarget = false;
            // Rich text is needed for the color tags that RefreshResults writes.
            text.richText = true;

            s_results = text;
        }
    }
}
