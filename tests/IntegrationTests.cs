/*
 * Checks the optional integrations with CraftFromContainers and ZenHoverItem. While a pile piece
 * is being built, PileBuildAccess hides piles from the CraftFromContainers container index and,
 * with the blocking setting on, marks piles busy and refuses access. The index is reached by
 * reflection through whichever assembly the registered plugin came from. A plugin declared at the
 * end of the file under the same GUID makes Install fail partway, so Install must undo its setup.
 * PileResourceScope nesting and out-of-order disposal are checked directly on its static flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class IntegrationTests
    {
        private const string CraftGuid = "local.craftfromcontainers";
        /// <summary>
        /// Resolved on every use, so it follows whatever plugin instance is registered under
        /// CraftGuid at that moment.
        /// </summary>
        private static Type Index => Chainloader.PluginInfos[CraftGuid].Instance.GetType().Assembly.GetType("CraftFromContainers.ContainerIndex");
        /// <summary>
        /// Invokes a public static method by name with a null target and casts the result to T.
        /// </summary>
        private static T Ask<T>(string method, params object[] args) => (T)Index.GetMethod(method).Invoke(null, args);
        private static Piece Prefab(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();

        /// <summary>A wood pile of 50 and, beside it, a public chest holding 20 Wood.</summary>
        private static (Container Pile, Container Chest) PileAndChest()
        {
            World.Fresh().Execute("build wood_stack");
            GameObject chest = new GameObject("chest");
            // Components added while the object is inactive get their Awake only at
            // SetActive(true), so the privacy setting is already in place when the Container
            // starts.
            chest.SetActive(false);
            chest.transform.position = new Vector3(-2f, 0f, 0f);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Container>().m_privacy = Container.PrivacySetting.Public;
            chest.SetActive(true);
            chest.GetComponent<Container>().GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");
            return (World.Pile("wood_stack").GetComponent<Container>(), chest.GetComponent<Container>());
        }

        [Fact]
        public void CraftFromContainersLeavesPilesOutOnlyWhileAPileIsBuilt()
        {
            var (pile, chest) = PileAndChest();
            // Outside any build, the pile's 50 and the chest's 20 are both counted, giving 70.
            Assert.Equal(70, Ask<int>("Count", "$item_wood", -1, true));
            // Building a pile hides the pile from every index query. Only the chest's 20 remain,
            // and Find returns the chest's own item.
            using (PileBuildAccess.Begin(Prefab("wood_core_stack")))
            {
                Assert.Equal(new[] { chest }, Ask<List<Container>>("GetSourcesFor", (object)new[] { "$item_wood" }));
                Assert.Equal(new[] { chest }, Ask<List<Container>>("GetNearby"));
                Assert.Equal(20, Ask<int>("Count", "$item_wood", -1, true));
                Assert.Same(chest.GetInventory().GetItemAt(0, 0), Ask<ItemDrop.ItemData>("Find", "$item_wood", -1));
            }
            // A non-pile piece hides nothing. Once the scope ends, the pile is a source again.
            using (PileBuildAccess.Begin(Prefab("piece_workbench"))) Assert.Equal(70, Ask<int>("Count", "$item_wood", -1, true));
            Assert.Contains(pile, Ask<List<Container>>("GetSourcesFor", (object)new[] { "$item_wood" }));
        }

        [Fact]
        public void PilesAreBusyAndClosedOnlyDuringPileBuildingWhileTheSettingIsOn()
        {
            var (pile, chest) = PileAndChest();
            using (PileBuildAccess.Begin(Prefab("stone_pile")))
            {
                // Only piles are marked busy and refused, and the chest stays usable.
                Assert.True(pile.IsInUse());
                Assert.False(pile.CheckAccess(1L));
                Assert.False(chest.IsInUse());
            }
            using (PileBuildAccess.Begin(Prefab("piece_workbench"))) Assert.False(pile.IsInUse());
            Assert.True(pile.CheckAccess(1L) && !pile.IsInUse());
            // With the setting off, building a pile leaves piles accessible and not in use.
            Plugin.BlockPileAccessWhenBuildingPiles.Value = false;
            using (PileBuildAccess.Begin(Prefab("stone_pile"))) Assert.True(pile.CheckAccess(1L) && !pile.IsInUse());
        }

        [Fact]
        public void ZenHoverItemShowsTheContainersTextOnPilesAndItsOwnElsewhere()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("hover");
            Assert.NotNull(World.Pile("wood_stack").GetComponent<ZenHoverItem.HoverText.StaticHover>());
            // The pile shows the Container's hover text, with live stock and the open prompt.
            Assert.Equal("Wood stack\nWood x50\n[E] Open", Hud.instance.m_hoverText);
            Plugin.EnablePileStorage.Value = false;
            host.Execute("build stone_pile");
            host.Execute("hover");
            // With pile storage off, the stone pile gets no Container, so ZenHoverItem's own text
            // shows.
            Assert.Equal("Stone pile\nStone", Hud.instance.m_hoverText);
        }

        [Fact]
        public void WithoutTheModsNothingIsPatchedAndAnIncompleteModIsRolledBack()
        {
            World.Fresh();
            PluginInfo real = Chainloader.PluginInfos[CraftGuid], zen = Chainloader.PluginInfos["ZenDragon.ZenHoverItem"];
            Harmony absent = new Harmony("tests.absent");
            // With both plugins unregistered, Install must patch nothing and log no error.
            Chainloader.PluginInfos.Remove(CraftGuid);
            Chainloader.PluginInfos.Remove("ZenDragon.ZenHoverItem");
            try
            {
                CraftFromContainersIntegration.Install(absent);
                ZenHoverItemIntegration.Install(absent);
            }
            finally { Chainloader.PluginInfos[CraftGuid] = real; Chainloader.PluginInfos["ZenDragon.ZenHoverItem"] = zen; }
            Assert.Empty(absent.GetPatchedMethods());
            Assert.Empty(World.Errors);

            // The hook value is saved so it can be put back after the failing install below.
            FieldInfo sources = AccessTools.Field(typeof(CraftFromContainersIntegration), "_getSources");
            object installed = sources.GetValue(null);
            Harmony harmony = new Harmony("tests.cfc");
            try
            {
                // Registers the incomplete plugin declared at the end of the file under the
                // CraftFromContainers GUID. The finally restores the real entry and the saved
                // field.
                Chainloader.Start(new[] { typeof(IntegrationTests).Assembly });
                CraftFromContainersIntegration.Install(harmony);
            }
            finally { Chainloader.PluginInfos[CraftGuid] = real; sources.SetValue(null, installed); }
            // Install reports that the protection is unavailable and leaves no patch applied.
            Assert.Contains(World.Errors, e => e.StartsWith("CraftFromContainers pile-building protection unavailable"));
            Assert.Empty(harmony.GetPatchedMethods());
        }

        [Fact]
        public void ResourceScopesNestAndMayBeDisposedOutOfOrder()
        {
            var outer = new PileResourceScope(true, true);
            var inner = new PileResourceScope(false);
            // The newest scope decides: inner(false) clears both flags even though outer set them.
            Assert.False(PileResourceScope.ExcludePiles || PileResourceScope.BlockPileAccess);
            // Disposing outer while inner still lives changes nothing visible.
            outer.Dispose();
            Assert.False(PileResourceScope.ExcludePiles);
            inner.Dispose();
            Assert.False(PileResourceScope.ExcludePiles || PileResourceScope.BlockPileAccess);

            outer = new PileResourceScope(true, true);
            inner = new PileResourceScope(false);
            // Disposing inner first brings back outer's flags, and disposing outer then clears
            // them.
            inner.Dispose();
            Assert.True(PileResourceScope.ExcludePiles && PileResourceScope.BlockPileAccess);
            outer.Dispose();
            Assert.False(PileResourceScope.ExcludePiles || PileResourceScope.BlockPileAccess);
        }
    }
}

namespace CraftFromContainers
{
    /// <summary>A CraftFromContainers build whose index lacks Prepare.</summary>
    [BepInPlugin("local.craftfromcontainers", "CraftFromContainers", "0.9.0")]
    public class IncompletePlugin : BaseUnityPlugin { }

    /// <summary>
    /// Holds only the members the tests call by reflection, each returning an empty list, zero or
    /// null.
    /// </summary>
    public static class ContainerIndex
    {
        public static List<Container> GetSourcesFor(IEnumerable<string> names) => new List<Container>();
        public static List<Container> GetNearby() => new List<Container>();
        public static int Count(string name, int quality, bool matchWorldLevel) => 0;
        public static ItemDrop.ItemData Find(string name, int quality) => null;
    }
}
