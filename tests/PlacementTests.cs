/*
 * Tests partial-pile placement. From a carried stack, the player arms the smallest pile piece that
 * holds it, with the Hammer equipped and a preview shown. A click then builds a managed pile
 * holding exactly that stack, paid once. Tests cover the shortcut setting, each refusal, the
 * ghost's look and validity, cancelling, and the guard that swallows the placing click's attack.
 * Selection rules, the transaction's step order and message fallback are also checked directly. In
 * the usual armed case the player's Wood totals 157 before placing and 150 after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class PlacementTests
    {
        /// <summary>
        /// The latest HUD message, or null, so tests read what the most recent action showed.
        /// </summary>
        private static string Last => MessageHud.instance.m_messages.LastOrDefault();
        /// <summary>
        /// English text for a message key with its arguments, compared against what the game
        /// displayed.
        /// </summary>
        private static string Text(string key, params object[] args) => PileText.Get("English", key, args);

        /// <summary>A fresh world where the player also has a 7-Wood stack, armed unless told otherwise.</summary>
        private static Example.Host Armed(bool select = true)
        {
            var host = World.Fresh();
            // Tests treat the inventory's last item as this 7-Wood stack.
            host.Execute("give Wood 7");
            if (select) host.Execute("select Wood");
            return host;
        }

        [Fact]
        public void TheShortcutArmsTheSmallestPileForTheStackAndShowsItsHint()
        {
            var host = Armed(false);
            host.Execute("tooltip Wood");
            host.Execute("select Wood");
            // The preview names the place and cancel buttons, Mouse0 and Mouse1.
            Assert.Equal(Text("vpp_preview", "Wood", 7, "Mouse0", "Mouse1"), Last);
            // Arming equips the Hammer and selects wood_stack, the smallest pile that holds 7
            // Wood. The piece info shows only the partial amount.
            Assert.Equal("Hammer", PileData.ItemName(host.Player.m_rightItem));
            Assert.Equal("wood_stack", host.Player.GetSelectedPiece().name);
            Assert.Equal("Wood stack: 7 Wood", Hud.instance.m_pieceInfo);

            UITooltip tooltip = new UITooltip();
            InventoryGui.instance.m_playerGrid.CreateItemTooltip(host.Player.GetInventory().GetAllItems().Last(), tooltip);
            // The item tooltip ends with a hint for the LeftAlt + Mouse0 binding in effect.
            Assert.EndsWith(Text("vpp_shortcut", "LeftAlt + Mouse0"), tooltip.m_text);
        }

        [Fact]
        public void TheShortcutSettingDecidesWhatArms()
        {
            var host = Armed(false);
            // An empty shortcut turns off arming from the grid. The LeftAlt click below is then an
            // ordinary pick-up of all 7, with no message and no hint in the tooltip.
            Plugin.PlacementShortcut.Value = KeyboardShortcut.Empty;
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            ZInput.SetKey(KeyCode.LeftAlt, true);
            ZInput.SetKey(KeyCode.Mouse0, true);
            gui.m_playerGrid.OnLeftClick(gui.m_playerGrid.m_elements.First(e => e.Position == host.Player.GetInventory().GetAllItems().Last().m_gridPos));
            ZInput.SetKey(KeyCode.LeftAlt, false);
            ZInput.SetKey(KeyCode.Mouse0, false);
            Assert.Empty(MessageHud.instance.m_messages);
            Assert.Equal(7, gui.m_dragItem.m_stack);
            UITooltip tooltip = new UITooltip();
            gui.m_playerGrid.CreateItemTooltip(host.Player.GetInventory().GetAllItems().Last(), tooltip);
            Assert.Equal("7/50", tooltip.m_text);
            gui.Hide();

            // With a binding set again, select arms whatever the binding is, and the preview still
            // names Mouse0 and Mouse1.
            Plugin.PlacementShortcut.Value = new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftShift);
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_preview", "Wood", 7, "Mouse0", "Mouse1"), Last);
            host.Execute("cancel");
            Plugin.PlacementShortcut.Value = new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift);
            // Cleared so Last cannot pass on the earlier preview.
            MessageHud.instance.m_messages.Clear();
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_preview", "Wood", 7, "Mouse0", "Mouse1"), Last);
        }

        [Fact]
        public void RefusalsSayWhy()
        {
            var host = Armed(false);
            // 60 exceeds the largest Wood pile's 50, so nothing is selected and the message gives
            // that 50.
            host.Player.GetInventory().GetAllItems().Last().m_stack = 60;
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_too_large", 50), Last);
            // Set back to 7 so the later refusals are not size refusals.
            host.Player.GetInventory().GetAllItems().Last().m_stack = 7;

            host.Player.GetInventory().RemoveItem(host.Player.GetInventory().GetAllItems().First(i => PileData.ItemName(i) == "Hammer"));
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_hammer"), Last);

            host.Execute("leave");
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_workbench"), Last);

            Plugin.EnablePileStorage.Value = false;
            host.Execute("select Wood");
            Assert.Equal(Text("vpp_unavailable"), Last);
        }

        [Fact]
        public void TheGhostShowsThePartialFillAndTurnsInvalidAwayFromTheWorkbench()
        {
            var host = Armed();
            GameObject ghost = host.Player.m_placementGhost;
            Assert.Equal(2 * 36, ghost.transform.Find("New/log (1)").GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
            Assert.True(host.Player.m_placementGhostValid);
            // 100 units from the workbench, one step later the ghost is invalid. place then builds
            // nothing and leaves Wood at 157.
            host.Player.transform.position = new Vector3(100f, 0f, 0f);
            host.Step(1);
            Assert.False(host.Player.m_placementGhostValid);
            Assert.Equal(Player.PlacementStatus.Invalid, host.Player.m_placementStatus);
            host.Execute("place");
            Assert.Null(World.Pile("wood_stack"));
            Assert.Equal(157, World.Count("Wood"));
        }

        [Fact]
        public void PlacingPaysTheStackOnceAndMakesAPartialPile()
        {
            var host = Armed();
            host.Execute("place");
            ZDO zdo = World.Pile("wood_stack").GetComponent<ZNetView>().GetZDO();
            // The pile has capacity 50 but holds only the 7 armed Wood, and only those are paid:
            // 157 - 7 = 150.
            Assert.Equal((50, 7), (zdo.GetInt(PileData.CapacityKey), PileData.ReadInventory(zdo).GetItemAt(0, 0).m_stack));
            Assert.Equal(150, World.Count("Wood"));
            Assert.Null(host.Player.GetSelectedPiece());
            // Placing clears the selection and re-equips the AxeStone held before arming.
            Assert.Equal("AxeStone", PileData.ItemName(host.Player.m_rightItem));
            // A second click without arming again builds nothing, so exactly one managed pile
            // exists.
            host.Execute("place");
            Assert.Single(UnityEngine.Object.FindObjectsByType<PileStorage>(FindObjectsSortMode.None), p => p.Managed);
        }

        /// <summary>
        /// True only while the test below places, so the patch leaves every other write alone.
        /// </summary>
        private static bool s_tamper;
        /// <summary>
        /// Harmony prefix on ZDO.Set(int, byte[]). It reverses the items payload before it is
        /// stored, so the stored bytes differ from what placement serialized.
        /// </summary>
        private static void Tamper(int hash, ref byte[] value) { if (s_tamper && hash == PileData.ItemsKey) value = value.Reverse().ToArray(); }

        [Fact]
        public void ASpawnThatFailsVerificationIsDiscardedAndTheStackRefunded()
        {
            var host = Armed();
            Harmony harmony = new Harmony("tests.tamper");
            harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(byte[]) }), prefix: new HarmonyMethod(typeof(PlacementTests), nameof(Tamper)));
            try
            {
                // Unpatched in the finally so the prefix cannot outlive this test.
                s_tamper = true;
                host.Execute("place");
            }
            finally { s_tamper = false; harmony.UnpatchAll(harmony.Id); }
            // Verification fails, so the spawned pile is discarded and the 7 Wood refunded back to
            // 157. The failure is logged and the selection cleared.
            Assert.Equal(Text("vpp_failed"), Last);
            Assert.Contains(World.Errors, e => e.StartsWith("Partial pile placement stopped"));
            Assert.Null(World.Pile("wood_stack"));
            Assert.Equal(157, World.Count("Wood"));
            Assert.Null(host.Player.GetSelectedPiece());
        }

        [Fact]
        public void RightClickCancelsAndRestoresTheItemHeldBefore()
        {
            var host = Armed();
            host.Execute("cancel");
            Assert.Equal("AxeStone", PileData.ItemName(host.Player.m_rightItem));
            host.Execute("place");
            Assert.Null(World.Pile("wood_stack"));
        }

        [Fact]
        public void ChangingTheStackTheRecipeOrTheHammerCancels()
        {
            var host = Armed();
            // A stack of 6 no longer matches the armed 7, so the next step cancels with
            // vpp_changed.
            host.Player.GetInventory().GetAllItems().Last().m_stack = 6;
            host.Step(1);
            Assert.Equal(Text("vpp_changed"), Last);
            Assert.Null(host.Player.GetSelectedPiece());

            host.Execute("select Wood");
            Piece.Requirement requirement = ZNetScene.instance.GetPrefab("wood_stack").GetComponent<Piece>().m_resources[0];
            try
            {
                // Changing the recipe amount also cancels. The finally restores 50 because the
                // prefab is shared with every later test.
                requirement.m_amount = 40;
                host.Step(1);
            }
            finally { requirement.m_amount = 50; }
            Assert.Null(host.Player.GetSelectedPiece());

            host.Execute("select Wood");
            // Unequipping the hammer cancels without a message. After the clear, place shows
            // nothing and builds nothing.
            host.Player.UnequipItem(host.Player.m_rightItem);
            host.Step(1);
            MessageHud.instance.m_messages.Clear();
            host.Execute("place");
            Assert.Null(World.Pile("wood_stack"));
            Assert.Empty(MessageHud.instance.m_messages);
        }

        [Fact]
        public void TheAttackThatPlacedThePileIsSuppressedUntilReleased()
        {
            var host = Armed();
            ZInput.SetKey(KeyCode.Mouse0, true);
            // Holding Mouse0 across steps places the pile but starts no attack, and the guard
            // stays on while the button is down.
            host.Step(3);
            Assert.NotNull(World.Pile("wood_stack"));
            Assert.False(host.Player.m_attack || host.Player.m_attackHold || host.Player.m_queuedAttackTimer > 0f);
            Assert.True(PartialPilePlacement.IsAttackBlocked(host.Player));
            // Releasing lifts the block, and a new press then starts an attack hold.
            ZInput.SetKey(KeyCode.Mouse0, false);
            host.Step(1);
            Assert.False(PartialPilePlacement.IsAttackBlocked(host.Player));
            ZInput.SetKey(KeyCode.Mouse0, true);
            host.Step(2);
            Assert.True(host.Player.m_attackHold);
        }

        [Fact]
        public void TheGuardWaitsOnlyAfterACommittedPlacementAndClearsEveryAttackInput()
        {
            PlacementAttackGuard guard = new PlacementAttackGuard();
            bool a = true, b = true, c = true, d = true; float e = 1f, f = 1f;
            // Arm(false) means nothing was committed. Filter returns false and leaves all six
            // inputs as they were.
            guard.Arm(false);
            Assert.False(guard.Filter(true, ref a, ref b, ref c, ref d, ref e, ref f));
            Assert.True(a && b && c && d && e == 1f && f == 1f);
            guard.Arm(true);
            // After Arm(true), Filter with the button held clears all four bools, zeroes both
            // floats and waits for release.
            Assert.True(guard.Filter(true, ref a, ref b, ref c, ref d, ref e, ref f));
            Assert.False(a || b || c || d || e != 0f || f != 0f);
            Assert.True(guard.WaitingForRelease);
            // The release frame is still filtered, so Filter returns true and the wait ends.
            Assert.True(guard.Filter(false, ref a, ref b, ref c, ref d, ref e, ref f));
            Assert.False(guard.WaitingForRelease);
            guard.Arm(true);
            // Reset drops a pending wait without any release.
            guard.Reset();
            Assert.False(guard.WaitingForRelease);
        }

        [Fact]
        public void SelectionPicksTheSmallestPileThatHoldsTheStack()
        {
            // For Coins, 50 fits treasure_stack and 120 needs treasure_pile, while 1000 exceeds
            // the 999 limit. A zero stack, or an item whose limit is 0 such as Hammer, selects
            // nothing.
            Assert.Equal("treasure_stack", PartialPileRules.Select("Coins", 50).Prefab);
            Assert.Equal("treasure_pile", PartialPileRules.Select("Coins", 120).Prefab);
            Assert.Null(PartialPileRules.Select("Coins", 1000));
            Assert.Null(PartialPileRules.Select("Wood", 0));
            Assert.Null(PartialPileRules.Select("Hammer", 1));
            Assert.Equal((999, 30, 0), (PartialPileRules.Limit("Coins"), PartialPileRules.Limit("Iron"), PartialPileRules.Limit("Hammer")));
            PileDefinition wood = PileCatalog.Find("wood_stack");
            // Unchanged holds only when both counts match, the flag is true and the count fits the
            // pile's 50. Equal counts of 51 still fail.
            Assert.True(PartialPileRules.Unchanged(wood, 7, 7, true));
            Assert.False(PartialPileRules.Unchanged(wood, 7, 7, false) || PartialPileRules.Unchanged(wood, 7, 8, true) || PartialPileRules.Unchanged(wood, 51, 51, true));
        }

        [Fact]
        public void TheTransactionDebitsThenPublishesAndOnFailureDiscardsBeforeRefunding()
        {
            List<string> steps = new List<string>();
            bool debited = false, published = false;
            var done = new PartialPlacementTransaction();
            // The delegates run as debit, debit check, publish, publish check. On success only
            // debit and publish act, and Committed and Claimed are both set.
            Assert.True(done.Execute(() => { steps.Add("debit"); debited = true; }, () => debited, () => { steps.Add("publish"); published = true; }, () => published,
                () => steps.Add("discard"), () => steps.Add("refund")));
            Assert.Equal(new[] { "debit", "publish" }, steps);
            Assert.True(done.Committed && done.Claimed);
            // A transaction runs once, so a second Execute returns false.
            Assert.False(done.Execute(() => steps.Add("again"), () => true, () => { }, () => true, () => { }, () => { }));

            steps.Clear(); debited = published = false;
            var failed = new PartialPlacementTransaction();
            // Publish throws after a confirmed debit. The spawn is discarded before the refund,
            // and Failure keeps the exception.
            Assert.False(failed.Execute(() => { steps.Add("debit"); debited = true; }, () => debited, () => throw new InvalidOperationException("spawn"), () => false,
                () => steps.Add("discard"), () => steps.Add("refund")));
            Assert.Equal(new[] { "debit", "discard", "refund" }, steps);
            Assert.Equal("spawn", failed.Failure.Message);

            steps.Clear();
            var unpaid = new PartialPlacementTransaction();
            // If the debit check fails, nothing was paid, so only discard runs and never publish
            // or refund.
            Assert.False(unpaid.Execute(() => steps.Add("debit"), () => false, () => steps.Add("publish"), () => false, () => steps.Add("discard"), () => steps.Add("refund")));
            Assert.Equal(new[] { "debit", "discard" }, steps);

            steps.Clear();
            var stuck = new PartialPlacementTransaction();
            // When discard itself throws, refund is skipped and Failure holds an
            // AggregateException.
            Assert.False(stuck.Execute(() => { }, () => true, () => throw new InvalidOperationException("spawn"), () => false,
                () => throw new InvalidOperationException("discard"), () => steps.Add("refund")));
            Assert.Empty(steps);
            Assert.IsType<AggregateException>(stuck.Failure);

            var late = new PartialPlacementTransaction();
            // Publish throws, but its check reports the pile published, so the placement counts as
            // done. There is no discard or refund, yet Failure is recorded.
            Assert.True(late.Execute(() => { }, () => true, () => throw new InvalidOperationException("after write"), () => true, () => steps.Add("discard"), () => steps.Add("refund")));
            Assert.Empty(steps);
            Assert.NotNull(late.Failure);
        }

        [Fact]
        public void MessagesFallBackToEnglishAndAnUnknownKeyIsAnError()
        {
            World.Fresh();
            // A language without this text falls back to English.
            Assert.Equal("A workbench must be in range.", PileText.Get("German", "vpp_workbench"));
            // For an unrecognized current language, PileInteraction.Text gives the same text as a
            // null language, with the argument still formatted in.
            Localization.instance.m_language = "Klingon";
            Assert.Equal(PileText.Get(null, "vpp_too_large", 1000), PileInteraction.Text("vpp_too_large", 1000));
            Assert.Contains("1000", PileInteraction.Text("vpp_too_large", 1000));
            // A key missing from the English table throws ArgumentException instead of yielding a
            // blank message.
            Assert.Throws<ArgumentException>(() => PileText.Get("English", "vpp_missing"));
            Assert.Contains("English", PileText.Languages);
            // Every key must format to non-empty text when given sample string and number
            // arguments.
            Assert.All(PileText.Keys, key => Assert.False(string.IsNullOrWhiteSpace(PileText.Get("English", key, "a", 1, "b", "c"))));
        }
    }
}
