/*
 * Keeps one running host for the whole test run and resets it between tests; because the host is
 * static and shared, test parallelization is turned off for the assembly. Fresh starts the host on
 * first use. On later calls it tears down the previous test's objects, player and network state,
 * then calls SetUp again. Plugin warnings and errors are collected in Errors, and Pile and Count
 * read the current world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VanillaPilePlus.Tests
{
    /// <summary>
    /// One world per test run, set up by the example host with both third-party stand-ins loaded;
    /// each test starts from a fresh area and player.
    /// </summary>
    internal static class World
    {
        private static Host s_host;
        internal static readonly List<string> Errors = new List<string>();

        internal static Host Fresh()
        {
            if (s_host == null)
            {
                // Each run gets its own new temporary directory, so data saved by earlier runs is
                // not loaded.
                s_host = Host.Start(true, true, Path.Combine(Path.GetTempPath(), "vpp-tests-" + Guid.NewGuid().ToString("N")));
                // BepInEx log levels are flags in which lower values are more severe, so this
                // keeps warning, error and fatal messages.
                Plugin.Log.LogEvent += (_, e) => { if (e.Level <= LogLevel.Warning) Errors.Add(e.Data.ToString()); };
                return s_host;
            }
            InventoryGui.instance.Hide();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) ZInput.SetKey(key, false);
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(view.gameObject);
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(drop.gameObject);
            if (s_host.Player.m_placementGhost != null) UnityEngine.Object.Destroy(s_host.Player.m_placementGhost);
            UnityEngine.Object.Destroy(s_host.Player.gameObject);
            // Runs the pending destroys before the object and peer tables are cleared.
            EngineLoop.Flush();
            ZDOMan.instance.m_objectsByID.Clear();
            ZNet.instance.m_peers.Clear();
            Localization.instance.m_language = "English";
            // Resets the options to the values every test assumes, because an earlier test may
            // have changed them.
            Plugin.EnablePileStorage.Value = Plugin.DynamicPileCollision.Value = true;
            Plugin.ExcludePilesFromPileBuilding.Value = Plugin.BlockPileAccessWhenBuildingPiles.Value = true;
            Plugin.PlacementShortcut.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt);
            Errors.Clear();
            MessageHud.instance.m_messages.Clear();
            s_host.SetUp();
            return s_host;
        }

        /// <summary>The newest loaded piece of that prefab.</summary>
        internal static GameObject Pile(string prefab) => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .LastOrDefault(p => Utils.GetPrefabName(p.name) == prefab && p.GetComponent<ZNetView>().IsValid())?.gameObject;

        internal static int Count(string item) => PileTransfers.Count(Player.m_localPlayer.GetInventory(), item);
    }
}
