/*
 * Reads, checks and writes the contents of managed piles, which are stored as a serialized
 * single-slot inventory in the pile's ZDO under stable-hash keys. ReadInventory opens a
 * PileHydration scope while the inventory loads, so code handling the load can find the pile's
 * definition and capacity through PileHydration.Find. Validate then enforces one in-range record
 * in slot 0,0. NormalizeStoredItem lifts the stored item's maximum stack to the capacity on a
 * private copy of its shared data, and VanillaCopy puts the native shared data back for items
 * leaving the pile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VanillaPilePlus
{
    internal static class PileData
    {
        internal static readonly int VersionKey = "VanillaPilePlus_Version".GetStableHashCode();
        internal static readonly int CapacityKey = "VanillaPilePlus_Capacity".GetStableHashCode();
        internal static readonly int ItemsKey = "items".GetStableHashCode();
        /// <summary>
        /// Maps each prefab name's stable hash to its definition, the same value ZDO.GetPrefab
        /// returns. ToDictionary throws if two definitions share a hash.
        /// </summary>
        private static readonly Dictionary<int, PileDefinition> ByHash = PileCatalog.All.ToDictionary(
            d => d.Prefab.GetStableHashCode());
        /// <summary>
        /// A reflected MemberwiseClone gives a shallow copy of an item's SharedData.
        /// </summary>
        private static readonly MethodInfo CopyShared = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static PileDefinition Definition(ZDO zdo)
        {
            PileDefinition definition;
            return zdo != null && ByHash.TryGetValue(zdo.GetPrefab(), out definition) ? definition : null;
        }
        internal static bool IsPile(GameObject go)
        {
            if (go == null) return false;
            // The object's name and its ZDO prefab hash must both point to the same catalogued
            // pile.
            PileDefinition definition = PileCatalog.Find(Utils.GetPrefabName(go.name));
            if (definition == null) return false;
            var view = go.GetComponent<ZNetView>();
            return view != null && view.IsValid() &&
                view.GetZDO().GetPrefab() == definition.Prefab.GetStableHashCode();
        }
        internal static bool IsManaged(ZDO zdo)
        {
            // Any positive version counts as managed, although ReadInventory accepts only version
            // 1.
            return Definition(zdo) != null && zdo.GetInt(VersionKey, 0) > 0;
        }
        internal static bool IsManaged(GameObject go)
        {
            return IsPile(go) && IsManaged(go.GetComponent<ZNetView>().GetZDO());
        }
        internal static string ItemName(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }
        internal static int BuildCost(Piece piece)
        {
            int total = 0;
            if (piece == null || piece.m_resources == null) return 0;
            // Returns 0 for non-piles and for any recipe that needs a different item, so callers
            // comparing with a capacity reject it. Requirements that are null or not positive are
            // skipped. For example, 10 and 40 wood give 50.
            PileDefinition definition = PileCatalog.Find(Utils.GetPrefabName(piece.name));
            if (definition == null) return 0;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                    continue;
                if (Utils.GetPrefabName(requirement.m_resItem.name) != definition.ItemPrefab) return 0;
                // Overflow throws instead of wrapping.
                total = checked(total + requirement.m_amount);
            }
            return total;
        }
        internal static Inventory ReadInventory(
            ZDO zdo, Sprite background = null)
        {
            if (zdo.GetInt(VersionKey) != 1)
                throw new InvalidOperationException("Unsupported pile schema; preserving original ZDO.");
            byte[] raw = zdo.GetByteArray(ItemsKey);
            if (raw == null || raw.Length == 0)
                throw new InvalidOperationException(
                    "Managed pile has no inventory payload; it must not be refilled or deleted.");
            // The record count is taken from the raw bytes beforehand so that records dropped by
            // the loader are detected.
            int expected = PileRules.SerializedRecords(raw);
            PileDefinition definition = Definition(zdo) ?? throw new InvalidOperationException("Unknown pile prefab.");
            int capacity = zdo.GetInt(CapacityKey);
            var inventory = new Inventory(definition.Prefab, background, 1, 1);
            // The hydration scope covers only the Load call and is removed when it ends.
            using (PileHydration.Begin(inventory, definition, capacity))
                inventory.Load(new ZPackage(raw));
            if (inventory.GetAllItems().Count != expected)
                throw new InvalidOperationException(
                    "Inventory loader skipped an item; original payload retained.");
            Validate(inventory, capacity, definition.ItemPrefab);
            return inventory;
        }
        internal static int Validate(Inventory inventory, int capacity, string expected = "Wood")
        {
            if (inventory == null || capacity <= 0)
                throw new InvalidOperationException("Invalid pile inventory/capacity.");
            var items = inventory.GetAllItems();
            // An empty pile is valid and holds 0.
            if (items.Count == 0) return 0;
            if (items.Count != 1) throw new InvalidOperationException("Pile contains more than one item record.");
            ItemDrop.ItemData item = items[0];
            if (ItemName(item) != expected || item.m_stack <= 0 || item.m_stack > capacity ||
                item.m_gridPos.x != 0 || item.m_gridPos.y != 0)
                throw new InvalidOperationException(
                    "Pile contains a foreign item, invalid slot or out-of-range stack.");
            NormalizeStoredItem(item, capacity);
            return item.m_stack;
        }
        internal static ItemDrop.ItemData NativeTemplate(string prefab)
        {
            var source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (drop == null) throw new InvalidOperationException("Missing item prefab: " + prefab);
            return drop.m_itemData;
        }
        internal static void NormalizeStoredItem(ItemDrop.ItemData item, int capacity)
        {
            // When the maximum already equals the capacity, the shared data is left alone.
            // Otherwise it is copied first, so the shared data of other items is not changed.
            if (item.m_shared.m_maxStackSize == capacity) return;
            item.m_shared = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(item.m_shared, null);
            item.m_shared.m_maxStackSize = capacity;
        }
        internal static ItemDrop.ItemData VanillaCopy(ItemDrop.ItemData item, int amount)
        {
            return VanillaCopy(item, amount, NativeTemplate(ItemName(item)).m_shared);
        }
        internal static ItemDrop.ItemData VanillaCopy(
            ItemDrop.ItemData item, int amount, ItemDrop.ItemData.SharedData native)
        {
            // Clones the item, then swaps in the native shared data, undoing NormalizeStoredItem
            // for items leaving the pile.
            ItemDrop.ItemData result = item.Clone();
            result.m_shared = native; result.m_stack = amount; return result;
        }
        internal static byte[] Serialize(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }
    }

    internal sealed class PileHydration : IDisposable
    {
        /// <summary>
        /// Per inventory, only the newest scope is visible. Each scope remembers the one it
        /// replaced.
        /// </summary>
        private static readonly Dictionary<Inventory, PileHydration> Active =
            new Dictionary<Inventory, PileHydration>();
        private readonly Inventory _inventory;
        private readonly PileHydration _previous;
        private bool _disposed;

        internal PileDefinition Definition { get; }
        internal int Capacity { get; }

        private PileHydration(Inventory inventory, PileDefinition definition, int capacity)
        {
            _inventory = inventory; Definition = definition; Capacity = capacity;
            Active.TryGetValue(inventory, out _previous);
            Active[inventory] = this;
        }
        internal static PileHydration Begin(Inventory inventory, PileDefinition definition, int capacity)
        {
            return new PileHydration(inventory, definition, capacity);
        }
        internal static PileHydration Find(Inventory inventory)
        {
            PileHydration value; return Active.TryGetValue(inventory, out value) ? value : null;
        }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Disposing puts back the outer scope, or removes the entry when there is none. A
            // second Dispose does nothing.
            if (_previous == null) Active.Remove(_inventory);
            else Active[_inventory] = _previous;
        }
    }
}
