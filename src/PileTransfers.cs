/*
 * Moves pile stock out in stacks that fit the item's normal maximum stack size, for piles whose
 * capacity the rules judge too large for a native transfer. A withdrawal adds each slice to the
 * destination, counts the resource before and after to see how much actually arrived, and removes
 * only that amount from the pile. Dropping on destruction spawns world items slice by slice and
 * removes each slice only after its drop succeeds.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus;

internal static class PileTransfers
{
    /// <summary>
    /// The positional AddItem overload is private, so it is called through reflection to place a
    /// slice at a given grid cell.
    /// </summary>
    private static readonly MethodInfo AddAt = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

    internal static bool NeedsNativeTransfer(Inventory source)
    {
        PileStorage storage;
        // Only inventories registered in the pile map qualify; the decision compares pile capacity
        // with the resource's native maximum stack size.
        return source != null && PileStorage.Inventories.TryGetValue(source, out storage) && PileRules.NeedsNativeTransfer(storage.Capacity, PileData.NativeTemplate(storage.Resource).m_shared.m_maxStackSize);
    }

    // Each slice is added to the destination before it is removed from the pile; only the
    // amount that actually arrived is removed, and a failed removal aborts the transfer.
    internal static bool TryWithdraw(Inventory destination, Inventory source, ItemDrop.ItemData item, int amount, out bool complete, int x = -1, int y = -1)
    {
        complete = false;
        // Returning false hands the move back to the normal path; moves into another pile are
        // never handled here.
        if (!NeedsNativeTransfer(source) || PileStorage.Inventories.ContainsKey(destination)) return false;
        PileStorage storage = PileStorage.Inventories[source];
        // Returning true with complete still false consumes the request without moving anything.
        if (!storage.CanMutate || item == null || PileData.ItemName(item) != storage.Resource) return true;
        // For example, a request of 500 on a stack of 300 moves at most 300.
        int remaining = Math.Min(amount, item.m_stack);
        int requested = remaining;
        int max = PileData.NativeTemplate(storage.Resource).m_shared.m_maxStackSize;
        while (remaining > 0)
        {
            int slice = PileRules.StockChunk(remaining, max);
            if (x >= 0 && y >= 0)
            {
                // With a target cell, the slice is cut to the free space on that cell, and a
                // different item there or a full cell stops the loop.
                ItemDrop.ItemData current = destination.GetItemAt(x, y);
                if (current != null && !current.IsSameType(item)) break;
                slice = Math.Min(slice, max - (current?.m_stack ?? 0));
                if (slice <= 0) break;
            }
            int before = Count(destination, storage.Resource);
            ItemDrop.ItemData part = PileData.VanillaCopy(item, slice);
            if (x >= 0 && y >= 0) AddAt.Invoke(destination, new object[] { part, slice, x, y, false });
            else destination.AddItem(part);
            // Counting before and after, clamped to the slice, measures what was really accepted,
            // including a partial add into a nearly full inventory.
            int moved = Math.Min(slice, Math.Max(0, Count(destination, storage.Resource) - before));
            if (moved == 0) break;
            if (!source.RemoveItem(item, moved)) throw new InvalidOperationException("Pile source changed during stock transfer.");
            // Zeroing the stack once the item has left the inventory keeps the caller's item
            // reference from still showing stock.
            if (!source.ContainsItem(item)) item.m_stack = 0;
            remaining -= moved;
            // A short add means the destination is full, and a targeted cell takes at most one
            // slice, so either case ends the loop.
            if (moved < slice || (x >= 0 && y >= 0)) break;
        }
        // complete is true only when something was requested and all of it moved.
        complete = requested > 0 && remaining == 0;
        return true;
    }

    internal static int Count(Inventory inventory, string resource)
    {
        return inventory.GetAllItems().Where(i => PileData.ItemName(i) == resource).Sum(i => i.m_stack);
    }

    internal static void DropContents(Inventory inventory, Vector3 position, Action progress = null)
    {
        // Iterates over a copy because RemoveItem changes the inventory's item list during the
        // loop.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
        {
            int max = PileData.NativeTemplate(PileData.ItemName(item)).m_shared.m_maxStackSize;
            int remaining = item.m_stack;
            while (remaining > 0)
            {
                int slice = PileRules.StockChunk(remaining, max);
                // Each drop spawns 0.7 units above the position. A failed drop throws before its
                // removal, so the stock not yet dropped stays in the inventory.
                if (ItemDrop.DropItem(PileData.VanillaCopy(item, slice), 0, position + Vector3.up * 0.7f, Quaternion.identity) == null)
                    throw new InvalidOperationException("DropItem failed; remaining resources retained.");
                inventory.RemoveItem(item, slice);
                remaining -= slice;
                progress?.Invoke();
            }
        }
    }
}
