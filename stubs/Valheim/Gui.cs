// Stand-in for Valheim's screens and camera (InventoryGui, InventoryGrid, InventoryElement, Hud,
// BuildUi, Terminal, Console, Chat, Menu, TextInput, StoreGui, Minimap, MessageHud, DamageText,
// GameCamera, GUIFramework.GuiInputField): what each screen holds and whether it is open or
// focused, the console's commands, and the messages shown. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        public static bool VirtualKeyboardOpen;

        public bool VirtualKeyboardOnActivate;
        public string VirtualKeyboardTitle = "";
    }
}

/// <summary>One slot of an inventory grid.</summary>
public class InventoryElement
{
    public Image m_icon;
    public Vector2i m_pos;
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Lays out one element per slot, row by row, and shows each item's icon at full colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        while (m_elements.Count < width * height)
        {
            var go = new GameObject("element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var element = new InventoryElement { m_icon = go.AddComponent<Image>() };
            element.m_pos = new Vector2i(m_elements.Count % width, m_elements.Count / width);
            m_elements.Add(element);
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            element.m_icon.color = Color.white;
        }
    }

    public InventoryElement GetElement(int x, int y, int width) => m_elements[y * width + x];
}

public class InventoryGui : MonoBehaviour
{
    private const int CloseAfterFrames = 5;

    public static InventoryGui instance;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    public List<TMP_Text> m_recipeRequirementList = new List<TMP_Text>();

    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private int m_shownFrames;
    private bool m_visible;
    private Recipe m_craftRecipe;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_shownFrames = 0;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_dragItem = null;
    }

    /// <summary>The inventory key closes it, once it has been open for a few frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null)
        {
            return;
        }
        if (m_shownFrames > CloseAfterFrames && ZInput.GetButtonDown("Inventory"))
        {
            Hide();
            return;
        }
        m_shownFrames++;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
        }
        if (m_craftRecipe != null)
        {
            for (int i = 0; i < m_craftRecipe.m_resources.Length && i < m_recipeRequirementList.Count; i++)
            {
                SetupRequirement(m_recipeRequirementList[i], m_craftRecipe.m_resources[i], player, true, 1);
            }
        }
    }

    /// <summary>Picks an item up with the mouse, to move it to another slot.</summary>
    public void OnSelectedItem(ItemDrop.ItemData item) => m_dragItem = item;

    public void OnSelectedRecipe(Recipe recipe) => m_craftRecipe = recipe;

    /// <summary>Crafts the selected recipe when the player has what it needs.</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1))
        {
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount;
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        player.GetInventory().AddItem(item);
    }

    /// <summary>Shows how many of the requirement the player has against how many it takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetupRequirement(TMP_Text element, Piece.Requirement req, Player player, bool craft, int quality)
    {
        int need = req.GetAmount(quality);
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        element.text = have + "/" + need;
        return have >= need;
    }
}

public class BuildUi : MonoBehaviour
{
    [SerializeField]
    private GuiInputField m_searchField;

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildUi m_buildUi;
    private bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(Localization.instance.Localize(text));
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public static DamageText instance;

    /// <summary>Every text shown, with where it appeared.</summary>
    public readonly List<KeyValuePair<Vector3, string>> m_texts = new List<KeyValuePair<Vector3, string>>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_texts.Add(new KeyValuePair<Vector3, string>(pos, text));
    }
}

/// <summary>
/// The console and the chat. Commands live in one table shared by every terminal; a typed line
/// runs the command named by its first word.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// The isCheat argument is ignored in this stub, so a cheat command such as spawn runs
        /// whenever it is typed; Valheim marks such commands as cheats and runs them only when
        /// cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_initialized;

    public RectTransform m_chatWindow;
    public GuiInputField m_input;

    /// <summary>Every line the terminal printed, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_initialized)
        {
            return;
        }
        s_initialized = true;
        new ConsoleCommand("help", "Shows the commands.", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
        new ConsoleCommand("spawn", "spawn [name] [amount] [level] [p|e] - p puts items in your inventory, e equips them", Spawn, true);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else
        {
            AddString("Unknown command " + args[0]);
        }
    }

    /// <summary>Spawns a prefab in front of the player; items may go into the inventory, or be equipped.</summary>
    private static void Spawn(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (player == null || prefab == null)
        {
            args.Context.AddString(args.Length < 2 ? "Usage: spawn [name] [amount] [level] [p|e]" : player == null ? "There is no player to spawn in front of." : "Missing object " + args[1]);
            return;
        }
        int amount = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 1;
        int level = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 1;
        string mode = args.Length > 4 ? args[4] : "";
        for (int i = 0; i < amount; i++)
        {
            Vector3 at = player.transform.position + player.transform.forward * 2f + Vector3.up;
            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            ItemDrop item = go.GetComponent<ItemDrop>();
            Character character = go.GetComponent<Character>();
            if (item != null)
            {
                item.m_itemData.m_quality = level;
                if (mode == "p" || mode == "e")
                {
                    ItemDrop.ItemData data = item.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    ZNetScene.instance.Destroy(go);
                    player.GetInventory().AddItem(data);
                    if (mode == "e")
                    {
                        player.EquipItem(data);
                    }
                }
            }
            else if (character != null && level > 1)
            {
                character.SetLevel(level);
            }
        }
        args.Context.AddString("Spawning object " + prefab.name);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;
}

/// <summary>The game's pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

/// <summary>The dialog that asks for a text, such as a sign's or a pet's name.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(string topic, int charLimit) => m_visible = true;

    public void Hide() => m_visible = false;
}

/// <summary>A trader's store.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    /// <summary>The box for naming a map pin.</summary>
    public GuiInputField m_nameInput;

    private void Awake()
    {
        instance = this;
    }

    public static bool InTextInput() => instance != null && instance.m_nameInput != null && instance.m_nameInput.isFocused;
}

/// <summary>Follows the local player from behind and above, at its eye.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            return;
        }
        transform.rotation = player.m_eye.rotation;
        transform.position = player.m_eye.position - transform.forward * m_distance;
    }
}
