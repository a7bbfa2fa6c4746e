/*
 * Holds the rules and helpers behind storing resources in vanilla piles. It splits pile meshes
 * into connected parts, orders those parts, and builds collision capsules and per-binding part
 * bitmasks. It also does the capacity and visual-count arithmetic, checks serialized payload
 * headers, handles translations and polls the inventory placement shortcut. A thread-static scope
 * carries pile-exclusion flags. The data path runs from Partition, which builds parts, to Order,
 * which ranks placements, to Masks, which reveals the first N placements of each group, and then
 * to UsePart, which tests the resulting bits. Plugin.Awake binds the config and installs the
 * Harmony patches before anything reads them, and Plugin.Update polls the shortcut every frame.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace VanillaPilePlus {
    internal static class NativePileTopology {
        /// <summary>
        /// Keeps one triangle-index list per source submesh, so material slots stay apart. Also
        /// holds an axis-aligned box over every vertex those triangles use.
        /// </summary>
        internal sealed class Part { internal int[][] Triangles = Array.Empty<int[]>(); internal float MinX, MinY, MinZ, MaxX, MaxY, MaxZ; }
        /// <summary>
        /// Uses union-find: each triangle joins its three corners, then vertices at the same
        /// quantized position are welded. Parts that touch without sharing an index therefore
        /// merge. Every malformed input throws, and more than 64 parts are rejected because
        /// collision masks hold one bit per part in a ulong.
        /// </summary>
        internal static Part[] Partition(float[] vertices, int[][] submeshes) {
            // Quantizes to a 1e-5 grid before welding, so 0.123454 gives 12345.4 and 0.123449
            // gives 12344.9, and both round to 12345 and weld. The 1e6 bound keeps the scaled
            // value well inside long range.
            long Q(float value) { if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1000000f) throw new InvalidDataException("Invalid native pile vertex."); return (long)Math.Round(value * 100000.0); }
            if (vertices == null || vertices.Length == 0 || vertices.Length % 3 != 0 || submeshes == null || submeshes.Length == 0) throw new InvalidDataException("Missing native pile mesh.");
            var count = vertices.Length / 3; var parent = Enumerable.Range(0, count).ToArray();
            // Uses path halving, which points each visited node at its grandparent and keeps trees
            // shallow without a rank array.
            int Find(int index) { while (parent[index] != index) { parent[index] = parent[parent[index]]; index = parent[index]; } return index; }
            // Has no union by rank: b's root simply hangs under a's root.
            void Join(int a, int b) { parent[Find(b)] = Find(a); }
            // Welding checks only vertices that some triangle references, so stray vertices cannot
            // add parts or trip the validation in Q.
            var used = new bool[count];
            foreach (var indices in submeshes) {
                if (indices == null || indices.Length % 3 != 0) throw new InvalidDataException("Non-triangle native pile.");
                // Checks indices against the vertex count before writing used[]. Joining a-b and
                // a-c places the whole triangle in one set.
                for (var i = 0; i < indices.Length; i += 3) { var a = indices[i]; var b = indices[i + 1]; var c = indices[i + 2]; if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count) throw new InvalidDataException("Invalid native pile index."); used[a] = used[b] = used[c] = true; Join(a, b); Join(a, c); }
            }
            // Maps each quantized position to the first vertex seen there; later vertices at that
            // position join it.
            var welded = new Dictionary<(long, long, long), int>();
            for (var i = 0; i < count; i++) if (used[i]) {
                var key = (Q(vertices[i * 3]), Q(vertices[i * 3 + 1]), Q(vertices[i * 3 + 2]));
                if (welded.TryGetValue(key, out var other)) Join(other, i); else welded.Add(key, i);
            }
            var groups = new Dictionary<int, List<int>[]>();
            for (var submesh = 0; submesh < submeshes.Length; submesh++) for (var i = 0; i < submeshes[submesh].Length; i += 3) {
                // Runs after every join, so each triangle resolves to its final root.
                var root = Find(submeshes[submesh][i]);
                // Gives every new group a list for each submesh, even if it stays empty, so
                // Part.Triangles always has submeshes.Length entries.
                if (!groups.TryGetValue(root, out var lists)) groups.Add(root, lists = Enumerable.Range(0, submeshes.Length).Select(_ => new List<int>()).ToArray());
                for (var j = 0; j < 3; j++) lists[submesh].Add(submeshes[submesh][i + j]);
            }
            // Zero groups is only reachable when every submesh is empty.
            if (groups.Count == 0 || groups.Count > 64) throw new InvalidDataException("Unsupported native pile part count: " + groups.Count);
            var result = new List<Part>();
            foreach (var lists in groups.Values) {
                var part = new Part {
                    Triangles = lists.Select(l => l.ToArray()).ToArray(), MinX = float.PositiveInfinity, MinY = float.PositiveInfinity, MinZ = float.PositiveInfinity,
                    MaxX = float.NegativeInfinity, MaxY = float.NegativeInfinity, MaxZ = float.NegativeInfinity
                };
                // Folds over indices, so a vertex repeated across triangles does not distort the
                // box.
                foreach (var index in lists.SelectMany(l => l)) {
                    part.MinX = Math.Min(part.MinX, vertices[index * 3]); part.MaxX = Math.Max(part.MaxX, vertices[index * 3]);
                    part.MinY = Math.Min(part.MinY, vertices[index * 3 + 1]); part.MaxY = Math.Max(part.MaxY, vertices[index * 3 + 1]);
                    part.MinZ = Math.Min(part.MinZ, vertices[index * 3 + 2]); part.MaxZ = Math.Max(part.MaxZ, vertices[index * 3 + 2]);
                }
                result.Add(part);
            }
            return result.ToArray();
        }
        /// <summary>
        /// The fields Binding and Part identify a mesh part. Bottom and Height are what Order sorts
        /// by, and X and Z give its horizontal position.
        /// </summary>
        internal sealed class Placement { internal int Binding, Part; internal float X, Y, Z, Bottom, Height; }
        /// <summary>
        /// Sorts bottom-up in layers and centre-out within a layer, so Masks reveals lower, central
        /// pieces first as stock grows. The layer step is 35% of the median positive height (upper
        /// median for even counts). For example, a median of 0.2 gives a step of 0.07, and bottoms
        /// 0, 0.05 and 0.08 fall into bands 0, 0 and 1. The trailing ThenBy keys make ties
        /// deterministic.
        /// </summary>
        internal static Placement[] Order(IEnumerable<Placement> input) {
            var placements = input.ToArray(); if (placements.Length == 0) return placements;
            var heights = placements.Where(p => p.Height > 0f).Select(p => p.Height).OrderBy(h => h).ToArray();
            // Falls back to 0.001 when no height is positive; the 0.00001 floor keeps the division
            // finite.
            double step = heights.Length == 0 ? 0.001 : Math.Max(0.00001, heights[heights.Length / 2] * 0.35);
            // Takes the centre from the X/Z bounding box of all placements, not from their mean.
            double bottom = placements.Min(p => p.Bottom); var x = (placements.Min(p => p.X) + placements.Max(p => p.X)) * 0.5; var z = (placements.Min(p => p.Z) + placements.Max(p => p.Z)) * 0.5;
            return placements.OrderBy(p => Math.Floor((p.Bottom - bottom) / step)).ThenBy(p => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z)).ThenBy(p => p.Bottom).ThenBy(p => p.X).ThenBy(p => p.Z).ThenBy(p => p.Binding).ThenBy(p => p.Part).ToArray();
        }
        internal static bool ExcludePath(string path) {
            // Matches case-insensitively by substring anywhere in the path.
            var value = path.ToLowerInvariant(); return value.Contains("snow") || value.Contains("destruction") || value.Contains("collision") || value.Contains("collider");
        }
    }

    internal static class WoodCollisionRules {
        /// <summary>
        /// Direction is the index (0, 1 or 2 for X, Y or Z) of the log's longest extent; Height is
        /// the full length along that axis.
        /// </summary>
        internal readonly struct Capsule { internal readonly int Direction; internal readonly float X, Y, Z, Radius, Height;
            internal Capsule(int direction, float x, float y, float z, float radius, float height) { Direction = direction; X = x; Y = y; Z = z; Radius = radius; Height = height; }
        }
        /// <summary>
        /// Requires exactly MaxVisualCopies logs. Each log's radius is half the larger of its two
        /// cross extents. For example, size (2, 0.4, 0.3) gives axis 0, radius 0.2 and height 2.
        /// Ties pick the lower axis. A length shorter than the diameter throws.
        /// </summary>
        internal static Capsule[] Build(NativeLogTopology.Log[] logs) {
            if (logs == null || logs.Length != PileRules.MaxVisualCopies) throw new InvalidDataException("Expected the native 12-log collision layout.");
            var result = new Capsule[logs.Length];
            for (var i = 0; i < logs.Length; i++) {
                var log = logs[i]; var size = new[] { log.MaxX - log.MinX, log.MaxY - log.MinY, log.MaxZ - log.MinZ };
                var axis = size[0] >= size[1] && size[0] >= size[2] ? 0 : size[1] >= size[2] ? 1 : 2;
                var radius = Math.Max(size[(axis + 1) % 3], size[(axis + 2) % 3]) * 0.5f;
                if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f || float.IsNaN(size[axis]) || float.IsInfinity(size[axis]) || size[axis] < radius * 2f) throw new InvalidDataException("Unexpected native log collision dimensions.");
                result[i] = new Capsule(axis, log.CenterX, log.CenterY, log.CenterZ, radius, size[axis]);
            }
            return result;
        }
        /// <summary>
        /// Caps at min(capacity, 12). For example, stored 5 and capacity 50 gives ceil(5*12/50) = 2
        /// logs.
        /// </summary>
        internal static int Visible(int stored, int capacity) => PileRules.VisualCount(stored, capacity, PileRules.MaxVisualCopies);
    }

    internal static class PileCollisionRules {
        /// <summary>
        /// Returns false for null, for the Coins item and for heap definitions.
        /// </summary>
        internal static bool Supports(PileDefinition definition)
            => definition != null && definition.ItemPrefab != "Coins" && !definition.Heap;
        /// <summary>
        /// For each ordered group, only the first NativeVisualCount placements set their Part bit
        /// in their Binding's mask. For example, 8 placements with stored 30 and capacity 100 gives
        /// ceil(240/100) = 3. Several groups may write into the same binding's mask.
        /// </summary>
        internal static ulong[] Masks(int stored, int capacity, int bindings, IEnumerable<NativePileTopology.Placement[]> groups) {
            var result = new ulong[bindings];
            foreach (var group in groups) {
                var count = PileRules.NativeVisualCount(stored, capacity, group.Length);
                for (var i = 0; i < count; i++) {
                    var placement = group[i];
                    // The Part check matters because C# masks a ulong shift count to its low six
                    // bits, so 1UL << 64 would silently equal bit 0.
                    if (placement.Binding < 0 || placement.Binding >= bindings || placement.Part < 0 || placement.Part >= 64) throw new InvalidDataException("Invalid native collision binding.");
                    result[placement.Binding] |= 1UL << placement.Part;
                }
            }
            return result;
        }
        /// <summary>
        /// Needs a finite box with strictly positive extent on every axis, so a flat part is
        /// rejected.
        /// </summary>
        internal static void ValidateBounds(NativePileTopology.Part part) {
            var min = new[] { part.MinX, part.MinY, part.MinZ }; var max = new[] { part.MaxX, part.MaxY, part.MaxZ };
            for (var i = 0; i < 3; i++) if (float.IsNaN(min[i]) || float.IsInfinity(min[i]) || float.IsNaN(max[i]) || float.IsInfinity(max[i]) || max[i] <= min[i]) throw new InvalidDataException("Invalid native collision dimensions.");
        }
        /// <summary>
        /// A bit set in the mask does nothing unless both flags are also true.
        /// </summary>
        internal static bool UsePart(bool partial, bool active, ulong mask, int part) => partial && active && (mask & (1UL << part)) != 0;
    }

    internal static class PileInteraction {
        /// <summary>
        /// Reaches a non-public InventoryGrid method by reflection and invokes it with no arguments
        /// to find the hovered slot.
        /// </summary>
        private static readonly MethodInfo Hovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        /// <summary>
        /// Gives direct access to InventoryGui.m_dragItem so selection is refused while an item is
        /// being dragged.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Passes a null language when Localization has no instance, which makes PileText fall back
        /// to English.
        /// </summary>
        internal static string Text(string key, params object[] args)
            => PileText.Get(Localization.instance?.GetSelectedLanguage(), key, args);
        private static bool Held(KeyCode key) {
            // Subtracting KeyCode.Mouse0 gives mouse button index 0 to 6.
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return ZInput.GetMouseButton(key - KeyCode.Mouse0);
            // Treats the left and right variants of Shift, Control and Alt as one key, so either
            // side satisfies the shortcut.
            if (key == KeyCode.RightShift || key == KeyCode.LeftShift) return ZInput.GetKey(KeyCode.RightShift) || ZInput.GetKey(KeyCode.LeftShift);
            if (key == KeyCode.RightControl || key == KeyCode.LeftControl) return ZInput.GetKey(KeyCode.RightControl) || ZInput.GetKey(KeyCode.LeftControl);
            if (key == KeyCode.RightAlt || key == KeyCode.LeftAlt) return ZInput.GetKey(KeyCode.RightAlt) || ZInput.GetKey(KeyCode.LeftAlt);
            return ZInput.GetKey(key);
        }
        internal static bool ShortcutHeld() {
            var shortcut = Plugin.PlacementShortcut.Value;
            // A None main key disables the shortcut. An empty modifier list passes All trivially.
            return shortcut.MainKey != KeyCode.None && Held(shortcut.MainKey) && shortcut.Modifiers.All(Held);
        }
        internal static string ShortcutLabel()
            => string.Join(" + ", Plugin.PlacementShortcut.Value.Modifiers.Concat(new[] { Plugin.PlacementShortcut.Value.MainKey }).Select(ZInput.KeyCodeToDisplayName));
        /// <summary>
        /// Accepts only the player's own grid, with nothing being dragged and a local player
        /// present. Item support is delegated to PartialPilePlacement.IsSupported.
        /// </summary>
        internal static bool CanSelect(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
            => gui != null && grid != null && DragItem(gui) == null && Player.m_localPlayer != null && grid.GetInventory() == Player.m_localPlayer.GetInventory()
                && PartialPilePlacement.IsSupported(item);
        /// <summary>
        /// Runs every frame from Plugin.Update, with the cheap checks first.
        /// </summary>
        internal static void UpdateShortcut() {
            if (!Plugin.EnablePileStorage.Value || !InventoryGui.IsVisible() || !ShortcutHeld()) return;
            var shortcut = Plugin.PlacementShortcut.Value;
            // When the main key is Mouse0, as in the default, this per-frame poll never arms
            // placement.
            if (shortcut.MainKey == KeyCode.Mouse0) return;
            // Requires the key to go down in this frame, so holding the chord arms only once.
            var pressed = shortcut.MainKey >= KeyCode.Mouse0 && shortcut.MainKey <= KeyCode.Mouse6 ? ZInput.GetMouseButtonDown(shortcut.MainKey - KeyCode.Mouse0) : ZInput.GetKeyDown(shortcut.MainKey);
            if (!pressed) return;
            var gui = InventoryGui.instance; var grid = gui.m_playerGrid;
            var element = Hovered.Invoke(grid, null) as InventoryElement;
            if (element == null) return;
            // Resolves the item through the hovered element's grid coordinates.
            var item = grid.GetInventory().GetItemAt(element.Position.x, element.Position.y);
            if (CanSelect(gui, grid, item)) PartialPilePlacement.Arm(gui, grid, item);
        }
        internal static void AddInventoryHint(InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip) {
            if (!Plugin.EnablePileStorage.Value || Plugin.PlacementShortcut.Value.MainKey == KeyCode.None || !CanSelect(InventoryGui.instance, grid, item)) return;
            // Appends the hint after a blank line, with the shortcut label substituted into the
            // translated text.
            tooltip.m_text += "\n\n" + Text("vpp_shortcut", ShortcutLabel());
        }
    }

    /// <summary>
    /// Forms a per-thread stack of flag scopes meant for using blocks, where the innermost live
    /// scope decides both flags. Dispose pops every disposed scope from the top. If outer A is
    /// disposed before inner B, nothing pops until B is disposed, and then both unwind to A's
    /// predecessor.
    /// </summary>
    internal sealed class PileResourceScope : IDisposable {
        /// <summary>
        /// Being ThreadStatic gives each thread its own stack, so a scope on one thread does not
        /// affect queries on another.
        /// </summary>
        [ThreadStatic] private static PileResourceScope _current;
        private readonly PileResourceScope _previous;
        private readonly bool _exclude;
        private readonly bool _blockAccess;
        private bool _disposed;
        /// <summary>
        /// With no open scope, both flags read false.
        /// </summary>
        internal static bool ExcludePiles => _current?._exclude == true;
        internal static bool BlockPileAccess => _current?._blockAccess == true;
        internal PileResourceScope(bool exclude) : this(exclude, false) { }
        internal PileResourceScope(bool exclude, bool blockAccess) { _previous = _current; _exclude = exclude; _blockAccess = blockAccess; _current = this; }
        public void Dispose() { _disposed = true; while (_current?._disposed == true) _current = _current._previous; }
    }

    internal static class PileRules {
        internal const string PiecePrefab = "wood_stack", ItemPrefab = "Wood";
        /// <summary>
        /// MaxVisualCopies also fixes the number of logs WoodCollisionRules.Build demands.
        /// </summary>
        internal const int Schema = 1, MaxVisualCopies = 12;
        internal static bool IsWood(string prefab) => string.Equals(prefab, ItemPrefab, StringComparison.Ordinal);
        internal static bool CanInsert(string prefab, int stored, int amount, int capacity) => CanInsert(ItemPrefab, prefab, stored, amount, capacity);
        /// <summary>
        /// Requires an exact ordinal prefab match, positive capacity, stored within 0..capacity,
        /// and an amount that fits. With capacity 50 and stored 45, an amount of 5 passes and 6
        /// fails. Because stored is range-checked first, capacity - stored cannot overflow.
        /// </summary>
        internal static bool CanInsert(string expected, string prefab, int stored, int amount, int capacity)
            => !string.IsNullOrEmpty(expected) && string.Equals(expected, prefab, StringComparison.Ordinal) && capacity > 0 && stored >= 0 && stored <= capacity && amount > 0 && amount <= capacity - stored;
        internal static int InsertAmount(string expected, string prefab, int stored, int requested, int capacity)
            => requested <= 0 || !CanInsert(expected, prefab, stored, 1, capacity) ? 0 : Math.Min(requested, capacity - stored);
        /// <summary>
        /// Capping units at capacity means a pile holding fewer items than copies shows one copy
        /// per item.
        /// </summary>
        internal static int VisualCount(int stored, int capacity, int maximum = MaxVisualCopies) => NativeVisualCount(stored, capacity, Math.Min(capacity, maximum));
        internal static int NativeVisualCount(int stored, int capacity, int units)
            => stored <= 0 || capacity <= 0 || units <= 0 ? 0 : (int)Math.Min(units, ((long)stored * units + capacity - 1) / capacity);
        internal static double HeapScale(int stored, int capacity)
            => capacity <= 0 || stored <= 0 ? 0 : Math.Pow(Math.Min(1, (double)stored / capacity), 1.0 / 3.0);
        internal static int StockChunk(int amount, int nativeMaximum)
            => amount < 0 || nativeMaximum <= 0 ? throw new ArgumentOutOfRangeException() : Math.Min(amount, nativeMaximum);
        internal static bool NeedsNativeTransfer(int capacity, int nativeMaximum) => capacity != nativeMaximum;
        internal static bool CanDelete(bool ready, bool owner, bool loading, bool destroying, bool faulted, int stored)
            => ready && owner && !loading && !destroying && !faulted && stored == 0;
        /// <summary>
        /// checked makes an overflowing product throw OverflowException instead of wrapping.
        /// </summary>
        internal static int RollbackReserve(int piles, int vanillaCost) => checked(piles * vanillaCost);
        internal static int SerializedRecords(byte[] bytes) {
            // Reads the header little-endian: a 32-bit format value in bytes 0-3, which must equal
            // 110, then a 16-bit record count in bytes 4-5. The result is therefore 0 or 1.
            if (bytes == null || bytes.Length < 6) throw new InvalidDataException("Missing/truncated pile payload.");
            var schema = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
            if (schema != 110) throw new InvalidDataException("Unsupported inventory format " + schema + "; original payload retained.");
            var records = bytes[4] | (bytes[5] << 8);
            if (records > 1) throw new InvalidDataException("Serialized pile has more than one slot.");
            return records;
        }
    }

    internal static class PileText {
        /// <summary>
        /// Loads in the static initializer, so a missing resource or bad row surfaces on first use
        /// as TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Translations = Load();
        internal static IEnumerable<string> Languages => Translations.Keys;
        /// <summary>
        /// Assumes an English column exists and takes it as the full key set.
        /// </summary>
        internal static IEnumerable<string> Keys => Translations["English"].Keys;
        /// <summary>
        /// The header row names a language for each column after the first, and each data row gives
        /// a key followed by one value per language. Blank lines are skipped. Duplicate keys, or
        /// language headers that match case-insensitively, throw from Dictionary.Add.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Load() {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            const string resource = "VanillaPilePlus.localization.tsv";
            using (var stream = typeof(PileText).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("Missing pile translations."))
            using (var reader = new StreamReader(stream)) {
                var headers = reader.ReadLine().Split('\t');
                for (var i = 1; i < headers.Length; i++)
                    result.Add(headers[i], new Dictionary<string, string>(StringComparer.Ordinal));
                for (string line; (line = reader.ReadLine()) != null;) {
                    if (line.Trim().Length == 0) continue;
                    var values = line.Split('\t');
                    if (values.Length != headers.Length || string.IsNullOrWhiteSpace(values[0])) throw new InvalidDataException("Invalid pile translation row.");
                    for (var i = 1; i < headers.Length; i++) result[headers[i]].Add(values[0], values[i]);
                }
            }
            return result;
        }
        /// <summary>
        /// Maps several spellings of Brazilian Portuguese and Traditional Chinese onto the column
        /// names. It falls back to English when the language or value is missing or empty, and
        /// throws for a key English lacks. Formatting uses the invariant culture, so numeric
        /// arguments look the same in every language.
        /// </summary>
        internal static string Get(string language, string key, params object[] args) {
            if (language == "Portuguese" || language == "PortugueseBrazilian" || language == "Portuguese (Brazil)") language = "Portuguese_Brazilian";
            if (language == "ChineseTrad" || language == "Chinese_Traditional" || language == "Chinese (Traditional)") language = "Chinese_Trad";
            string text = null;
            if (language != null && Translations.TryGetValue(language, out var dictionary)) dictionary.TryGetValue(key, out text);
            if (string.IsNullOrEmpty(text) && !Translations["English"].TryGetValue(key, out text)) throw new ArgumentException("Unknown pile message: " + key, nameof(key));
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
        }
    }

    /// <summary>
    /// Requires Jotunn, loads after the two optional mods when they are present, and requires every
    /// peer to run the mod with a matching patch version.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("local.craftfromcontainers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ZenDragon.ZenHoverItem", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "mironia.valheim.vanillapileplus", ModName = "VanillaPilePlus", Version = "1.0.4";
        /// <summary>
        /// Assigned in Awake. Trace and Error use null-conditional calls, so they do nothing before
        /// then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> EnablePileStorage, ExcludePilesFromPileBuilding, BlockPileAccessWhenBuildingPiles, DebugLogging, DynamicPileCollision;
        internal static ConfigEntry<KeyboardShortcut> PlacementShortcut;
        private Harmony _harmony;
        /// <summary>
        /// Binds the config before PatchAll so patched code can read the values. The
        /// ConsumptionHook warning is checked only after patching, and both integrations share the
        /// same Harmony instance.
        /// </summary>
        private void Awake() {
            Log = Logger;
            EnablePileStorage = Config.Bind("General", "EnablePileStorage", true, "Enable storage for newly built supported vanilla piles and inventory pile placement. Existing managed piles remain protected when disabled. Restart after changing.");
            DebugLogging = Config.Bind("Logging", "DebugLogging", false, "Enable detailed diagnostic logging.");
            // The default Alt + Mouse0 chord still shows the tooltip hint, although
            // UpdateShortcut's poll skips a Mouse0 main key.
            PlacementShortcut = Config.Bind("Controls", "PlacementShortcut", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt), "Place the hovered resource stack from the player inventory. Default: Alt + left mouse button. Set None to disable. Left/right modifier keys are interchangeable.");
            // Marked admin-only through Jotunn's ConfigurationManagerAttributes.
            DynamicPileCollision = Config.Bind("Experimental", "DynamicPileCollision", true, new ConfigDescription("Make pile collision follow the visible resource parts. Coin piles keep their usual collision. Server-synchronized. Removing resources can remove support for objects above; refilling a pile can push nearby objects.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExcludePilesFromPileBuilding = Config.Bind("Compatibility", "ExcludePilesFromPileBuilding", true, "Exclude pile storage from crafting-mod resource sources when building another pile. Player inventory and ordinary containers remain available. Supported: friendly_neighbor CraftFromContainers.");
            BlockPileAccessWhenBuildingPiles = Config.Bind("Compatibility", "BlockPileAccessWhenBuildingPiles", true, "Report managed piles as busy and inaccessible only during pile-building resource queries and payment. Does not change real busy/access state. Supports mods that check Container.IsInUse or CheckAccess; caches and direct item edits may bypass it.");
            _harmony = new Harmony(Guid); _harmony.PatchAll();
            if (BlockPileAccessWhenBuildingPiles.Value && !PartialPilePlacement.ConsumptionHook) Logger.LogWarning("Pile-building busy/access protection disabled: native placement payment hook is unavailable.");
            CraftFromContainersIntegration.Install(_harmony);
            ZenHoverItemIntegration.Install(_harmony);
            PileCommands.Register();
            Logger.LogInfo(ModName + " " + Version + " loaded; " + PileCatalog.All.Length + " vanilla pile types (1x1). Install on every peer. Uses Valheim's normal ZDO/container ownership protocol.");
        }
        private void OnDestroy() { Logger.LogInfo("Plugin stopping. Saved managed-pile data is retained."); }
        /// <summary>
        /// Polls the shortcut before PartialPilePlacement.Tick, every frame.
        /// </summary>
        private void Update() { PileInteraction.UpdateShortcut(); PartialPilePlacement.Tick(); }
        internal static void Trace(string message) { if (DebugLogging?.Value == true) Log?.LogInfo(message); }
        /// <summary>
        /// Concatenating the exception appends its full ToString text, including the stack trace.
        /// </summary>
        internal static void Error(string message, Exception error = null) => Log?.LogError(message + (error == null ? "" : ": " + error));
    }
}
