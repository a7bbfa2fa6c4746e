/*
 * Reads, checks and writes the single-item inventory that a managed pile keeps in its ZDO, and
 * recognises pile objects by prefab name and ZDO prefab hash. A payload sits under the items key
 * alongside a capacity and schema version, and a ZDO counts as managed only with a catalogued
 * prefab and a positive version. ReadInventory loads a payload inside a PileHydration scope, which
 * exposes the definition and capacity for that inventory while Inventory.Load runs, then validates
 * the result. Stored items get a private shared-data copy whose max stack equals capacity, and
 * VanillaCopy switches back to the game's own shared data.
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
    /// Built once from the catalog; ToDictionary throws during type initialisation if two prefabs
    /// hash alike.
    /// </summary>
    private static readonly Dictionary<int, PileDefinition> ByHash = PileCatalog.All.ToDictionary(d => d.Prefab.GetStableHashCode());
    internal static PileDefinition Definition(ZDO zdo) => zdo != null && ByHash.TryGetValue(zdo.GetPrefab(), out PileDefinition definition) ? definition : null;
    internal static bool IsPile(GameObject go)
    {
        if (go == null) return false;
        PileDefinition d = PileCatalog.Find(Utils.GetPrefabName(go.name)); if (d == null) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        // A pile needs a name resolving to a catalogued prefab and a live ZDO carrying that
        // prefab's hash.
        return view != null && view.IsValid() && view.GetZDO().GetPrefab() == d.Prefab.GetStableHashCode();
    }
    internal static bool IsManaged(ZDO zdo) => Definition(zdo) != null && zdo.GetInt(VersionKey, 0) > 0;
    internal static bool IsManaged(GameObject go) => IsPile(go) && IsManaged(go.GetComponent<ZNetView>().GetZDO());
    internal static string ItemName(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    /// <summary>
    /// Sums requirements that have an item and a positive amount. It yields 0 for an uncatalogued
    /// piece, missing resources or any requirement naming another item, and checked addition throws
    /// on overflow. One requirement of 50 of the pile's item gives 50.
    /// </summary>
    internal static int BuildCost(Piece piece)
    {
        int total = 0; if (piece == null || piece.m_resources == null) return 0;
        PileDefinition definition = PileCatalog.Find(Utils.GetPrefabName(piece.name)); if (definition == null) return 0;
        foreach (Piece.Requirement r in piece.m_resources)
            if (r != null && r.m_resItem != null && r.m_amount > 0)
            { if (Utils.GetPrefabName(r.m_resItem.name) != definition.ItemPrefab) return 0; total = checked(total + r.m_amount); }
        return total;
    }
    // Never delete, replace or refill a managed ZDO whose stored payload is
    // unreadable or unsupported.
    internal static Inventory ReadInventory(ZDO zdo, Sprite background = null)
    {
        // Requires an exact schema match; a missing version reads as 0 and is rejected too.
        if (zdo.GetInt(VersionKey, 0) != PileRules.Schema) throw new InvalidOperationException("Unsupported pile schema; preserving original ZDO.");
        byte[] payload = zdo.GetByteArray(ItemsKey);
        if (payload == null || payload.Length == 0) throw new InvalidOperationException("Managed pile has no inventory payload; it must not be refilled or deleted.");
        // Records are counted from the raw payload before loading, so the check below catches any
        // item the loader skips.
        int records = PileRules.SerializedRecords(payload);
        PileDefinition definition = Definition(zdo) ?? throw new InvalidOperationException("Unknown pile prefab.");
        int capacity = zdo.GetInt(CapacityKey, 0);
        Inventory inventory = new Inventory(definition.Prefab, background, 1, 1);
        using (PileHydration.Begin(inventory, definition, capacity)) inventory.Load(new ZPackage(payload));
        if (inventory.GetAllItems().Count != records) throw new InvalidOperationException("Inventory loader skipped an item; original payload retained.");
        Validate(inventory, capacity, definition.ItemPrefab);
        return inventory;
    }
    /// <summary>
    /// An empty inventory returns 0, but capacity must still be positive. Otherwise it needs
    /// exactly one record of the expected item in slot 0,0 with 1..capacity items. The item is
    /// normalized and its stack returned.
    /// </summary>
    internal static int Validate(Inventory inventory, int capacity, string expected = "Wood")
    {
        if (inventory == null || capacity <= 0) throw new InvalidOperationException("Invalid pile inventory/capacity.");
        List<ItemDrop.ItemData> items = inventory.GetAllItems(); if (items.Count == 0) return 0;
        if (items.Count != 1) throw new InvalidOperationException("Pile contains more than one item record.");
        ItemDrop.ItemData item = items[0];
        if (ItemName(item) != expected || item.m_stack <= 0 || item.m_stack > capacity || item.m_gridPos.x != 0 || item.m_gridPos.y != 0) throw new InvalidOperationException("Pile contains a foreign item, invalid slot or out-of-range stack.");
        NormalizeStoredItem(item, capacity);
        return item.m_stack;
    }
    internal static ItemDrop.ItemData NativeTemplate(string prefab)
    {
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) throw new InvalidOperationException("Missing item prefab: " + prefab);
        return drop.m_itemData;
    }
    /// <summary>
    /// MemberwiseClone is protected, hence the reflection call; copying before setting the max
    /// stack keeps the change off the shared data the item held before.
    /// </summary>
    internal static void NormalizeStoredItem(ItemDrop.ItemData item, int capacity)
    {
        if (item.m_shared.m_maxStackSize == capacity) return;
        item.m_shared = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(item.m_shared, null);
        item.m_shared.m_maxStackSize = capacity;
    }
    private static readonly MethodInfo CopyShared = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Swaps in the item prefab's shared data, undoing NormalizeStoredItem; throws if that prefab
    /// is missing.
    /// </summary>
    internal static ItemDrop.ItemData VanillaCopy(ItemDrop.ItemData item, int amount) => VanillaCopy(item, amount, NativeTemplate(ItemName(item)).m_shared);
    internal static ItemDrop.ItemData VanillaCopy(ItemDrop.ItemData item, int amount, ItemDrop.ItemData.SharedData native) { ItemDrop.ItemData copy = item.Clone(); copy.m_shared = native; copy.m_stack = amount; return copy; }
    internal static byte[] Serialize(Inventory inventory) { ZPackage package = new ZPackage(); inventory.Save(package); return package.GetArray(); }
}

/// <summary>
/// Scoped registration keyed by inventory. Begin pushes an entry, and Dispose restores the previous
/// one or removes it, so nested scopes unwind correctly. Find exposes the active definition and
/// capacity, and a second Dispose does nothing.
/// </summary>
internal sealed class PileHydration : IDisposable
{
    internal PileDefinition Definition { get; }
    internal int Capacity { get; }
    private readonly Inventory _inventory; private readonly PileHydration _previous; private bool _disposed;
    private static readonly Dictionary<Inventory, PileHydration> Active = new Dictionary<Inventory, PileHydration>();
    private PileHydration(Inventory inventory, PileDefinition definition, int capacity)
    { _inventory = inventory; Definition = definition; Capacity = capacity; Active.TryGetValue(inventory, out _previous); Active[inventory] = this; }
    internal static PileHydration Begin(Inventory inventory, PileDefinition definition, int capacity) => new PileHydration(inventory, definition, capacity);
    internal static PileHydration Find(Inventory inventory) => Active.TryGetValue(inventory, out PileHydration value) ? value : null;
    public void Dispose()
    { if (_disposed) return; _disposed = true; if (_previous == null) Active.Remove(_inventory); else Active[_inventory] = _previous; }
}
}
