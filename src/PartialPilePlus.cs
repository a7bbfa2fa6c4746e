/*
 * Describes the vanilla resource stacks and how a partial pile is chosen and placed. PileCatalog
 * maps each stack prefab to its item and full vanilla amount. PartialPileRules derives per-item
 * limits from that catalog and picks the smallest stack that holds an amount.
 * PartialPlacementTransaction runs one debit-then-publish sequence with rollback.
 * PlacementAttackGuard suppresses the attack input from the press that placed a pile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus
{
    /// <summary>
    /// In the catalog, Heap is set only for treasure_pile.
    /// </summary>
    internal sealed class PileDefinition
    {
        internal string Prefab { get; }
        internal string ItemPrefab { get; }
        internal int VanillaCost { get; }
        internal bool Heap { get; }
        internal PileDefinition(string prefab, string item, int cost, bool heap = false)
        {
            Prefab = prefab; ItemPrefab = item; VanillaCost = cost; Heap = heap;
        }
    }

    internal static class PileCatalog
    {
        // Vanilla single-resource stacks with the resource each holds and its full amount.
        internal static readonly PileDefinition[] All =
        {
            new PileDefinition("wood_stack", "Wood", 50),
            new PileDefinition("wood_core_stack", "RoundLog", 50),
            new PileDefinition("wood_fine_stack", "FineWood", 50),
            new PileDefinition("wood_yggdrasil_stack", "YggdrasilWood", 50),
            new PileDefinition("blackwood_stack", "Blackwood", 50),
            new PileDefinition("wood_frost_stack", "Frostwood", 50),
            new PileDefinition("stone_pile", "Stone", 50),
            new PileDefinition("flint_pile", "Flint", 50),
            new PileDefinition("coal_pile", "Coal", 50),
            new PileDefinition("blackmarble_pile", "BlackMarble", 50),
            new PileDefinition("grausten_pile", "Grausten", 50),
            new PileDefinition("obsidian_pile", "Obsidian", 50),
            new PileDefinition("bone_stack", "BoneFragments", 50),
            new PileDefinition("skull_pile", "Charredskull", 50),
            new PileDefinition("bar_copper_stack", "Copper", 30),
            new PileDefinition("bar_tin_stack", "Tin", 30),
            new PileDefinition("bar_bronze_stack", "Bronze", 30),
            new PileDefinition("bar_iron_stack", "Iron", 30),
            new PileDefinition("bar_silver_stack", "Silver", 30),
            new PileDefinition("bar_blackmetal_stack", "BlackMetal", 30),
            new PileDefinition("bar_flametal_stack", "FlametalNew", 30),
            new PileDefinition("bar_gold_stack", "Gold", 30),
            new PileDefinition("treasure_stack", "Coins", 99),
            new PileDefinition("treasure_pile", "Coins", 999, heap:true)
        };
        /// <summary>
        /// ToDictionary throws on a duplicate Prefab, so each catalog prefab must be unique.
        /// Lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, PileDefinition> ByName =
            All.ToDictionary(d => d.Prefab, StringComparer.Ordinal);
        internal static PileDefinition Find(string prefab)
        {
            PileDefinition value;
            // A null prefab returns null instead of reaching the dictionary, which would throw on
            // a null key.
            return prefab != null && ByName.TryGetValue(prefab, out value) ? value : null;
        }
    }

    internal static class PartialPileRules
    {
        internal static bool Supports(string resource) { return Limit(resource) > 0; }
        /// <summary>
        /// Returns the largest VanillaCost among entries holding the item. Coins gives 999, from
        /// treasure_pile rather than treasure_stack's 99. An unknown item gives 0, so Supports is
        /// false.
        /// </summary>
        internal static int Limit(string resource)
        {
            int capacity = 0;
            foreach (PileDefinition definition in PileCatalog.All)
            {
                if (definition.ItemPrefab == resource) capacity = Math.Max(capacity, definition.VanillaCost);
            }
            return capacity;
        }
        /// <summary>
        /// Picks the cheapest entry that can hold the amount. For Coins, 50 selects treasure_stack,
        /// 500 selects treasure_pile, and 1000 selects nothing. Because the comparison is strict,
        /// equal costs keep the earlier catalog entry.
        /// </summary>
        internal static PileDefinition Select(string resource, int amount)
        {
            if (amount <= 0) return null;
            PileDefinition selected = null;
            foreach (PileDefinition definition in PileCatalog.All)
            {
                if (!ValidStack(definition, resource, amount)) continue;
                if (selected == null || definition.VanillaCost < selected.VanillaCost) selected = definition;
            }
            return selected;
        }
        internal static bool ValidStack(PileDefinition definition, string resource, int amount)
        {
            return definition.ItemPrefab == resource && amount > 0 && amount <= definition.VanillaCost;
        }
        /// <summary>
        /// True only for the same record with an unchanged, still-valid amount.
        /// </summary>
        internal static bool Unchanged(PileDefinition definition, int selected, int current, bool sameRecord)
        {
            return sameRecord && ValidStack(definition, definition.ItemPrefab, selected) && selected == current;
        }
    }

    internal sealed class PartialPlacementTransaction
    {
        internal bool Claimed { get; private set; }
        internal bool Paid { get; private set; }
        internal bool Committed { get; private set; }
        internal Exception Failure { get; private set; }

        // Runs once: debit, then publish.  On failure an unpublished pile is discarded and a
        // completed debit is refunded.
        internal bool Execute(Action debit, Func<bool> wasDebited, Action publish,
            Func<bool> wasPublished, Action discard, Action refund)
        {
            // Claimed is set before any callback runs, so every later call returns false without
            // side effects, even after a failure.
            if (Claimed) return false;
            Claimed = true;
            try
            {
                debit();
                Paid = wasDebited();
                if (!Paid) throw new InvalidOperationException("Selected stack was not debited.");
                publish();
                Committed = wasPublished();
                if (!Committed) throw new InvalidOperationException("Partial pile was not committed.");
                return true;
            }
            catch (Exception exception)
            {
                Failure = exception;
                // The debit and publish state is queried again because the exception may have come
                // before, during or after either step; |= keeps an already confirmed payment.
                Paid |= wasDebited();
                Committed = wasPublished();
                // If the pile is in fact published, the call counts as success, but Failure still
                // records the exception.
                if (Committed) return true;
                try
                {
                    // Discard runs before refund. If discard throws, the refund is skipped, Paid
                    // stays true and both exceptions are kept.
                    discard();
                    if (Paid)
                    {
                        refund();
                        Paid = false;
                    }
                }
                catch (Exception rollback) { Failure = new AggregateException(exception, rollback); }
                return false;
            }
        }
    }

    /// <summary>
    /// Once armed by a committed placement, swallows the attack input until the button that placed
    /// the pile has been released, so the same press never also swings the tool.
    /// </summary>
    internal sealed class PlacementAttackGuard
    {
        internal bool WaitingForRelease { get; private set; }

        internal void Arm(bool committed)
        {
            // Arming with false leaves any existing wait in place.
            if (committed) WaitingForRelease = true;
        }

        internal void Reset()
        {
            WaitingForRelease = false;
        }

        /// <summary>
        /// Clears every attack flag and queued attack while waiting; the first frame without the
        /// button held ends the wait. Returns whether the input was suppressed.
        /// </summary>
        internal bool Filter(bool held, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref float queuedAttack, ref float queuedSecondaryAttack)
        {
            if (!WaitingForRelease) return false;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            queuedAttack = queuedSecondaryAttack = 0f;
            // The release frame itself is still suppressed; input passes from the next frame.
            if (!held) WaitingForRelease = false;
            return true;
        }
    }
}
