/*
 * Drives a headless game session from text commands. Start points the config folder, creates the
 * game content, hands the plug-in assemblies to the chainloader and builds a player, and Run then
 * passes each trimmed, nonblank line to Execute. Execute maps the first word to a host action that
 * works on the inventory window, the player, the input keys or the scene directly. The action then
 * steps a few 0.1 s frames so per-frame code can react, and prints what changed; any other first
 * word goes to the in-game terminal. The piles listing, look and Target share one numbering:
 * loaded non-workbench pieces ordered by their ZDOID's ID, counted from 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: sets up the stand-in world, loads the plug-ins as BepInEx does, steps frames,
    /// and turns input lines into clicks and keys (host actions) or console lines.
    /// </summary>
    public sealed class Host
    {
        /// <summary>Seconds per frame: three frames after each action let a pile's 0.25 s poll run.</summary>
        public const float FrameTime = 0.1f;
        public Player Player { get; private set; }
        /// <summary>
        /// Set only by Look and kept as an id rather than a GameObject, so Target looks it up again
        /// through ZNetScene on every use.
        /// </summary>
        private ZDOID m_looked;

        /// <summary>Starts the game, loads the plug-ins (the two third-party ones only when asked) and sets up the player.</summary>
        public static Host Start(bool craftFromContainers, bool zenHoverItem, string configPath = null)
        {
            // Has to come before Chainloader.Start, because each plug-in's constructor opens its
            // .cfg under Paths.ConfigPath and would not see a later change.
            if (configPath != null) Paths.ConfigPath = configPath;
            GameContent.Create();
            List<Assembly> plugins = new List<Assembly> { typeof(Jotunn.Main).Assembly, typeof(VanillaPilePlus.Plugin).Assembly };
            if (craftFromContainers) plugins.Add(typeof(CraftFromContainers.ContainerIndex).Assembly);
            if (zenHoverItem) plugins.Add(typeof(ZenHoverItem.ZenHoverItemPlugin).Assembly);
            // The chainloader orders these by their declared dependencies, so list order only
            // decides between plug-ins that do not depend on one another. A plug-in whose hard
            // dependency is absent is logged and skipped rather than thrown.
            Chainloader.Start(plugins);
            Host host = new Host();
            host.SetUp();
            return host;
        }

        /// <summary>A player holding a stone axe, with a hammer and some resources, beside a workbench.</summary>
        public void SetUp()
        {
            // The new object is active, so AddComponent runs Awake at once and the inventory
            // exists before the Give calls below.
            Player = new GameObject("Player").AddComponent<Player>();
            // Player.Update returns early for any player other than m_localPlayer, so without this
            // no key press would reach placement.
            Player.m_localPlayer = Player;
            foreach ((string item, int amount) in new[] { ("AxeStone", 1), ("Hammer", 1), ("Wood", 150), ("Copper", 40), ("Stone", 50), ("Coins", 300) })
                Give(item, amount);
            Player.EquipItem(Find("AxeStone"), false);
            // Puts a workbench three metres along x, near the player's start, for pieces whose
            // recipe names a crafting station when HaveRequirements checks for one.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(3f, 0f, 0f), Quaternion.identity);
            Step(3);
        }

        public void Run(TextReader input)
        {
            // Reads until the reader returns null; blank lines are skipped, so Execute always gets
            // at least one word from here.
            for (string line; (line = input.ReadLine()) != null;)
                if (line.Trim().Length > 0) Execute(line.Trim());
        }

        public void Step(int frames)
        {
            // Each frame advances the engine by FrameTime, so Step(3) covers 0.3 s, which is past
            // a 0.25 s poll.
            for (int i = 0; i < frames; i++) EngineLoop.Step(FrameTime);
        }

        /// <summary>A host action does what that click or key does in the game; any other line goes to the console.</summary>
        public void Execute(string line)
        {
            // RemoveEmptyEntries folds runs of spaces. An empty line would leave words empty and
            // make words[0] throw, but Run never passes one.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = string.Join(" ", words.Skip(1));
            // Reads word index as an int, or else gives the fallback: for "give Wood 20",
            // Number(2, 1) is 20, and for "give Wood" or "give Wood x" it is 1.
            int Number(int index, int fallback) => words.Length > index && int.TryParse(words[index], out int n) ? n : fallback;
            // Defaults: look without a number picks the newest pile (Piles().Count), and take
            // without a number moves the whole stack in the first slot. Put and give move one
            // item, and wait steps one frame. Place holds the left button for two frames; cancel
            // holds the right button for one.
            Action action = words[0] switch
            {
                "build" => () => Build(rest),
                "look" => () => Look(Number(1, Piles().Count)),
                "open" => () => { if (Target() is GameObject pile) Player.Interact(pile, false, false); Step(3); ShowWindow(); },
                "take" => () => Take(words.Length > 1 ? Number(1, 0) : (int?)null),
                "takeall" => () => { InventoryGui.instance.OnTakeAll(); Step(3); ShowWindow(); },
                "put" => () => Put(words.Length > 1 ? words[1] : "", Number(2, 1)),
                "stackall" => () => { InventoryGui.instance.OnStackAll(); Step(3); ShowWindow(); },
                "close" => () => { InventoryGui.instance.Hide(); Step(3); },
                "hover" => () => { Player.m_hovering = Target(); Step(1); Console.WriteLine(Hud.instance.m_hoverText); },
                "select" => () => Select(rest),
                "tooltip" => () => Tooltip(rest),
                "place" => () => Press(KeyCode.Mouse0, 2),
                "cancel" => () => Press(KeyCode.Mouse1, 1),
                "destroy" => () => { if (Target() is GameObject pile) Player.RemovePiece(pile.GetComponent<Piece>()); Step(3); },
                "leave" => () => { ZNetScene.instance.RemoveObjects(); Step(3); },
                "return" => () => { ZNetScene.instance.CreateObjects(); Step(3); },
                "give" => () => Give(rest.Split(' ')[0], Number(2, 1)),
                "wait" => () => Step(Number(1, 1)),
                "inventory" => ShowInventory,
                "piles" => ShowPiles,
                _ => null
            };
            // An unknown first word sends the whole line, unechoed, to the terminal and then steps
            // three frames; host actions are echoed with "> " before they run.
            if (action == null) { Terminal.instance.TryRunCommand(line); Step(3); return; }
            Console.WriteLine("> " + line);
            action();
        }

        /// <summary>The item's last stack in the inventory.</summary>
        private ItemDrop.ItemData Find(string item) => Player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab.name == item);

        private void Give(string item, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) { Console.WriteLine("No such item: " + item); return; }
            // Adds full stacks until the rest fits: with amount 120 and a maximum of 50, the loop
            // adds 50, then 50, then 20.
            for (int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize; amount > 0; amount -= max)
                Player.GetInventory().AddItem(item, Math.Min(amount, max), 1, 0, 0L, "");
        }

        /// <summary>The loaded build pieces other than workbenches, oldest first.</summary>
        private static List<Piece> Piles() => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Where(p => p.GetComponent<CraftingStation>() == null && p.GetComponent<ZNetView>().IsValid())
            .OrderBy(p => p.GetComponent<ZNetView>().GetZDO().m_uid.ID).ToList();

        /// <summary>The pile picked by look, else the newest.</summary>
        private GameObject Target()
        {
            GameObject looked = ZNetScene.instance.FindInstance(m_looked);
            // If the looked-at id gives no loaded object, the last pile in Piles order is used
            // instead; the result is null only when that list is empty too.
            GameObject target = looked != null ? looked : Piles().LastOrDefault()?.gameObject;
            if (target == null) Console.WriteLine("No pile in front of the player.");
            return target;
        }

        private void Look(int number)
        {
            List<Piece> piles = Piles();
            // Numbers run from 1 to Piles().Count, matching the piles listing; anything else, such
            // as look 0, only prints a message and keeps the old choice.
            if (number < 1 || number > piles.Count) { Console.WriteLine("No pile #" + number); return; }
            m_looked = piles[number - 1].GetComponent<ZNetView>().GetZDO().m_uid;
            Player.m_hovering = piles[number - 1].gameObject;
            Console.WriteLine("Looking at #" + number + " " + Utils.GetPrefabName(piles[number - 1].name));
        }

        /// <summary>Takes the hammer, selects the piece and clicks to place it.</summary>
        private void Build(string piece)
        {
            Piece prefab = ZNetScene.instance.GetPrefab(piece)?.GetComponent<Piece>();
            if (prefab == null) { Console.WriteLine("No such piece: " + piece); return; }
            // Player.Update ignores attack input while the inventory window is visible, so the
            // window is closed before the click.
            InventoryGui.instance.Hide();
            // Keeps any held tool that already has build pieces, and otherwise equips the last
            // Hammer stack. With no hammer, EquipItem fails, SetSelectedPiece returns false and
            // the click places nothing.
            if (Player.m_rightItem?.m_shared.m_buildPieces == null) Player.EquipItem(Find("Hammer"), false);
            Player.SetSelectedPiece(prefab);
            // One frame lets UpdatePlacementGhost create the ghost, whose position and rotation
            // PlacePiece copies.
            Step(1);
            Press(KeyCode.Mouse0, 1);
        }

        /// <summary>Holds a key or mouse button for some frames, then lets go.</summary>
        private void Press(KeyCode key, int frames)
        {
            // The key stays down for the given frames so each frame's update sees it; after
            // release, three more frames let the result settle.
            ZInput.SetKey(key, true);
            Step(frames);
            ZInput.SetKey(key, false);
            Step(3);
        }

        private void Take(int? amount)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the stack in slot (0, 0) of the open container is taken; with no container open
            // or that slot empty, the method only reports.
            ItemDrop.ItemData stack = gui.m_currentContainer?.GetInventory().GetItemAt(0, 0);
            if (stack == null) { Console.WriteLine("No open pile with stock."); return; }
            // Without a number, the stack is clicked with the Move modifier; with one, that many
            // items are dropped from the container into the player's first empty slot.
            if (amount == null) gui.OnSelectedItem(gui.m_containerGrid, stack, Vector2i.zero, InventoryGrid.Modifier.Move);
            else gui.m_playerGrid.DropItem(gui.m_currentContainer.GetInventory(), stack, amount.Value, Player.GetInventory().FindEmptySlot());
            Step(3);
            ShowWindow();
        }

        private void Put(string item, int amount)
        {
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData stack = Find(item);
            if (gui.m_currentContainer == null || stack == null) { Console.WriteLine("Needs an open pile and " + item + " in the inventory."); return; }
            // Drops amount items from the player's last stack of that item into the container's
            // slot (0, 0).
            gui.m_containerGrid.DropItem(Player.GetInventory(), stack, amount, Vector2i.zero);
            Step(3);
            ShowWindow();
        }

        /// <summary>The placement shortcut (Alt + left click unless configured otherwise) on the item's slot.</summary>
        private void Select(string item)
        {
            // Find matches the drop prefab's name, so item is a prefab name such as Wood, and it
            // takes the last matching stack.
            ItemDrop.ItemData stack = Find(item);
            if (stack == null) { Console.WriteLine("No " + item + " in the inventory."); return; }
            InventoryGui gui = InventoryGui.instance;
            // Opens the player's inventory with no container, so the grid elements exist to hover
            // and click.
            gui.Show(null);
            // First throws if no element sits at the stack's grid position.
            InventoryElement element = gui.m_playerGrid.m_elements.First(e => e.Position == stack.m_gridPos);
            gui.m_playerGrid.m_hovered = element;
            // Reads VanillaPilePlus's own binding of Controls/PlacementShortcut. TryGetEntry finds
            // only an entry the plug-in has already bound with this type, and leaves entry null
            // otherwise.
            Chainloader.PluginInfos[VanillaPilePlus.Plugin.Guid].Instance.Config.TryGetEntry("Controls", "PlacementShortcut", out ConfigEntry<KeyboardShortcut> entry);
            // Puts the modifiers first, then the main key, and drops None: a shortcut of Mouse0
            // with LeftAlt gives [LeftAlt, Mouse0], and Empty gives no keys.
            KeyCode[] keys = entry.Value.Modifiers.Append(entry.Value.MainKey).Where(k => k != KeyCode.None).ToArray();
            foreach (KeyCode key in keys) ZInput.SetKey(key, true);
            // Holding Mouse0 does not click a grid element by itself, so a left click is sent when
            // the main key is Mouse0 or the shortcut is empty. Other main keys are only held for
            // the frame.
            if (entry.Value.MainKey == KeyCode.Mouse0 || keys.Length == 0) gui.m_playerGrid.OnLeftClick(element);
            Step(1);
            foreach (KeyCode key in keys) ZInput.SetKey(key, false);
            // If the click picked the stack up as a drag item instead, clicking the same slot with
            // Select puts it back.
            if (gui.m_dragItem != null)
            {
                Console.WriteLine("Picked up " + Name(gui.m_dragItem) + "; put back.");
                gui.OnSelectedItem(gui.m_playerGrid, null, stack.m_gridPos, InventoryGrid.Modifier.Select);
            }
            Step(3);
            // Reports only when a piece ended up selected and the window has closed; it prints the
            // piece info and the ghost's meshes.
            if (Player.GetSelectedPiece() != null && !InventoryGui.IsVisible()) Console.WriteLine("Build: " + Hud.instance.m_pieceInfo + "\n  ghost " + Describe(Player.m_placementGhost));
        }

        private void Tooltip(string item)
        {
            ItemDrop.ItemData stack = Find(item);
            if (stack == null) { Console.WriteLine("No " + item + " in the inventory."); return; }
            InventoryGui.instance.Show(null);
            UITooltip tooltip = new UITooltip();
            // Fills the tooltip as hovering that slot would and prints its topic and text; the
            // inventory window stays open.
            InventoryGui.instance.m_playerGrid.CreateItemTooltip(stack, tooltip);
            Console.WriteLine(tooltip.m_topic + "\n" + tooltip.m_text);
        }

        private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack;

        private void ShowWindow()
        {
            Container container = InventoryGui.instance.m_currentContainer;
            if (container != null) Console.WriteLine("Window: " + Localization.instance.Localize(container.m_name) + ": "
                + (container.GetInventory().NrOfItems() == 0 ? "empty" : string.Join(", ", container.GetInventory().GetAllItems().Select(Name))));
            ShowInventory();
        }

        private void ShowInventory()
            => Console.WriteLine("Inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i => Name(i) + (i.m_equipped ? " (equipped)" : ""))));

        private static void ShowPiles()
        {
            List<Piece> piles = Piles();
            for (int i = 0; i < piles.Count; i++)
            {
                Container container = piles[i].GetComponent<Container>();
                Console.WriteLine("#" + (i + 1) + " " + Utils.GetPrefabName(piles[i].name) + " " + piles[i].GetComponent<ZNetView>().GetZDO().m_uid + ": "
                    + (container == null ? "no storage" : container.GetInventory().NrOfItems() == 0 ? "empty" : string.Join(", ", container.GetInventory().GetAllItems().Select(Name))));
                Console.WriteLine("  " + Describe(piles[i].gameObject));
            }
            // Counts every ZDO known to ZDOMan, not only piles, minus the valid views in the
            // scene: 7 ids with 5 live views print 2.
            Console.WriteLine(piles.Count + " piles; unloaded objects: " + (ZDOMan.instance.m_objectsByID.Count - UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v.IsValid())));
            ItemDrop[] ground = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            Console.WriteLine("On the ground: " + (ground.Length == 0 ? "nothing" : string.Join(", ", ground.Select(d => Name(d.m_itemData)))));
        }

        /// <summary>What each mesh filter shows and which colliders are solid.</summary>
        public static string Describe(GameObject pile)
        {
            // Builds the path below the pile without the pile's own name: the pile itself gives
            // "", a child c gives "c", and c's child g gives "c/g".
            string Path(Transform node) => node == pile.transform ? "" : (node.parent == pile.transform ? "" : Path(node.parent) + "/") + node.name;
            IEnumerable<string> meshes = pile.GetComponentsInChildren<MeshFilter>(true).Select(f => Path(f.transform) + ": " + f.sharedMesh.name + ", "
                + Enumerable.Range(0, f.sharedMesh.subMeshCount).Sum(s => f.sharedMesh.GetTriangles(s).Length / 3) + " triangles, height " + f.sharedMesh.bounds.size.y.ToString("0.00"));
            // Colliders are grouped by the first path part ("" for those on the pile itself), then
            // counted by type name without "Collider" and by state. Two enabled non-trigger
            // BoxColliders and one trigger under high can give "high 2 Box solid 1 Box off".
            IEnumerable<string> colliders = pile.GetComponentsInChildren<Collider>(true).GroupBy(c => Path(c.transform).Split('/')[0])
                .Select(g => g.Key + " " + string.Join(" ", g.GroupBy(c => c.GetType().Name.Replace("Collider", "") + (c.enabled && !c.isTrigger ? " solid" : " off"))
                    .Select(k => k.Count() + " " + k.Key)));
            return string.Join("\n  ", meshes) + "\n  colliders: " + string.Join("; ", colliders);
        }
    }
}
