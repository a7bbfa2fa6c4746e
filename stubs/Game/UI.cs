// A plain stand-in for the game's assembly, written for this project (not the game's code): the
// inventory window and its grids, the HUD (hover text, piece info, centre messages), localization,
// keyboard and mouse input, and the console. What the game would show is written to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's interface layer. InventoryGui shows the player's inventory and a container's
/// inventory as two InventoryGrids, and marks the container in use while it is open. Clicks on
/// either grid go to OnSelectedItem, which picks up, drops or Ctrl-quick-moves stacks. Hud
/// refreshes the hover text and the selected piece's cost on each Update, Localization resolves
/// $tokens, and ZInput answers key queries from keys the host sets. Terminal runs registered
/// console commands and echoes its output to the console.
/// </summary>
public class InventoryElement
{
    public Vector2i Position;
}

public class UITooltip
{
    public string m_topic = "", m_text = "";
}

/// <summary>One inventory shown as a grid of slots; clicks and drops on it.</summary>
public class InventoryGrid
{
    public enum Modifier { Select, Move }

    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The slot under the mouse, if any.</summary>
    public InventoryElement m_hovered;
    private readonly Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public InventoryGrid(Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> onSelected) => m_onSelected = onSelected;

    public Inventory GetInventory() => m_inventory;
    public InventoryElement GetHoveredElement() => m_hovered;

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory; m_hovered = null; m_elements.Clear();
        for (int y = 0; inventory != null && y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++) m_elements.Add(new InventoryElement { Position = new Vector2i(x, y) });
    }

    /// <summary>A left click on a slot; with Ctrl held it is a quick move.</summary>
    public void OnLeftClick(InventoryElement element)
    {
        Modifier modifier = ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, modifier);
    }

    /// <summary>A dragged amount of a stack lands on a slot of this grid.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData itemAt = m_inventory.GetItemAt(pos.x, pos.y);
        if (itemAt == item) return true;
        if (itemAt != null && !itemAt.IsSameType(item)) return false;
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        return true;
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
        tooltip.m_text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new InventoryGrid(OnSelectedItem);
        m_containerGrid = new InventoryGrid(OnSelectedItem);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the window with the player's inventory, and the container's beside it when there is one.</summary>
    public void Show(Container container)
    {
        m_visible = true;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        if (container == null) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
        m_containerGrid.UpdateInventory(container.GetInventory());
    }

    public void Hide()
    {
        CloseContainer();
        m_dragItem = null;
        m_visible = false;
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }

    /// <summary>Drops the dragged stack on the slot; otherwise quick-moves (Move) or picks up (Select) the item.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            m_dragItem = null; m_dragInventory = null;
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory other = grid.GetInventory() == Player.m_localPlayer.GetInventory() ? m_currentContainer?.GetInventory() : Player.m_localPlayer.GetInventory();
            other?.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        m_dragItem = item; m_dragInventory = grid.GetInventory(); m_dragAmount = item.m_stack;
    }

    public void OnTakeAll()
    {
        if (m_currentContainer != null) m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    public void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.StackAll(Player.m_localPlayer);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public string m_hoverText = "", m_pieceInfo = "";
    public bool m_pieceSelectionVisible;

    private void Awake() => instance = this;

    public static void HidePieceSelection()
    {
        if (instance != null) instance.m_pieceSelectionVisible = false;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Hoverable hoverable = player.m_hovering != null ? player.m_hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverText = hoverable != null ? hoverable.GetHoverText() : "";
        Piece piece = player.GetSelectedPiece();
        if (piece != null) SetupPieceInfo(piece);
        else m_pieceInfo = "";
    }

    /// <summary>The selected build piece and what it costs.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        m_pieceInfo = Localization.instance.Localize(piece.m_name + ": "
            + string.Join(", ", piece.m_resources.Select(r => r.GetAmount(0) + " " + r.m_resItem.m_itemData.m_shared.m_name)));
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    public MessageHud() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        Console.WriteLine("[" + type + " message] " + text);
    }
}

/// <summary>Replaces $word tokens with the selected language's words; $KEY_button gives the bound key.</summary>
public class Localization
{
    public static Localization instance;
    public string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization() => instance = this;

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>
    /// A token with no entry stays as written, so $msg_inuse with no word added is left unchanged;
    /// the game shows an unknown token in square brackets instead.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", match =>
        match.Groups[1].Value.StartsWith("KEY_") ? ZInput.KeyCodeToDisplayName(ZInput.GetButtonKey(match.Groups[1].Value.Substring(4)))
        : m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

/// <summary>
/// Keys and mouse buttons held now, and the frame each went down. The host presses and releases
/// them with SetKey; a press shows as "down" on the next frame.
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_held = new Dictionary<KeyCode, int>();
    /// <summary>
    /// Bindings are fixed in this stub, with no way to rebind them, unlike the game's remappable
    /// controls.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Use"] = KeyCode.E
    };
    private static int s_ignoreMouseUntil = -1;

    public static void SetKey(KeyCode key, bool down)
    {
        if (!down) s_held.Remove(key);
        else if (!s_held.ContainsKey(key)) s_held[key] = Time.frameCount + 1;
    }

    private static bool Ignored(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 && Time.frameCount <= s_ignoreMouseUntil;
    public static bool GetKey(KeyCode key) => s_held.ContainsKey(key) && !Ignored(key);
    public static bool GetKeyDown(KeyCode key) => s_held.TryGetValue(key, out int frame) && frame == Time.frameCount && !Ignored(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    /// <summary>Buttons without a key here (the gamepad's) are never held.</summary>
    public static KeyCode GetButtonKey(string name) => s_buttons.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;
    public static bool GetButton(string name) => GetButtonKey(name) != KeyCode.None && GetKey(GetButtonKey(name));
    public static bool GetButtonDown(string name) => GetButtonKey(name) != KeyCode.None && GetKeyDown(GetButtonKey(name));
    public static void IgnoreMouseInputForFrames(int frames) => s_ignoreMouseUntil = Time.frameCount + frames;

    /// <summary>The button's press of this frame is used up; it stays held.</summary>
    public static void ResetButtonStatus(string name)
    {
        KeyCode key = GetButtonKey(name);
        if (s_held.ContainsKey(key)) s_held[key] = -1;
    }

    public static string KeyCodeToDisplayName(KeyCode key) => key.ToString();
}

/// <summary>The game's console: typed lines run the command named by their first word.</summary>
public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static Terminal instance;
    public List<string> m_chatBuffer = new List<string>();

    public Terminal()
    {
        instance = this;
        if (!commands.ContainsKey("help"))
            new ConsoleCommand("help", "Shows the console commands", args =>
            {
                foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(command.Command + " - " + command.Description);
            });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        AddString("> " + text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args.Args[0] + ". Type help for a list of commands.");
    }
}
