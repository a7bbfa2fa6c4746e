/*
 * Tests the managed storage behind pile pieces. Building seeds the ZDO with a schema version, a
 * capacity and a serialized one-slot inventory. The pile then opens as a container holding its
 * whole stock in one item, and the stock survives unloading. A corrupt or foreign payload faults
 * the pile, which then refuses opening and destruction and keeps its bytes unchanged. The PileData
 * read, validate and cost helpers and PileHydration nesting are checked directly.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class StorageTests
    {
        private static ZDO Zdo(GameObject pile) => pile.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void BuildingAPilePaysTheRecipeAndSeedsManagedStorage()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            ZDO zdo = Zdo(World.Pile("wood_stack"));
            // The player's 150 Wood pays the recipe of 50, leaving 100. The pile stores those 50
            // at slot 0 under version 1 with capacity 50.
            Assert.Equal(100, World.Count("Wood"));
            Assert.Equal(1, zdo.GetInt(PileData.VersionKey));
            Assert.Equal(50, zdo.GetInt(PileData.CapacityKey));
            var item = Assert.Single(PileData.ReadInventory(zdo).GetAllItems());
            Assert.Equal(("Wood", 50, Vector2i.zero), (PileData.ItemName(item), item.m_stack, item.m_gridPos));

            host.Execute("build piece_workbench");
            // Non-pile pieces get no PileStorage. With storage off, a pile gets version 0 and no
            // Container, so it stays vanilla.
            Assert.Null(World.Pile("piece_workbench").GetComponent<PileStorage>());
            Plugin.EnablePileStorage.Value = false;
            host.Execute("build stone_pile");
            Assert.Equal(0, Zdo(World.Pile("stone_pile")).GetInt(PileData.VersionKey));
            Assert.Null(World.Pile("stone_pile").GetComponent<Container>());
        }

        [Fact]
        public void OpeningShowsTheWholeStockAboveTheNativeStackAndRefusesASecondOpener()
        {
            var host = World.Fresh();
            host.Execute("build bar_copper_stack");
            host.Execute("open");
            Container container = InventoryGui.instance.m_currentContainer;
            Assert.Equal(30, Assert.Single(container.GetInventory().GetAllItems()).m_stack);
            Assert.True(container.IsInUse());
            // A second open while the first is held gets the busy message, and close releases the
            // pile.
            host.Execute("open");
            Assert.Equal("Someone is using this.", MessageHud.instance.m_messages.Last());
            host.Execute("close");
            Assert.False(container.IsInUse());
        }

        [Fact]
        public void StockSurvivesLeavingAndComingBack()
        {
            var host = World.Fresh();
            host.Execute("build bar_iron_stack");
            host.Execute("give Iron 30");
            host.Execute("build bar_iron_stack");
            host.Execute("open");
            host.Execute("take 8");
            host.Execute("close");
            host.Execute("leave");
            // While away, the pile is unloaded. 30 - 8 = 22 must still be there on return.
            Assert.Null(World.Pile("bar_iron_stack"));
            host.Execute("return");
            host.Execute("open");
            Assert.Equal(22, InventoryGui.instance.m_currentContainer.GetInventory().GetItemAt(0, 0).m_stack);
        }

        [Fact]
        public void HoverShowsTheContainerTextWithLiveStock()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            host.Execute("open");
            host.Execute("take 5");
            host.Execute("hover");
            // Hover reads the current stock: 50 - 5 = 45.
            Assert.Contains("Wood x45", Hud.instance.m_hoverText);
        }

        /// <summary>
        /// Builds a raw payload. Each record clones the item's native template, sets its stack and
        /// column, and goes straight into a two-slot inventory's item list before Serialize.
        /// </summary>
        private static byte[] Payload(params (string Item, int Stack, int X)[] records)
        {
            Inventory inventory = new Inventory("test", null, 2, 1);
            foreach (var record in records)
            {
                ItemDrop.ItemData item = PileData.NativeTemplate(record.Item).Clone();
                item.m_stack = record.Stack; item.m_gridPos = new Vector2i(record.X, 0);
                inventory.GetAllItems().Add(item);
            }
            return PileData.Serialize(inventory);
        }

        public static TheoryData<string, string> Corruptions => new TheoryData<string, string>
        {
            { "version", "Unsupported inventory format 109" },
            { "two records", "more than one slot" },
            { "foreign item", "Invalid extended pile stack" }
        };

        [Theory, MemberData(nameof(Corruptions))]
        public void ACorruptPayloadIsKeptAndFaultsThePile(string corruption, string reason)
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            GameObject pile = World.Pile("wood_stack");
            // Builds two records, a Stone record for a wood pile, or a valid Wood record whose
            // first byte is then changed. Each reason is matched against the logged errors.
            byte[] payload = corruption == "two records" ? Payload(("Wood", 20, 0), ("Wood", 20, 1))
                : corruption == "foreign item" ? Payload(("Stone", 20, 0)) : Payload(("Wood", 20, 0));
            if (corruption == "version") payload[0] = 109;
            // Copied before the ZDO write so the final check compares against the bytes as
            // written.
            byte[] original = payload.ToArray();
            Zdo(pile).Set(PileData.ItemsKey, payload);
            host.Step(3);

            PileStorage storage = pile.GetComponent<PileStorage>();
            Assert.True(storage.Faulted);
            Assert.Contains(World.Errors, e => e.Contains(reason));
            // A faulted pile opens no container. Neither Save nor destroy changes it: the pile
            // remains, its payload is byte-identical and nothing drops.
            host.Execute("open");
            Assert.Null(InventoryGui.instance.m_currentContainer);
            pile.GetComponent<Container>().Save();
            host.Execute("destroy");
            Assert.NotNull(World.Pile("wood_stack"));
            Assert.Equal(original, Zdo(pile).GetByteArray(PileData.ItemsKey));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        }

        [Fact]
        public void ReadInventoryRejectsAnUnknownSchemaAMissingPayloadAndATruncatedHeader()
        {
            World.Fresh().Execute("build wood_stack");
            ZDO zdo = Zdo(World.Pile("wood_stack"));
            zdo.Set(PileData.VersionKey, 2);
            // Schema version 2 is refused before the payload is read, and an empty payload counts
            // as missing.
            Assert.Contains("Unsupported pile schema", Assert.Throws<InvalidOperationException>(() => PileData.ReadInventory(zdo)).Message);
            zdo.Set(PileData.VersionKey, 1);
            byte[] payload = zdo.GetByteArray(PileData.ItemsKey);
            zdo.Set(PileData.ItemsKey, new byte[0]);
            Assert.Contains("no inventory payload", Assert.Throws<InvalidOperationException>(() => PileData.ReadInventory(zdo)).Message);
            // A five-byte buffer too short for a header is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => PileRules.SerializedRecords(new byte[] { 110, 0, 0, 0, 1 }));
            zdo.Set(PileData.ItemsKey, payload);
            Assert.Equal(50, PileData.Validate(PileData.ReadInventory(zdo), 50, "Wood"));
        }

        [Fact]
        public void ValidateChecksTheSingleRecordItsSlotAndItsStack()
        {
            World.Fresh();
            Inventory inventory = new Inventory("test", null, 2, 1);
            // An empty inventory validates to 0, but capacity 0 throws even when empty.
            Assert.Equal(0, PileData.Validate(inventory, 50, "Wood"));
            Assert.Throws<InvalidOperationException>(() => PileData.Validate(inventory, 0, "Wood"));
            ItemDrop.ItemData wood = inventory.AddItem("Wood", 40, 1, 0, 0, "");
            // Each of these throws: 40 exceeds capacity 30, Stone is the wrong item, and slot
            // (1,0) is the wrong slot.
            Assert.Throws<InvalidOperationException>(() => PileData.Validate(inventory, 30, "Wood"));
            Assert.Throws<InvalidOperationException>(() => PileData.Validate(inventory, 50, "Stone"));
            wood.m_gridPos = new Vector2i(1, 0);
            Assert.Throws<InvalidOperationException>(() => PileData.Validate(inventory, 50, "Wood"));
            wood.m_gridPos = Vector2i.zero;
            // At (0,0) with capacity 60, Validate returns 40 and raises this item's max stack to
            // 60, while the native Wood template keeps 50.
            Assert.Equal(40, PileData.Validate(inventory, 60, "Wood"));
            Assert.Equal(60, wood.m_shared.m_maxStackSize);
            Assert.Equal(50, PileData.NativeTemplate("Wood").m_shared.m_maxStackSize);
        }

        [Fact]
        public void CapacityIsTheRecipeAmountOfThePilesOwnResourceOnly()
        {
            World.Fresh();
            Piece prefab = ZNetScene.instance.GetPrefab("bar_tin_stack").GetComponent<Piece>();
            // Cost is the amount of the pile's own resource, 30 for the tin stack, and any other
            // resource in the recipe makes it 0.
            Assert.Equal(30, PileData.BuildCost(prefab));
            Piece.Requirement[] recipe = prefab.m_resources;
            try
            {
                prefab.m_resources = recipe.Append(new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 5 }).ToArray();
                Assert.Equal(0, PileData.BuildCost(prefab));
                // Entries for the same resource are summed, and going past int.MaxValue throws.
                // The finally restores the shared prefab recipe.
                prefab.m_resources = new[] { recipe[0], new Piece.Requirement { m_resItem = recipe[0].m_resItem, m_amount = int.MaxValue } };
                Assert.Throws<OverflowException>(() => PileData.BuildCost(prefab));
            }
            finally { prefab.m_resources = recipe; }
            Assert.Equal(0, PileData.BuildCost(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>()));
        }

        [Fact]
        public void HydrationScopesNestPerInventoryAndDisposeOnce()
        {
            Inventory a = new Inventory("a", null, 1, 1), b = new Inventory("b", null, 1, 1);
            PileDefinition wood = PileCatalog.Find("wood_stack"), coins = PileCatalog.Find("treasure_pile");
            PileHydration outer = PileHydration.Begin(a, wood, 50);
            // For one inventory, Find returns the newest live scope. A scope on another inventory
            // does not affect it and is gone once disposed.
            PileHydration inner = PileHydration.Begin(a, coins, 999);
            using (PileHydration.Begin(b, wood, 10)) Assert.Same(inner, PileHydration.Find(a));
            Assert.Null(PileHydration.Find(b));
            // Disposing inner exposes outer again, and disposing inner a second time changes
            // nothing.
            inner.Dispose();
            Assert.Same(outer, PileHydration.Find(a));
            inner.Dispose();
            Assert.Same(outer, PileHydration.Find(a));
            outer.Dispose();
            Assert.Null(PileHydration.Find(a));
        }
    }
}
