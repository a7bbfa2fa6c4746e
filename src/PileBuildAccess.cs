using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus
{
    // Opens a resource scope for building a managed pile: the first flag excludes piles from
    // source lists, the second blocks direct access to pile inventories.
    internal static class PileBuildAccess
    {
        internal static PileResourceScope Begin(Piece piece)
        {
            // Only pieces whose prefab name is in the catalogue count as managed piles; a null
            // piece opens a scope with both flags false.
            bool managedPile = piece != null && PileCatalog.Find(Utils.GetPrefabName(piece.name)) != null;
            return new PileResourceScope(
                managedPile && Plugin.ExcludePilesFromPileBuilding.Value,
                managedPile && Plugin.BlockPileAccessWhenBuildingPiles.Value && PartialPilePlacement.ConsumptionHook);
        }

        internal static bool IsUnavailable(Container container)
        {
            return PileResourceScope.BlockPileAccess && PileInventoryRegistry.IsPileContainer(container);
        }
    }
}
