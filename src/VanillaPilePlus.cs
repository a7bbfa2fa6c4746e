/*
 * Shared fill and storage arithmetic plus the plugin entry point, which binds settings, applies
 * patches, installs optional integrations, registers commands and ticks pile placement every
 * frame. PileRules is pure: insert checks keep stored within 0..capacity, visual counts round up
 * so any stored item shows a part, and the payload check reads a little-endian header.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace VanillaPilePlus
{
    internal static class PileRules
    {
        internal const string PiecePrefab = "wood_stack", ItemPrefab = "Wood";
        internal const int Schema = 1, MaxVisualCopies = 12;

        internal static bool IsWood(string prefab) => string.Equals(prefab, ItemPrefab, StringComparison.Ordinal);
        internal static bool CanInsert(string prefab, int stored, int amount, int capacity) =>
            CanInsert(ItemPrefab, prefab, stored, amount, capacity);
        /// <summary>
        /// Needs an exact, case-sensitive prefab match and an amount that fits the free space; e.g.
        /// 45 of 50 stored allows 1 to 5.
        /// </summary>
        internal static bool CanInsert(string expected, string prefab, int stored, int amount, int capacity) =>
            !string.IsNullOrEmpty(expected) && string.Equals(expected, prefab, StringComparison.Ordinal) &&
            capacity > 0 && stored >= 0 && stored <= capacity &&
            amount > 0 && amount <= capacity - stored;
        internal static int InsertAmount(string expected, string prefab, int stored, int requested, int capacity)
        {
            // Returns the part of the request that fits, or 0; e.g. 10 requested with 45 of 50
            // stored gives 5.
            if (requested <= 0 || !CanInsert(expected, prefab, stored, 1, capacity)) return 0;
            return Math.Min(requested, capacity - stored);
        }
        /// <summary>
        /// Units are also capped by capacity, so a pile of capacity 5 never shows more than 5
        /// copies.
        /// </summary>
        internal static int VisualCount(int stored, int capacity, int maximum = MaxVisualCopies) =>
            NativeVisualCount(stored, capacity, Math.Min(capacity, maximum));
        internal static int NativeVisualCount(int stored, int capacity, int units)
        {
            if (stored <= 0 || capacity <= 0 || units <= 0) return 0;
            // Ceiling of stored × units / capacity in long arithmetic, capped at units. E.g. 5 of
            // 50 with 12 units gives (60 + 49) / 50 = 2.
            return (int)Math.Min((long)units, ((long)stored * units + capacity - 1) / capacity);
        }
        internal static double HeapScale(int stored, int capacity)
        {
            // Cube root of the fill fraction, clamped to 1; a pile 1/8 full gives 0.5.
            return capacity <= 0 || stored <= 0 ? 0 : Math.Pow(Math.Min(1, (double)stored / capacity), 1 / 3d);
        }
        internal static int StockChunk(int amount, int nativeMaximum)
        {
            if (amount < 0 || nativeMaximum <= 0) throw new ArgumentOutOfRangeException();
            return Math.Min(amount, nativeMaximum);
        }
        internal static bool NeedsNativeTransfer(int capacity, int nativeMaximum) =>
            capacity != nativeMaximum;
        /// <summary>
        /// Deletion needs every state flag to allow it and an empty pile.
        /// </summary>
        internal static bool CanDelete(bool ready, bool owner, bool loading, bool destroying, bool faulted, int stored) =>
            ready && owner && !loading && !destroying && !faulted && stored == 0;
        /// <summary>
        /// checked makes an overflowing product throw OverflowException instead of wrapping.
        /// </summary>
        internal static int RollbackReserve(int piles, int vanillaCost) =>
            checked(piles * vanillaCost);
        internal static int SerializedRecords(byte[] bytes)
        {
            // Reads a 32-bit little-endian version from bytes 0 to 3 and a 16-bit slot count from
            // bytes 4 and 5, so six bytes is the minimum. Only version 110 with at most one slot
            // is accepted.
            if (bytes == null || bytes.Length < 6) throw new InvalidDataException("Missing/truncated pile payload.");
            int version = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
            if (version != 110)
                throw new InvalidDataException("Unsupported inventory format " + version + "; original payload retained.");
            int count = bytes[4] | (bytes[5] << 8);
            if (count > 1)
                throw new InvalidDataException("Serialized pile has more than one slot.");
            return count;
        }
    }

    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("local.craftfromcontainers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ZenDragon.ZenHoverItem", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "mironia.valheim.vanillapileplus", ModName = "VanillaPilePlus", Version = "1.0.2";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> EnablePileStorage, ExcludePilesFromPileBuilding, BlockPileAccessWhenBuildingPiles, DebugLogging, DynamicPileCollision;
        private Harmony _harmony;
        /// <summary>
        /// Settings are bound before PatchAll, and ConsumptionHook is read only after it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            EnablePileStorage = Config.Bind("General", "EnablePileStorage", true,
                "Enable storage for newly built supported vanilla piles and inventory pile placement. Existing managed piles remain protected when disabled. Restart after changing.");
            DebugLogging = Config.Bind("Logging", "DebugLogging", false, "Enable detailed diagnostic logging.");
            DynamicPileCollision = Config.Bind("Experimental", "DynamicPileCollision", true,
                new ConfigDescription("Make pile collision follow the visible resource parts. Coin piles keep their usual collision. " +
                    "Server-synchronized. Removing resources can remove support for objects above; refilling a pile can push nearby objects.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExcludePilesFromPileBuilding = Config.Bind("Compatibility", "ExcludePilesFromPileBuilding", true,
                "Exclude pile storage from crafting-mod resource sources when building another pile. Player inventory and ordinary containers remain available. " +
                "Supported: friendly_neighbor CraftFromContainers.");
            BlockPileAccessWhenBuildingPiles = Config.Bind("Compatibility", "BlockPileAccessWhenBuildingPiles", true,
                "Report managed piles as busy and inaccessible only during pile-building resource queries and payment. Does not change real busy/access state. " +
                "Supports mods that check Container.IsInUse or CheckAccess; caches and direct item edits may bypass it.");
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            if (BlockPileAccessWhenBuildingPiles.Value && !PartialPilePlacement.ConsumptionHook)
                Logger.LogWarning("Pile-building busy/access protection disabled: native placement payment hook is unavailable.");
            CraftFromContainersIntegration.Install(_harmony);
            ZenHoverItemIntegration.Install(_harmony);
            PileCommands.Register();
            Logger.LogInfo(ModName + " " + Version + " loaded; " + PileCatalog.All.Length +
                " vanilla pile types (1x1). Install on every peer. Uses Valheim's normal ZDO/container ownership protocol.");
        }
        private void OnDestroy() => Logger.LogInfo("Plugin stopping. Saved managed-pile data is retained.");
        private void Update() => PartialPilePlacement.Tick();
        /// <summary>
        /// Output appears only while DebugLogging is on; calls made before Awake are dropped.
        /// </summary>
        internal static void Trace(string message) { if (DebugLogging != null && DebugLogging.Value) Log?.LogInfo(message); }
        /// <summary>
        /// When an exception is given, its full text, stack trace included, is appended.
        /// </summary>
        internal static void Error(string message, Exception error = null) => Log?.LogError(message + (error == null ? "" : ": " + error));
    }
}
