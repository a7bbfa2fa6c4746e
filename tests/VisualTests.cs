/*
 * Checks in a live world that a pile shows only as many mesh parts and colliders as its stock
 * calls for. Whenever that cannot be done, the pile must fall back to the prefab's own meshes and
 * collider. Shown and Prefab fetch a child mesh from a placed pile or from its prefab, and Parts
 * counts the 36-index boxes in a mesh. Solid lists the enabled colliders that are not triggers,
 * and Stocked builds a fresh pile and removes a given amount before closing it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class VisualTests
    {
        private static readonly string[] States = { "New", "Worn", "Broken" };
        private static Mesh Shown(GameObject pile, string path) => pile.transform.Find(path).GetComponent<MeshFilter>().sharedMesh;
        private static Mesh Prefab(string prefab, string path) => Shown(ZNetScene.instance.GetPrefab(prefab), path);
        /// <summary>
        /// Each part is a box of 12 triangles, or 36 indices, in submesh 0.
        /// </summary>
        private static int Parts(Mesh mesh) => mesh.GetTriangles(0).Length / 36;
        private static Collider Original(GameObject pile) => pile.transform.Find("collider").GetComponent<Collider>();
        /// <summary>
        /// Inactive children are included, so hidden colliders are still inspected before the
        /// filter keeps only the enabled, solid ones.
        /// </summary>
        private static Collider[] Solid(GameObject pile) => pile.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToArray();

        private static GameObject Stocked(string prefab, int take)
        {
            var host = World.Fresh();
            host.Execute("build " + prefab);
            host.Execute("open");
            host.Execute("take " + take);
            host.Execute("close");
            return World.Pile(prefab);
        }

        [Fact]
        public void WoodStackShowsLogsForItsStockInEveryWearState()
        {
            GameObject pile = Stocked("wood_stack", 25);
            // With 25 of 50 left, every wear state shows 6 logs.
            Assert.All(States, s => Assert.Equal(6, Parts(Shown(pile, s + "/log (1)"))));
            World.Fresh().Execute("build wood_stack");
            pile = World.Pile("wood_stack");
            // A full pile keeps the prefab's shared mesh object itself rather than a rebuilt copy.
            Assert.All(States, s => Assert.Same(Prefab("wood_stack", s + "/log (1)"), Shown(pile, s + "/log (1)")));
            pile = Stocked("wood_stack", 49);
            // Taking 49 leaves 1, which still shows as one log.
            Assert.All(States, s => Assert.Equal(1, Parts(Shown(pile, s + "/log (1)"))));
        }

        [Fact]
        public void OtherPilesShowTheirShareOfPartsBottomLayerFirst()
        {
            GameObject pile = Stocked("stone_pile", 30);
            Mesh mesh = Shown(pile, "New/pile");
            Assert.Equal(6, Parts(mesh));
            // Every used index points at a vertex below 0.31, so only the lowest layer is drawn.
            Assert.All(mesh.GetTriangles(0), i => Assert.True(mesh.vertices[i].y < 0.31f));
        }

        [Fact]
        public void CoinStacksHidePartsAndTheTreasureHeapScalesAboutItsBase()
        {
            Assert.Equal(9, Parts(Shown(Stocked("treasure_stack", 40), "New/pile")));
            var host = World.Fresh();
            host.Execute("give Coins 999");
            host.Execute("build treasure_pile");
            host.Execute("open");
            host.Execute("take 874");
            host.Execute("close");
            Mesh heap = Shown(World.Pile("treasure_pile"), "New/pile"), original = Prefab("treasure_pile", "New/pile");
            // The lowest vertex stays where it was and the top drops to half its height, so the
            // heap scales from its base.
            Assert.Equal(original.vertices.Min(v => v.y), heap.vertices.Min(v => v.y));
            Assert.Equal(original.vertices.Max(v => v.y) * 0.5f, heap.vertices.Max(v => v.y), 3);
            // The treasure heap keeps only its original collider.
            Assert.Single(Solid(World.Pile("treasure_pile")), c => c == Original(World.Pile("treasure_pile")));
        }

        [Fact]
        public void CollisionFollowsTheVisibleLogsAndRecomputesSupportAbove()
        {
            var host = World.Fresh();
            host.Execute("build wood_stack");
            GameObject pile = World.Pile("wood_stack");
            // A crate one unit above the pile measures the support the pile gives.
            GameObject above = new GameObject("crate");
            above.transform.position = pile.transform.position + new Vector3(0f, 1f, 0f);
            above.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.5f);
            WearNTear crate = above.AddComponent<WearNTear>();
            Assert.Equal(1f, crate.GetSupport());

            host.Execute("open");
            host.Execute("take 25");
            Collider[] solid = Solid(pile);
            Assert.Equal(6, solid.Length);
            Assert.All(solid, c => Assert.IsType<CapsuleCollider>(c));
            // Once the upper logs are gone the crate loses its support, so support is recomputed
            // when the colliders change.
            Assert.Equal(0f, crate.GetSupport());
            host.Execute("put Wood 25");
            // Back at full stock only the original collider is solid, and the crate's support
            // returns.
            Assert.Equal(new[] { Original(pile) }, Solid(pile));
            Assert.Equal(1f, crate.GetSupport());

            host.Execute("take 25");
            // Turning the option off is expected to bring back the original collider within a few
            // frames.
            Plugin.DynamicPileCollision.Value = false;
            host.Step(3);
            Assert.Equal(new[] { Original(pile) }, Solid(pile));
        }

        [Fact]
        public void OriginalMeshesAndCollidersComeBackWhenAPileFaultsOrStopsBeingManaged()
        {
            foreach (bool fault in new[] { true, false })
            {
                GameObject pile = Stocked("stone_pile", 30);
                Assert.NotSame(Prefab("stone_pile", "New/pile"), Shown(pile, "New/pile"));
                ZDO zdo = pile.GetComponent<ZNetView>().GetZDO();
                // The test either overwrites the stored items with bytes that do not parse or
                // removes the version entry. Both must restore the prefab's meshes and collider
                // and remove the VPP_PileCollision child.
                if (fault) zdo.Set(PileData.ItemsKey, new byte[] { 1, 2, 3 });
                else zdo.RemoveInt(PileData.VersionKey);
                EngineLoop.Step(Example.Host.FrameTime * 3);
                Assert.All(States, s => Assert.Same(Prefab("stone_pile", s + "/pile"), Shown(pile, s + "/pile")));
                Assert.Equal(new[] { Original(pile) }, Solid(pile));
                Assert.Null(pile.transform.Find("VPP_PileCollision"));
            }
        }

        [Fact]
        public void AnUnreadableMeshLeavesTheOriginalModelAndCollisionAndKeepsTheStock()
        {
            World.Fresh();
            MeshFilter[] filters = States.Select(s => ZNetScene.instance.GetPrefab("wood_stack").transform.Find(s + "/log (1)").GetComponent<MeshFilter>()).ToArray();
            Mesh[] originals = filters.Select(f => f.sharedMesh).ToArray();
            try
            {
                // Each prefab mesh is replaced by a copy whose CPU-side data is released by
                // UploadMeshData(true), so its vertices can no longer be read.
                foreach (MeshFilter filter in filters) { filter.sharedMesh = UnityEngine.Object.Instantiate(filter.sharedMesh); filter.sharedMesh.UploadMeshData(true); }
                GameObject pile = Stocked("wood_stack", 25);
                // Both the visual step and the collision step are expected to log a failure, while
                // the stock of 25 is kept.
                Assert.Contains(World.Errors, e => e.StartsWith("Visual failed"));
                Assert.Contains(World.Errors, e => e.StartsWith("Experimental pile collision failed"));
                Assert.All(States, s => Assert.Same(Prefab("wood_stack", s + "/log (1)"), Shown(pile, s + "/log (1)")));
                Assert.Equal(new[] { Original(pile) }, Solid(pile));
                Assert.Equal(25, pile.GetComponent<Container>().GetInventory().GetItemAt(0, 0).m_stack);
            }
            finally
            {
                // Every later test shares the prefab, so its meshes are put back even when an
                // assertion fails.
                for (int i = 0; i < filters.Length; i++) filters[i].sharedMesh = originals[i];
            }
        }
    }
}
