/*
 * Checks the helpers that split pile meshes into parts and derive rules from them, using synthetic
 * meshes built here. Boxes turns axis-aligned boxes into one vertex array and a single triangle
 * submesh. Logs lays such boxes out as rows of 2-long logs, so every part the partitioners should
 * find is a known box of 8 vertices and 36 indices. These meshes go through NativeLogTopology or
 * NativePileTopology, and the resulting logs go on to WoodCollisionRules. PileCollisionRules and
 * PileRules are pinned to worked numbers, including the inputs each must reject with
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class TopologyTests
    {
        /// <summary>
        /// Triangle list of one box: 36 indices, or 12 triangles, into the eight corners that Boxes
        /// emits per box, where bits 0, 1 and 2 of a corner index pick the high X, Y and Z side.
        /// </summary>
        private static readonly int[] Box = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

        /// <summary>Separate boxes (center, size) as vertex floats and one triangle list.</summary>
        private static (float[] Vertices, int[][] Submeshes) Boxes(IEnumerable<(float X, float Y, float Z, float SX, float SY, float SZ)> boxes)
        {
            List<float> vertices = new List<float>(); List<int> triangles = new List<int>();
            foreach (var b in boxes)
            {
                // Index of this box's first corner, so the shared table is shifted onto this box's
                // own eight vertices.
                int first = vertices.Count / 3;
                for (int c = 0; c < 8; c++)
                    vertices.AddRange(new[] { b.X + ((c & 1) == 0 ? -b.SX : b.SX) / 2, b.Y + ((c & 2) == 0 ? -b.SY : b.SY) / 2, b.Z + ((c & 4) == 0 ? -b.SZ : b.SZ) / 2 });
                triangles.AddRange(Box.Select(i => first + i));
            }
            return (vertices.ToArray(), new[] { triangles.ToArray() });
        }

        /// <summary>
        /// Row r holds count logs centred at height 0.15 + 0.3r and spread along Z around zero; a
        /// row of 5 has centres at -0.6, -0.3, 0, 0.3 and 0.6, and each log is 2 long in X and 0.28
        /// thick.
        /// </summary>
        private static (float[], int[][]) Logs(params int[] rows) => Boxes(rows.SelectMany((count, row) => Enumerable.Range(0, count)
            .Select(i => (0f, 0.15f + row * 0.3f, (i - (count - 1) / 2f) * 0.3f, 2f, 0.28f, 0.28f))));

        [Fact]
        public void LogsArePartitionedIntoRowsOf543FromTheMiddleOutward()
        {
            var (vertices, submeshes) = Logs(5, 4, 3);
            NativeLogTopology.Log[] logs = NativeLogTopology.Partition(vertices, submeshes);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2 }, logs.Select(l => l.Row));
            // Within the bottom row the centre log comes first, then the logs further out on
            // alternating sides.
            Assert.Equal(new[] { 0f, -0.3f, 0.3f, -0.6f, 0.6f }, logs.Take(5).Select(l => (float)Math.Round(l.CenterZ, 2)));
            // Every log keeps its own 36 indices, so no box is merged with a neighbour.
            Assert.All(logs, l => Assert.Equal(36, l.Triangles[0].Length));

            // 5+4+2 gives only 11 logs and is rejected with the count found; 6+3+3 has the right
            // total of 12 but the wrong rows, so the message names the expected layout.
            Assert.Contains("found 11", Assert.Throws<InvalidDataException>(() => NativeLogTopology.Partition(Logs(5, 4, 2).Item1, Logs(5, 4, 2).Item2)).Message);
            Assert.Contains("5+4+3", Assert.Throws<InvalidDataException>(() => NativeLogTopology.Partition(Logs(6, 3, 3).Item1, Logs(6, 3, 3).Item2)).Message);
            // Twelve boxes of zero height all lie in one plane and are expected to fail as
            // degenerate.
            var flat = Boxes(Enumerable.Range(0, 12).Select(i => (0f, 0f, i * 0.3f, 2f, 0f, 0.28f)));
            Assert.Contains("Degenerate", Assert.Throws<InvalidDataException>(() => NativeLogTopology.Partition(flat.Vertices, flat.Submeshes)).Message);
        }

        [Fact]
        public void PartitionWeldsSplitVerticesAndRejectsBrokenMeshes()
        {
            // Two triangles with their own copies of the shared edge, plus an unused vertex far away.
            float[] quad = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 9, 9, 9 };
            // Vertices 3 and 5 repeat vertices 1 and 2, so the two triangles touch only after
            // welding; a single part shows they were welded, and bounds of 1 show the unused
            // vertex at 9 was ignored.
            var part = Assert.Single(NativePileTopology.Partition(quad, new[] { new[] { 0, 1, 2, 3, 4, 5 } }));
            Assert.Equal((0f, 1f, 1f), (part.MinX, part.MaxX, part.MaxY));

            // Rejected inputs: index 7 past the seven vertices, an index count that is not a
            // multiple of three, a NaN coordinate, and an empty mesh.
            Assert.Throws<InvalidDataException>(() => NativePileTopology.Partition(quad, new[] { new[] { 0, 1, 7 } }));
            Assert.Throws<InvalidDataException>(() => NativePileTopology.Partition(quad, new[] { new[] { 0, 1 } }));
            Assert.Throws<InvalidDataException>(() => NativePileTopology.Partition(new[] { float.NaN, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { new[] { 0, 1, 2 } }));
            Assert.Throws<InvalidDataException>(() => NativePileTopology.Partition(new float[0], new[] { new int[0] }));
            // 65 separate boxes give 65 parts, which is expected to be refused with the count in
            // the message.
            var many = Boxes(Enumerable.Range(0, 65).Select(i => (i * 1f, 0f, 0f, 0.5f, 0.5f, 0.5f)));
            Assert.Contains("65", Assert.Throws<InvalidDataException>(() => NativePileTopology.Partition(many.Vertices, many.Submeshes)).Message);
        }

        [Fact]
        public void PlacementsFillTheBottomLayerFirstFromTheCentreOutward()
        {
            // A 0.3-high placement whose centre Y is half its height above its bottom.
            NativePileTopology.Placement At(int part, float x, float bottom) => new NativePileTopology.Placement { Part = part, X = x, Bottom = bottom, Height = 0.3f, Y = bottom + 0.15f };
            // Parts 1, 2 and 3 rest on or near the floor, with the 0.02 bottom still counting as
            // that layer, and part 0 sits one layer up. Part 2, at the middle x of 0.32, is
            // expected first, then 1, then 3, and 0 last.
            var order = NativePileTopology.Order(new[] { At(0, 0f, 0.32f), At(1, 0.64f, 0f), At(2, 0.32f, 0f), At(3, 0f, 0.02f) });
            Assert.Equal(new[] { 2, 1, 3, 0 }, order.Select(p => p.Part));
            Assert.Empty(NativePileTopology.Order(new NativePileTopology.Placement[0]));
            Assert.True(NativePileTopology.ExcludePath("New/Collider_box") && NativePileTopology.ExcludePath("Destruction/log") && !NativePileTopology.ExcludePath("New/pile"));
        }

        [Fact]
        public void MasksMarkTheFirstVisiblePlacementsOfEveryGroup()
        {
            // Four placements over two bindings: placements 0 and 1 are part 0 on bindings 0 and
            // 1, and placements 2 and 3 are part 1.
            var group = Enumerable.Range(0, 4).Select(i => new NativePileTopology.Placement { Binding = i % 2, Part = i / 2 }).ToArray();
            // At 5 of 10 only placements 0 and 1 are expected to be visible, which sets bit 0 in
            // each binding's mask; at 10 of 10 both parts give 3, and at 0 no bit is set.
            Assert.Equal(new[] { 1UL, 1UL }, PileCollisionRules.Masks(5, 10, 2, new[] { group }));
            Assert.Equal(new[] { 3UL, 3UL }, PileCollisionRules.Masks(10, 10, 2, new[] { group }));
            Assert.Equal(new[] { 0UL, 0UL }, PileCollisionRules.Masks(0, 10, 2, new[] { group }));
            group[0].Binding = 2;
            // Binding 2 is out of range when only two bindings exist.
            Assert.Throws<InvalidDataException>(() => PileCollisionRules.Masks(10, 10, 2, new[] { group }));
            // A part is used only when both flags are true and its bit is set; mask 2 has bit 1
            // but not bit 0.
            Assert.True(PileCollisionRules.UsePart(true, true, 2UL, 1));
            Assert.False(PileCollisionRules.UsePart(true, false, 2UL, 1) || PileCollisionRules.UsePart(false, true, 2UL, 1) || PileCollisionRules.UsePart(true, true, 2UL, 0));
            Assert.False(PileCollisionRules.Supports(PileCatalog.Find("treasure_stack")) || PileCollisionRules.Supports(PileCatalog.Find("treasure_pile")));
            Assert.True(PileCollisionRules.Supports(PileCatalog.Find("stone_pile")));
            PileCollisionRules.ValidateBounds(new NativePileTopology.Part { MaxX = 1, MaxY = 1, MaxZ = 1 });
            // A part with zero height is refused.
            Assert.Throws<InvalidDataException>(() => PileCollisionRules.ValidateBounds(new NativePileTopology.Part { MaxX = 1, MaxY = 0, MaxZ = 1 }));
        }

        [Fact]
        public void LogCapsulesLieAlongEachLogsLongestSide()
        {
            var (vertices, submeshes) = Logs(5, 4, 3);
            // The 5+4+3 layout gives one capsule per log. Each lies along X (direction 0), with a
            // radius of 0.14 from the 0.28 thickness and a height of 2 from the log length.
            WoodCollisionRules.Capsule[] capsules = WoodCollisionRules.Build(NativeLogTopology.Partition(vertices, submeshes));
            Assert.Equal(12, capsules.Length);
            Assert.All(capsules, c => Assert.Equal((0, 0.14f, 2f), (c.Direction, (float)Math.Round(c.Radius, 2), c.Height)));
            // Eleven logs are rejected, and so are twelve logs that have no thickness.
            Assert.Throws<InvalidDataException>(() => WoodCollisionRules.Build(new NativeLogTopology.Log[11]));
            var flat = Enumerable.Range(0, 12).Select(_ => new NativeLogTopology.Log { MaxX = 2f }).ToArray();
            Assert.Throws<InvalidDataException>(() => WoodCollisionRules.Build(flat));
        }

        [Fact]
        public void VisualCountsRoundUpAndCapAtTheCapacity()
        {
            // One unit out of 50 still shows one part and zero shows nothing, so counts round up;
            // 25 of 50 shows half of the 12.
            Assert.Equal((12, 6, 1, 0), (PileRules.VisualCount(50, 50), PileRules.VisualCount(25, 50), PileRules.VisualCount(1, 50), PileRules.VisualCount(0, 50)));
            Assert.Equal(5, PileRules.VisualCount(5, 5));
            // Stock above capacity is capped at the given part count of 14.
            Assert.Equal(14, PileRules.NativeVisualCount(60, 50, 14));
            // An eighth of the capacity is expected to scale to 0.5, stock over capacity to 1, and
            // no stock to 0.
            Assert.Equal((0.5, 1.0, 0.0), (Math.Round(PileRules.HeapScale(125, 1000), 6), PileRules.HeapScale(2000, 1000), PileRules.HeapScale(0, 1000)));
        }
    }
}
