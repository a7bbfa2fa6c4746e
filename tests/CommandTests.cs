/*
 * Runs the pile console commands through a scripted host and checks both the console output and
 * the world afterwards. vpp_status lists each loaded managed pile.
 * ConvertManagedPilesBackToVanilla only previews unless given confirm. With confirm it pays a
 * reserve, drops the pile contents and strips managed storage, including piles in unloaded zones.
 * Most tests start from TwoPiles, and the counts they assert follow from that fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Returns only the lines this command added, minus the first new one. It notes the buffer
        /// length first and skips that many lines plus one.
        /// </summary>
        private static List<string> Console(Example.Host host, string line)
        {
            int start = Terminal.instance.m_chatBuffer.Count;
            host.Execute(line);
            return Terminal.instance.m_chatBuffer.Skip(start + 1).ToList();
        }

        /// <summary>
        /// Sorted stack sizes of the loose ItemDrops of one item, so drops compare as an array
        /// whatever order they spawned in.
        /// </summary>
        private static int[] Ground(string item) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => PileData.ItemName(d.m_itemData) == item).Select(d => d.m_itemData.m_stack).OrderBy(n => n).ToArray();

        private static Example.Host TwoPiles()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("build bar_copper_stack");
            host.Execute("open");
            host.Execute("take 12");
            host.Execute("close");
            return host;
        }

        [Fact]
        public void StatusListsEveryLoadedManagedPileAndPreservedErrors()
        {
            var host = TwoPiles();
            GameObject wood = World.Pile("wood_stack"), copper = World.Pile("bar_copper_stack");
            // Replaces the wood pile's payload with bytes the status line reports as unsupported
            // format 7. The steps that follow let the pile reload and fault before status runs.
            wood.GetComponent<ZNetView>().GetZDO().Set(PileData.ItemsKey, new byte[] { 7, 0, 0, 0, 1, 0 });
            host.Step(3);
            List<string> lines = Console(host, "vpp_status");
            // The faulted pile still gets a line with its preserved error, so two piles plus the
            // summary make three lines.
            Assert.Equal(3, lines.Count);
            Assert.StartsWith("wood_stack " + wood.GetComponent<PileStorage>().Id + ": Wood=PRESERVED ERROR: Unsupported inventory format 7", lines[0]);
            Assert.Equal("bar_copper_stack " + copper.GetComponent<PileStorage>().Id + ": Copper=20/30, ready=True, owner=True", lines[1]);
            Assert.Equal("Loaded managed piles: 2. Old unmarked piles remain vanilla.", lines[2]);
        }

        [Fact]
        public void ConvertPreviewsEveryManagedPileLoadedOrNotAndChangesNothing()
        {
            var host = TwoPiles();
            host.Execute("leave");
            int copper = World.Count("Copper");
            // leave unloads both piles, yet the preview still counts both. The Copper count taken
            // just before proves the preview moves no items.
            List<string> lines = Console(host, "ConvertManagedPilesBackToVanilla");
            Assert.Equal("Managed piles in entire world (including unloaded zones): 2", lines[0]);
            Assert.StartsWith("Copper: drop 20, reserve 30 ", lines[1]);
            Assert.StartsWith("Wood: drop 50, reserve 50 ", lines[2]);
            Assert.StartsWith("No changes made.", lines[3]);
            Assert.Equal(2, ZDOMan.instance.m_objectsByID.Values.Count(PileData.IsManaged));
            Assert.Equal(copper, World.Count("Copper"));
        }

        [Fact]
        public void ConvertIsRefusedWithPeersOrWithoutALocalPlayer()
        {
            var host = TwoPiles();
            ZNet.instance.m_peers.Add(new ZNetPeer());
            Assert.StartsWith("Rollback is available only to the local host", Assert.Single(Console(host, "ConvertManagedPilesBackToVanilla confirm")));
            ZNet.instance.m_peers.Clear();
            // Without a local player even the preview is refused. The finally puts the static back
            // so later code sees the host's player.
            Player.m_localPlayer = null;
            try { Assert.StartsWith("Rollback is available only to the local host", Assert.Single(Console(host, "ConvertManagedPilesBackToVanilla"))); }
            finally { Player.m_localPlayer = host.Player; }
        }

        [Fact]
        public void ConfirmIsRefusedWhileAPileIsOpenOrTheReserveIsShort()
        {
            var host = TwoPiles();
            host.Execute("open");
            Assert.Equal("Rollback stopped: Close every pile inventory before conversion.", Console(host, "ConvertManagedPilesBackToVanilla confirm").Last());
            host.Execute("close");
            // The reserve is one full capacity of the pile's own item per pile, so the copper
            // stack needs 30. The player holds only 20, so nothing is converted, taken or dropped.
            Assert.Equal("Rollback stopped: Need 30 Copper. No changes made.", Console(host, "ConvertManagedPilesBackToVanilla confirm").Last());
            Assert.Equal(2, ZDOMan.instance.m_objectsByID.Values.Count(PileData.IsManaged));
            Assert.Equal((100, 20), (World.Count("Wood"), World.Count("Copper")));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        }

        [Fact]
        public void ConfirmPaysTheReserveDropsTheContentsAndLeavesRefundableVanillaPiles()
        {
            var host = TwoPiles();
            // The extra 12 brings the player's Copper to 32, enough for the 30 reserve.
            host.Execute("give Copper 12");
            Assert.Equal("Converted 2 piles. Contents are at each pile. Save and exit before removing the mod.", Console(host, "ConvertManagedPilesBackToVanilla confirm").Last());
            // Wood is 100 - 50 = 50 and Copper is 32 - 30 = 2. The copper stack's 20 land as two
            // ground stacks of 10, and the wood stack's 50 land as one.
            Assert.Equal((50, 2), (World.Count("Wood"), World.Count("Copper")));
            Assert.Equal(new[] { 50 }, Ground("Wood"));
            Assert.Equal(new[] { 10, 10 }, Ground("Copper"));
            Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, PileData.IsManaged);
            ZDO zdo = World.Pile("bar_copper_stack").GetComponent<ZNetView>().GetZDO();
            Assert.Null(zdo.GetByteArray(PileData.ItemsKey));
            Assert.Equal(0, zdo.GetInt(PileData.CapacityKey));
            Assert.Null(World.Pile("bar_copper_stack").GetComponent<Container>());

            // Destroying the now-vanilla pile refunds its recipe as three more stacks of 10,
            // joining the two from conversion.
            host.Execute("destroy");
            Assert.Equal(new[] { 10, 10, 10, 10, 10 }, Ground("Copper"));
        }

        [Fact]
        public void ConfirmConvertsUnloadedPilesToo()
        {
            var host = TwoPiles();
            host.Execute("give Copper 12");
            host.Execute("leave");
            Assert.StartsWith("Converted 2 piles.", Console(host, "ConvertManagedPilesBackToVanilla confirm").Last());
            // On return the wood pile loads already converted, with no Container and its contents
            // on the ground.
            host.Execute("return");
            Assert.Null(World.Pile("wood_stack").GetComponent<Container>());
            Assert.Equal(new[] { 50 }, Ground("Wood"));
        }

        [Fact]
        public void TheReserveOfManyPilesOverflowsRatherThanWraps()
        {
            // 3 piles of capacity 50 need 150. A pile count of int.MaxValue must raise
            // OverflowException rather than wrap to a wrong reserve.
            Assert.Equal(150, PileRules.RollbackReserve(3, 50));
            Assert.Throws<OverflowException>(() => PileRules.RollbackReserve(int.MaxValue, 50));
        }
    }
}
