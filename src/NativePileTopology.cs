/*
 * Turns native pile meshes into collision descriptors. Partition splits a vertex buffer and its
 * triangle lists into connected parts with bounding boxes. Order sorts placed parts bottom-up and
 * centre-out, so earlier entries fill first. ExcludePath filters mesh paths by name.
 * WoodCollisionRules turns twelve log boxes into one capsule each, and PileCollisionRules turns a
 * stored amount into per-binding bitmasks of the parts to enable, with at most 64 parts per
 * binding. None of these keep state, and bad input is rejected with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VanillaPilePlus
{
    // Pure collision descriptors derived from native visual meshes/prefab names.
    internal static class NativePileTopology
    {
        /// <summary>
        /// One visible part placed in a pile. Binding and Part choose the bit set by
        /// PileCollisionRules.Masks, X and Z place it horizontally, and Bottom and Height drive the
        /// layering in Order.
        /// </summary>
        internal sealed class Placement
        { internal int Binding, Part; internal float X, Y, Z, Bottom, Height; }

        internal sealed class Part
        {
            /// <summary>
            /// Partition sets one index list per input submesh, holding only this part's triangles
            /// from that submesh; a submesh with none of them gets an empty list.
            /// </summary>
            internal int[][] Triangles = Array.Empty<int[]>();
            internal float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        }

        /// <summary>
        /// Vertices are packed x,y,z triples. Triangles sharing a vertex index are merged by
        /// union-find. Then used vertices at the same quantized position are merged too, so faces
        /// that duplicate a corner instead of sharing its index still join one part.
        /// </summary>
        internal static Part[] Partition(float[] vertices, int[][] submeshes)
        {
            // Quantizes to 1e-5 units so nearly equal positions weld; e.g. 0.123456 becomes 12346.
            // The ±1,000,000 cap keeps the scaled value well inside long range.
            long Q(float value)
            {
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1000000f)
                    throw new InvalidDataException("Invalid native pile vertex.");
                return (long)Math.Round(value * 100000d);
            }
            if (vertices == null || vertices.Length == 0 || vertices.Length % 3 != 0 ||
                submeshes == null || submeshes.Length == 0)
                throw new InvalidDataException("Missing native pile mesh.");
            int count = vertices.Length / 3;
            var parent = Enumerable.Range(0, count).ToArray();
            // Path halving shortens parent chains while walking to the root.
            int Find(int item) { while (parent[item] != item) { parent[item] = parent[parent[item]]; item = parent[item]; } return item; }
            // Which root ends up on top does not matter, only that both items then share one root.
            void Join(int a, int b) { parent[Find(b)] = Find(a); }
            // Marks vertices referenced by some triangle, so loose vertices never weld parts
            // together or widen a bounding box.
            var used = new bool[count];
            foreach (var indices in submeshes)
            {
                if (indices == null || indices.Length % 3 != 0)
                    throw new InvalidDataException("Non-triangle native pile.");
                for (int i = 0; i < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count)
                        throw new InvalidDataException("Invalid native pile index.");
                    used[a] = used[b] = used[c] = true;
                    // Two joins are enough to give all three corners one root.
                    Join(a, b); Join(a, c);
                }
            }
            var coordinates = new Dictionary<(long, long, long), int>();
            for (int i = 0; i < count; i++) if (used[i])
            {
                var key = (Q(vertices[i * 3]), Q(vertices[i * 3 + 1]), Q(vertices[i * 3 + 2]));
                // The first vertex seen at a position becomes its representative, and later
                // duplicates join it.
                if (coordinates.TryGetValue(key, out int first)) Join(first, i); else coordinates.Add(key, i);
            }
            // Keyed by final union-find root; each value keeps one index list per submesh, so a
            // part keeps its submesh split.
            var groups = new Dictionary<int, List<int>[]>();
            for (int meshIndex = 0; meshIndex < submeshes.Length; meshIndex++)
                for (int i = 0; i < submeshes[meshIndex].Length; i += 3)
                {
                    // Any corner gives the root, since all three were joined above.
                    int root = Find(submeshes[meshIndex][i]);
                    if (!groups.TryGetValue(root, out var lists))
                        groups.Add(root, lists = Enumerable.Range(0, submeshes.Length).Select(_ => new List<int>()).ToArray());
                    for (int j = 0; j < 3; j++) lists[meshIndex].Add(submeshes[meshIndex][i + j]);
                }
            // A part index above 63 could not fit in the ulong masks built by
            // PileCollisionRules.Masks.
            if (groups.Count == 0 || groups.Count > 64)
                throw new InvalidDataException("Unsupported native pile part count: " + groups.Count);
            var result = new List<Part>();
            foreach (var value in groups.Values)
            {
                // Bounds start at ±infinity so the first vertex sets them. Every group has at
                // least one triangle, and its vertices passed Q's finite check, so the bounds end
                // finite.
                var part = new Part { Triangles = value.Select(l => l.ToArray()).ToArray(),
                    MinX = float.PositiveInfinity, MinY = float.PositiveInfinity,
                    MinZ = float.PositiveInfinity, MaxX = float.NegativeInfinity,
                    MaxY = float.NegativeInfinity, MaxZ = float.NegativeInfinity };
                foreach (int i in value.SelectMany(l => l))
                {
                    part.MinX = Math.Min(part.MinX, vertices[i * 3]); part.MaxX = Math.Max(part.MaxX, vertices[i * 3]);
                    part.MinY = Math.Min(part.MinY, vertices[i * 3 + 1]); part.MaxY = Math.Max(part.MaxY, vertices[i * 3 + 1]);
                    part.MinZ = Math.Min(part.MinZ, vertices[i * 3 + 2]); part.MaxZ = Math.Max(part.MaxZ, vertices[i * 3 + 2]);
                }
                result.Add(part);
            }
            return result.ToArray();
        }

        internal static Placement[] Order(IEnumerable<Placement> input)
        {
            // Materialized once because the sequence is scanned several times below.
            var all = input.ToArray();
            if (all.Length == 0) return all;
            var heights = all.Where(p => p.Height > 0).OrderBy(p => p.Height).Select(p => p.Height).ToArray();
            // Layer thickness is 35% of the median positive height, at least 1e-5, or 0.001 when
            // no part has height. E.g. heights 0.2, 0.3 and 0.4 give a median of 0.3 and a step of
            // 0.105.
            double step = heights.Length == 0 ? .001 : Math.Max(.00001d, heights[heights.Length / 2] * .35);
            double bottom = all.Min(p => p.Bottom);
            double cx = (all.Min(p => p.X) + all.Max(p => p.X)) * .5;
            double cz = (all.Min(p => p.Z) + all.Max(p => p.Z)) * .5;
            // Sorts by layer above the lowest bottom, then by squared distance from the centre of
            // the X/Z extent, then by raw values and indices so ties resolve the same way every
            // time. With step 0.105, a part at bottom 0.25 over a minimum of 0 lands in layer 2.
            return all.OrderBy(p => Math.Floor((p.Bottom - bottom) / step))
                .ThenBy(p => (p.X - cx) * (p.X - cx) + (p.Z - cz) * (p.Z - cz))
                .ThenBy(p => p.Bottom).ThenBy(p => p.X).ThenBy(p => p.Z)
                .ThenBy(p => p.Binding).ThenBy(p => p.Part).ToArray();
        }

        internal static bool ExcludePath(string path)
        {
            // Case-insensitive substring match; a null path throws here.
            string lower = path.ToLowerInvariant();
            return lower.Contains("snow") || lower.Contains("destruction") ||
                lower.Contains("collision") || lower.Contains("collider");
        }
    }

    // Pure geometry decisions used by the Unity-side collider synchronizer.
    internal static class WoodCollisionRules
    {
        /// <summary>
        /// Direction is the axis index, 0 for X, 1 for Y and 2 for Z. Height is the full extent
        /// along that axis and is never less than twice Radius.
        /// </summary>
        internal readonly struct Capsule
        {
            internal readonly int Direction;
            internal readonly float X, Y, Z, Radius, Height;
            internal Capsule(int direction, float x, float y, float z, float radius, float height)
            { Direction = direction; X = x; Y = y; Z = z; Radius = radius; Height = height; }
        }

        /// <summary>
        /// Each log's longest box side becomes the capsule axis, with ties preferring X and then Y.
        /// Half of the larger remaining side is the radius. E.g. extents 2, 0.3 and 0.4 give axis
        /// 0, radius 0.2 and height 2.
        /// </summary>
        internal static Capsule[] Build(NativeLogTopology.Log[] logs)
        {
            if (logs == null || logs.Length != 12)
                throw new InvalidDataException("Expected the native 12-log collision layout.");
            var capsules = new Capsule[logs.Length];
            for (int i = 0; i < logs.Length; i++)
            {
                var l = logs[i];
                var d = new[] { l.MaxX - l.MinX, l.MaxY - l.MinY, l.MaxZ - l.MinZ };
                int axis = d[0] >= d[1] && d[0] >= d[2] ? 0 : (d[1] >= d[2] ? 1 : 2);
                float radius = Math.Max(d[(axis + 1) % 3], d[(axis + 2) % 3]) * .5f;
                // A log thicker than it is long, or one with non-finite bounds, is rejected
                // instead of yielding a degenerate capsule.
                if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0 ||
                    float.IsNaN(d[axis]) || float.IsInfinity(d[axis]) || d[axis] < radius * 2)
                    throw new InvalidDataException("Unexpected native log collision dimensions.");
                capsules[i] = new Capsule(axis, l.CenterX, l.CenterY, l.CenterZ, radius, d[axis]);
            }
            return capsules;
        }

        /// <summary>
        /// Visible log count for a fill level, capped at 12 and at capacity.
        /// </summary>
        internal static int Visible(int stored, int capacity) =>
            PileRules.VisualCount(stored, capacity, 12);
    }

    internal static class PileCollisionRules
    {
        internal static bool Supports(PileDefinition definition) =>
            definition != null && definition.ItemPrefab != "Coins" && !definition.Heap;

        /// <summary>
        /// Each group lists one pile's placements in fill order, and its first NativeVisualCount
        /// entries set their Part bit in masks[Binding]. E.g. 5 of 50 stored with 12 placements
        /// enables 2 entries, and Binding 2 with Part 5 sets bit value 32 in masks[2].
        /// </summary>
        internal static ulong[] Masks(int stored, int capacity, int bindings,
            IEnumerable<NativePileTopology.Placement[]> groups)
        {
            var masks = new ulong[bindings];
            foreach (var group in groups)
            {
                int count = PileRules.NativeVisualCount(stored, capacity, group.Length);
                for (int i = 0; i < count; i++)
                {
                    var p = group[i];
                    if (p.Binding < 0 || p.Binding >= bindings || p.Part < 0 || p.Part >= 64)
                        throw new InvalidDataException("Invalid native collision binding.");
                    masks[p.Binding] |= 1UL << p.Part;
                }
            }
            return masks;
        }

        /// <summary>
        /// Requires a finite, strictly positive size on every axis.
        /// </summary>
        internal static void ValidateBounds(NativePileTopology.Part part)
        {
            var min = new[] { part.MinX, part.MinY, part.MinZ };
            var max = new[] { part.MaxX, part.MaxY, part.MaxZ };
            for (int i = 0; i < 3; i++)
                if (float.IsNaN(min[i]) || float.IsInfinity(min[i]) ||
                    float.IsNaN(max[i]) || float.IsInfinity(max[i]) || max[i] <= min[i])
                    throw new InvalidDataException("Invalid native collision dimensions.");
        }

        /// <summary>
        /// A part collides only in partial mode, on an active object, with its bit set in the mask.
        /// </summary>
        internal static bool UsePart(bool partial, bool active, ulong mask, int part) =>
            partial && active && (mask & (1UL << part)) != 0;
    }
}
