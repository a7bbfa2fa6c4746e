/*
 * Maps each pile's Inventory to its PileStorage, so a container can be recognised as a pile by the
 * inventory it holds.
 */
using System.Collections.Generic;
namespace VanillaPilePlus
{
    internal static class PileInventoryRegistry
    {
        internal static readonly Dictionary<Inventory, PileStorage> Entries = new Dictionary<Inventory, PileStorage>();
        internal static bool IsPileContainer(Container container)
        {
            Inventory inventory = container?.GetInventory();
            return inventory != null && Entries.ContainsKey(inventory);
        }
    }
}
