/*
 * Drives a live world through host commands to check how items move between the player and a
 * pile's container. Window reads the open container's inventory, and Stacks returns the player's
 * stack sizes of one item in sorted order, so after each command a test can assert both sides. The
 * last two tests call InventoryAdmission and PileRules directly with worked numbers.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class TransferTests
    {
        private static Inventory Window => InventoryGui.instance.m_currentContainer?.GetInventory();
        private static int[] Stacks(string item) => Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => PileData.ItemName(i) == item).Select(i => i.m_stack).OrderBy(n => n).ToArray();

        [Fact]
        public void TakingFromABarPileBringsNativeStacksAndEmptiesIt()
        {
            var host = World.Fresh();
            host.Execute("build bar_copper_stack");
            host.Execute("open");
            // Asking for 25 is expected to move 20 as two stacks of 10, leaving 20 of the 40 in
            // stock.
            host.Execute("take 25");
            Assert.Equal(20, Window.GetItemAt(0, 0).m_stack);
            Assert.Equal(new[] { 10, 10 }, Stacks("Copper"));
            // Taking the rest empties the pile, which then deletes itself and closes the window
            // without dropping anything.
            host.Execute("take");
            Assert.Equal(new[] { 10, 10, 10, 10 }, Stacks("Copper"));
            Assert.Null(World.Pile("bar_copper_stack"));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        }

        [Fact]
        public void TakeAllMovesOnlyWhatFitsInThePlayersInventory()
        {
            var host = World.Fresh();
            host.Execute("build bar_copper_stack");
            Inventory inventory = host.Player.GetInventory();
            // Crowds the player's inventory with Flint so that takeall cannot move all 40 copper.
            host.Execute("give Flint " + 50 * (inventory.GetWidth() * inventory.GetHeight() - inventory.NrOfItems() - 1));
            host.Execute("open");
            host.Execute("takeall");
            // Only 20 move, and the other 20 stay in the pile.
            Assert.Equal(new[] { 10, 10 }, Stacks("Copper"));
            Assert.Equal(20, Window.GetItemAt(0, 0).m_stack);
        }

        [Fact]
        public void PuttingAdmitsOnlyThePilesResourceUpToItsCapacity()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("open");
            host.Execute("take 20");
            // Stone is refused: the window keeps 30 and the player still holds 50 Stone.
            host.Execute("put Stone 5");
            Assert.Equal((30, 50), (Window.GetItemAt(0, 0).m_stack, World.Count("Stone")));
            ItemDrop.ItemData wood = Player.m_localPlayer.GetInventory().GetAllItems().First(i => PileData.ItemName(i) == "Wood");
            // Wood dropped into a second slot of the pile is refused.
            Assert.False(InventoryGui.instance.m_containerGrid.DropItem(Player.m_localPlayer.GetInventory(), wood, 5, new Vector2i(1, 0)));
            // Only 20 of the 30 fit under the capacity of 50, so the player is left with 100.
            host.Execute("put Wood 30");
            Assert.Equal((50, 100), (Window.GetItemAt(0, 0).m_stack, World.Count("Wood")));
            host.Execute("take 10");
            // stackall is expected to move nothing back into the pile.
            host.Execute("stackall");
            Assert.Equal((40, 110), (Window.GetItemAt(0, 0).m_stack, World.Count("Wood")));
        }

        [Fact]
        public void AnEmptiedPileRemovesItselfWithoutRefund()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("open");
            host.Execute("takeall");
            Assert.Null(World.Pile("wood_stack"));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            // The 50 in stock plus the player's 100 gives 150, and no item drops appear, so
            // removal gives no refund.
            Assert.Equal(150, World.Count("Wood"));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        }

        [Fact]
        public void DestroyingDropsTheStockInNativeStacksOnceWithoutTheBuildRefund()
        {
            var host = World.Fresh();
            host.Execute("build bar_copper_stack");
            host.Execute("open");
            host.Execute("take 7");
            // Destroying while the window is open leaves the pile in place.
            host.Execute("destroy");
            Assert.NotNull(World.Pile("bar_copper_stack"));
            host.Execute("close");
            host.Execute("destroy");
            Assert.Null(World.Pile("bar_copper_stack"));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.m_itemData.m_stack).OrderBy(n => n);
            // After closing, the stock drops as stacks of at most 10 plus a remainder of 3, and no
            // build refund is added.
            Assert.Equal(new[] { 3, 10, 10 }, dropped);
        }

        [Fact]
        public void AdmissionReadsTheAmountAndSlotFromTheCallsArguments()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("open");
            host.Execute("take 5");
            Inventory pile = Window;
            ItemDrop.ItemData stack = PileData.NativeTemplate("Wood").Clone();
            // AddItem overloads are looked up by parameter types, so Allows can read the amount
            // and slot from an argument array that matches each one.
            var byName = typeof(Inventory).GetMethod("AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string) });
            var atSlot = typeof(Inventory).GetMethod("AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
            // The pile holds 45 of 50, so 5 Wood fit, while 6 Wood or any Stone do not.
            Assert.True(InventoryAdmission.Allows(pile, byName, new object[] { "Wood", 5, 1, 0, 0L, "" }));
            Assert.False(InventoryAdmission.Allows(pile, byName, new object[] { "Wood", 6, 1, 0, 0L, "" }));
            Assert.False(InventoryAdmission.Allows(pile, byName, new object[] { "Stone", 1, 1, 0, 0L, "" }));
            Assert.True(InventoryAdmission.Allows(pile, atSlot, new object[] { stack, 5, 0, 0, true }));
            // Slot (0, 1) is refused even for a single item.
            Assert.False(InventoryAdmission.Allows(pile, atSlot, new object[] { stack, 1, 0, 1, true }));
            stack.m_stack = 6;
            // With an amount of 0, the item's own stack of 6 is expected to count, which is more
            // than the 5 free.
            Assert.False(InventoryAdmission.Allows(pile, atSlot, new object[] { stack, 0, 0, 0, true }));
            // The player's inventory is not held to the pile's limits.
            Assert.True(InventoryAdmission.Allows(host.Player.GetInventory(), atSlot, new object[] { stack, 99, 3, 3, true }));
            // A direct AddItem call that exceeds the room returns null and leaves the stock at 45.
            Assert.Null(pile.AddItem("Wood", 6, 1, 0, 0L, ""));
            Assert.Equal(45, pile.GetItemAt(0, 0).m_stack);
        }

        [Fact]
        public void PileRulesForInsertingChunkingAndDeleting()
        {
            // 45 + 5 exactly reaches 50 and is allowed, but 45 + 6 is not; a different item, or
            // stock of 51 already over 50, admits nothing.
            Assert.True(PileRules.CanInsert("Wood", "Wood", 45, 5, 50));
            Assert.False(PileRules.CanInsert("Wood", "Wood", 45, 6, 50));
            Assert.False(PileRules.CanInsert("Wood", "Stone", 0, 1, 50));
            Assert.False(PileRules.CanInsert("Wood", "Wood", 51, 0, 50));
            // The amount is clipped to the room left: 30 offered onto 45 of 50 gives 5.
            Assert.Equal(5, PileRules.InsertAmount("Wood", "Wood", 45, 30, 50));
            Assert.Equal(0, PileRules.InsertAmount("Wood", "Wood", 50, 30, 50));
            Assert.Equal(0, PileRules.InsertAmount("Wood", "Stone", 0, 30, 50));
            // At most one chunk is taken: 23 gives 10 and 7 gives 7, while a chunk size of 0
            // throws.
            Assert.Equal((10, 7), (PileRules.StockChunk(23, 10), PileRules.StockChunk(7, 10)));
            Assert.Throws<ArgumentOutOfRangeException>(() => PileRules.StockChunk(5, 0));
            Assert.True(PileRules.NeedsNativeTransfer(30, 10));
            Assert.False(PileRules.NeedsNativeTransfer(50, 50));
            // Deletion is allowed only in the first case; clearing the second flag, setting the
            // fifth, or a count of 1 blocks it.
            Assert.True(PileRules.CanDelete(true, true, false, false, false, 0));
            Assert.False(PileRules.CanDelete(true, false, false, false, false, 0));
            Assert.False(PileRules.CanDelete(true, true, false, false, true, 0));
            Assert.False(PileRules.CanDelete(true, true, false, false, false, 1));
        }
    }
}
