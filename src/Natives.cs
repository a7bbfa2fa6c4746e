/*
 * Swaps meshes on a pile prefab's renderers so that their visible geometry follows how full the
 * pile is. CoinPileDisplay walks the prefab hierarchy once. It wraps each usable mesh in a shared
 * NativePileMesh profile and records the root-space position of every mesh part, grouped by state
 * child and LOD level. On each Refresh it either picks an ordered subset of parts per group and
 * asks each profile for a masked mesh, or, for heap definitions, asks for a uniformly shrunk copy.
 * Both profile classes are reference-counted per source mesh through static caches, and they
 * destroy the meshes they derived once the last holder releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VanillaPilePlus
{
    /// <summary>
    /// Built lazily on the first Refresh; Dispose restores each renderer's original mesh and
    /// returns to the unbuilt state, so a later Refresh rebuilds from the hierarchy.
    /// </summary>
    internal sealed class CoinPileDisplay : IPileDisplay
    {
        /// <summary>
        /// Ties one renderer's MeshFilter to its shared profile and to the lease for the mesh
        /// currently assigned; a null Lease means nothing has been assigned yet.
        /// </summary>
        private sealed class Binding
        {
            internal MeshFilter Filter;
            internal NativePileMesh Profile;
            internal NativePileMesh.Lease Lease;
        }

        private readonly Transform _root;
        private readonly PileDefinition _definition;
        private bool _built;
        private int _capacity;
        /// <summary>
        /// A binding's index in this list is the Binding value stored in its placements and the
        /// index into the per-refresh mask array.
        /// </summary>
        private readonly List<Binding> _bindings = new();
        /// <summary>
        /// Keyed by state and LOD, e.g. "Worn:lod0:1" or "Root:main"; each array is in the order
        /// returned by NativePileTopology.Order, and its leading entries are the ones shown.
        /// </summary>
        private readonly Dictionary<string, NativePileTopology.Placement[]> _groups = new();
        /// <summary>
        /// -1 keeps the first Refresh after construction or Dispose from matching the cached pair
        /// when stored is non-negative.
        /// </summary>
        private int _stored = -1;

        internal CoinPileDisplay(Transform root, PileDefinition definition)
        {
            _root = root;
            _definition = definition;
        }

        public void Refresh(int stored, int capacity)
        {
            if (!_built) Build();
            // Skips all mesh work when neither value changed since the last completed refresh.
            if (_stored == stored && _capacity == capacity) return;
            ulong[] masks = new ulong[_bindings.Count];
            // Within each group only the first count ordered placements are shown; e.g. a count of
            // 3 sets the Part bit of those three placements in their own binding's mask, and a
            // binding with no chosen parts keeps mask 0, which selects no parts.
            if (!_definition.Heap)
                foreach (NativePileTopology.Placement[] placements in _groups.Values)
                    for (int i = 0, count = PileRules.NativeVisualCount(stored, capacity, placements.Length); i < count; i++)
                        masks[placements[i].Binding] |= 1UL << placements[i].Part;

            for (int i = 0; i < _bindings.Count; i++)
            {
                Binding b = _bindings[i];
                // Unity's null check catches a MeshFilter destroyed since Build; that binding's
                // previous lease is left in place.
                if (b.Filter == null) continue;
                // Heap piles shrink the whole mesh instead of hiding parts, so the masks are
                // unused on that path.
                NativePileMesh.Lease lease = _definition.Heap
                    ? b.Profile.Scale(stored, capacity) : b.Profile.Mask(masks[i]);
                // The new lease is taken before the old one is disposed, so when the variant is
                // unchanged its reference count never reaches zero and the shared mesh is not
                // destroyed and rebuilt.
                b.Filter.sharedMesh = lease.Mesh;
                b.Lease?.Dispose();
                b.Lease = lease;
            }
            _stored = stored;
            _capacity = capacity;
            Plugin.Trace($"Native visual {_definition.Prefab}: {stored}/{capacity} {_definition.ItemPrefab}");
        }

        /// <summary>
        /// Collects renderable meshes under the root into bindings and their parts into placement
        /// groups; throws when none qualify, in which case _built stays false.
        /// </summary>
        private void Build()
        {
            // Maps each renderer in any LODGroup to a suffix naming the group's discovery index
            // and LOD level, e.g. ":lod0:1" for level 1 of the first group; a renderer listed in
            // several groups keeps the last one assigned.
            Dictionary<Renderer, string> lodState = new();
            int group = 0;
            foreach (LODGroup lodGroup in _root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lodGroup.GetLODs();
                for (int lod = 0; lod < lods.Length; lod++)
                    foreach (Renderer renderer in lods[lod].renderers)
                        if (renderer != null) lodState[renderer] = ":lod" + group + ":" + lod;
                group++;
            }
            Dictionary<string, List<NativePileTopology.Placement>> states = new();
            foreach (MeshFilter filter in _root.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Only enabled MeshRenderers that have a mesh are bound; whether their objects are
                // active is checked separately below.
                if (renderer == null || !renderer.enabled || filter.sharedMesh == null) continue;
                Transform stateChild = filter.transform;
                List<string> path = new();
                for (Transform transform = filter.transform; transform != _root && transform != null;
                    transform = transform.parent)
                    path.Add(transform.name);
                // path holds names from the filter up to, but not including, the root, so it is
                // reversed to give a root-relative path such as "Child/Mesh".
                if (NativePileTopology.ExcludePath(string.Join("/", path.AsEnumerable().Reverse()))) continue;
                while (stateChild != _root && stateChild.parent != _root) stateChild = stateChild.parent;
                // Direct children named New, Worn or Broken are state variants and get their own
                // placement groups.
                bool state = stateChild != _root && (stateChild.name == "New" || stateChild.name == "Worn" || stateChild.name == "Broken");
                // Every transform from the filter up to the root must be activeSelf, except a
                // state child, so an inactive state variant is still bound and masked alongside
                // the active one.
                bool active = true;
                for (Transform transform = filter.transform; transform != _root && transform != null;
                    transform = transform.parent)
                    if ((!state || transform != stateChild) && !transform.gameObject.activeSelf)
                        { active = false; break; }
                if (!active) continue;

                Binding binding = new()
                {
                    Filter = filter,
                    Profile = NativePileMesh.Acquire(filter.sharedMesh)
                };
                int rendererIndex = _bindings.Count;
                _bindings.Add(binding);
                // A renderer outside any state child and any LODGroup gets the key "Root:main".
                string key = (state ? stateChild.name : "Root")
                    + (lodState.TryGetValue(renderer, out string lod) ? lod : ":main");
                if (!states.TryGetValue(key, out List<NativePileTopology.Placement> placements))
                    states.Add(key, placements = new List<NativePileTopology.Placement>());
                // Maps the mesh's local space into root space so that part bounds from different
                // renderers can be compared.
                Matrix4x4 local = _root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                for (int part = 0; part < binding.Profile.Parts.Length; part++)
                {
                    // Each separate part of the mesh becomes one placement holding its root-space
                    // center, bottom and height.
                    Bounds bounds = ToRoot(binding.Profile.Parts[part], local);
                    placements.Add(new NativePileTopology.Placement
                    {
                        Binding = rendererIndex,
                        Part = part,
                        X = bounds.center.x,
                        Y = bounds.center.y,
                        Z = bounds.center.z,
                        Bottom = bounds.min.y,
                        Height = bounds.size.y
                    });
                }
            }
            if (_bindings.Count == 0)
                throw new InvalidOperationException("No native pile renderers found: " + _definition.Prefab);
            // Ordering runs only after every binding has been collected, so each group is sorted
            // as a whole.
            foreach (KeyValuePair<string, List<NativePileTopology.Placement>> state in states)
                _groups.Add(state.Key, NativePileTopology.Order(state.Value));
            _built = true;
            Plugin.Trace("Native pile " + _definition.Prefab + ": " + _bindings.Count
                + " renderers, " + _groups.Count + " state/LOD groups.");
        }

        /// <summary>
        /// Returns the root-space axis-aligned box enclosing a part's local box under matrix. Bits
        /// 0, 1 and 2 of corner choose max over min for x, y and z, so corner 5 is (max.x, min.y,
        /// max.z); encapsulating all eight corners covers rotation.
        /// </summary>
        private static Bounds ToRoot(NativePileTopology.Part part, Matrix4x4 matrix)
        {
            Vector3 min = new(part.MinX, part.MinY, part.MinZ), max = new(part.MaxX, part.MaxY, part.MaxZ);
            // Starting from the transformed center with zero size keeps the default origin out of
            // the box.
            Bounds result = new(matrix.MultiplyPoint3x4((min + max) * 0.5f), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(
                    (corner & 1) == 0 ? min.x : max.x,
                    (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z)));
            return result;
        }

        /// <summary>
        /// Restores each live filter's original mesh before releasing. The lease is disposed before
        /// the profile is released, so the variant entry still exists when the lease returns it.
        /// </summary>
        public void Dispose()
        {
            foreach (Binding binding in _bindings)
            {
                if (binding.Filter != null) binding.Filter.sharedMesh = binding.Profile.Original;
                binding.Lease?.Dispose();
                binding.Profile.Release();
            }
            _bindings.Clear();
            _groups.Clear();
            _built = false;
            _stored = -1;
        }
    }

    /// <summary>
    /// Shared per source log-stack mesh: it splits the mesh into logs once, then serves meshes that
    /// show only the first N logs. Variants are created lazily, kept until the last Release and not
    /// counted per caller.
    /// </summary>
    internal sealed class NativeLogMesh
    {
        private static readonly Dictionary<Mesh, NativeLogMesh> Cache = new();

        private readonly Mesh _original;
        private readonly NativeLogTopology.Log[] _logs;
        /// <summary>
        /// Indexed by visible log count; the slot for MaxVisualCopies stays empty because that
        /// count uses the original mesh.
        /// </summary>
        private readonly Mesh[] _variants = new Mesh[PileRules.MaxVisualCopies];
        private int _references;
        internal NativeLogTopology.Log[] Logs => _logs;

        /// <summary>
        /// Requires a CPU-readable mesh whose submeshes are all triangle lists; vertices are
        /// flattened to x, y, z triples for NativeLogTopology.Partition.
        /// </summary>
        private NativeLogMesh(Mesh original)
        {
            if (!original.isReadable)
                throw new InvalidOperationException("Vanilla wood_stack mesh is not readable; original rendering retained.");
            Vector3[] array = original.vertices;
            float[] vertices = new float[array.Length * 3];
            for (int i = 0; i < array.Length; i++)
            {
                vertices[i * 3] = array[i].x;
                vertices[i * 3 + 1] = array[i].y;
                vertices[i * 3 + 2] = array[i].z;
            }
            int[][] submeshes = new int[original.subMeshCount][];
            for (int i = 0; i < submeshes.Length; i++)
            {
                if (original.GetTopology(i) != MeshTopology.Triangles)
                    throw new InvalidOperationException("Unexpected vanilla wood_stack topology.");
                submeshes[i] = original.GetTriangles(i);
            }
            _logs = NativeLogTopology.Partition(vertices, submeshes);
            _original = original;
            Plugin.Trace("Native wood_stack mesh: " + _logs.Length + " logs, rows 5+4+3; "
                + submeshes.Sum(t => t.Length / 3) + " original triangles preserved.");
        }

        /// <summary>
        /// Each call adds one reference that must be matched by a Release; the first call for a
        /// mesh builds and caches the profile.
        /// </summary>
        internal static NativeLogMesh Acquire(Mesh original)
        {
            if (!Cache.TryGetValue(original, out NativeLogMesh profile))
                Cache.Add(original, profile = new NativeLogMesh(original));
            profile._references++;
            return profile;
        }

        /// <summary>
        /// Valid counts run from 0 to MaxVisualCopies. For logs = 4, every submesh keeps the
        /// triangles of the first four logs in partition order, so the partition order decides
        /// which logs stay visible.
        /// </summary>
        internal Mesh Visible(int logs)
        {
            if (logs < 0 || logs > PileRules.MaxVisualCopies) throw new ArgumentOutOfRangeException(nameof(logs));
            if (logs == PileRules.MaxVisualCopies) return _original;
            if (_variants[logs] != null) return _variants[logs];
            Mesh mesh = UnityEngine.Object.Instantiate(_original);
            // A failed copy is destroyed before the exception is rethrown, so no partial variant
            // gets cached.
            try
            {
                mesh.name = "VPP_wood_stack_" + logs + "_of_12";
                for (int s = 0; s < _original.subMeshCount; s++)
                {
                    List<int> retained = new();
                    for (int log = 0; log < logs; log++) retained.AddRange(_logs[log].Triangles[s]);
                    mesh.SetTriangles(retained, s, false);
                }
                // Keeps the full stack's bounds; SetTriangles was told not to recalculate them.
                mesh.bounds = _original.bounds;
                return _variants[logs] = mesh;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }

        /// <summary>
        /// When the count reaches zero, drops the profile from the cache and destroys its variants;
        /// the original mesh is not destroyed.
        /// </summary>
        internal void Release()
        {
            if (--_references > 0) return;
            Cache.Remove(_original);
            foreach (Mesh variant in _variants)
                if (variant != null) UnityEngine.Object.Destroy(variant);
        }
    }

    /// <summary>
    /// Shared per source mesh: it partitions the mesh into parts and hands out leases on masked or
    /// scaled copies. Each copy is reference-counted by its key, so renderers showing the same
    /// subset share one mesh.
    /// </summary>
    internal sealed class NativePileMesh
    {
        private static readonly Dictionary<Mesh, NativePileMesh> Cache = new();

        private sealed class Entry
        {
            internal Mesh Mesh;
            internal int References;
        }

        /// <summary>
        /// A lease with no owner wraps the original mesh and releases nothing; any other lease
        /// returns its variant to the owner's masked or scaled set.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private NativePileMesh _owner;
            private readonly ulong _key;
            private readonly bool _scaled;
            internal Mesh Mesh { get; }
            internal Lease(Mesh mesh, NativePileMesh owner = null, ulong key = 0UL, bool scaled = false)
            { Mesh = mesh; _owner = owner; _key = key; _scaled = scaled; }
            /// <summary>
            /// Clearing _owner makes a second Dispose a no-op.
            /// </summary>
            public void Dispose() { _owner?.ReleaseVariant(_key, _scaled); _owner = null; }
        }

        private int _references;
        internal Mesh Original { get; }
        internal NativePileTopology.Part[] Parts { get; }
        /// <summary>
        /// One bit per part; e.g. 5 parts give 0b11111 = 31. 64 parts are special-cased because a
        /// C# shift count is taken modulo 64, so 1UL &lt;&lt; 64 would be 1 and the mask would be
        /// 0.
        /// </summary>
        internal ulong FullMask => Parts.Length == 64 ? ulong.MaxValue : (1UL << Parts.Length) - 1UL;
        private readonly Dictionary<ulong, Entry> _masked = new();
        private readonly Dictionary<ulong, Entry> _scaled = new();

        private NativePileMesh(Mesh mesh)
        {
            if (!mesh.isReadable)
                throw new InvalidOperationException("Native pile mesh is unreadable: " + mesh.name);
            Original = mesh;
            Vector3[] array = mesh.vertices;
            float[] vertices = new float[array.Length * 3];
            for (int i = 0; i < array.Length; i++)
            { vertices[i * 3] = array[i].x; vertices[i * 3 + 1] = array[i].y; vertices[i * 3 + 2] = array[i].z; }
            int[][] submeshes = new int[mesh.subMeshCount][];
            for (int i = 0; i < submeshes.Length; i++)
            {
                if (mesh.GetTopology(i) != MeshTopology.Triangles)
                    throw new InvalidOperationException("Unexpected native pile topology.");
                submeshes[i] = mesh.GetTriangles(i);
            }
            // Partition's result order fixes which bit of a mask selects which part.
            Parts = NativePileTopology.Partition(vertices, submeshes);
            Plugin.Trace("Native pile mesh " + mesh.name + ": " + Parts.Length + " separate components.");
        }

        internal static NativePileMesh Acquire(Mesh mesh)
        {
            if (!Cache.TryGetValue(mesh, out NativePileMesh profile)) Cache.Add(mesh, profile = new NativePileMesh(mesh));
            profile._references++;
            return profile;
        }

        /// <summary>
        /// Bits outside FullMask are rejected. The full mask returns the original without a
        /// reference; any other mask returns a cached copy whose count this lease increments.
        /// </summary>
        internal Lease Mask(ulong mask)
        {
            if ((mask & ~FullMask) != 0UL) throw new ArgumentOutOfRangeException(nameof(mask));
            if (mask == FullMask) return new Lease(Original);
            if (!_masked.TryGetValue(mask, out Entry entry)) _masked.Add(mask, entry = new Entry { Mesh = CreateMasked(mask) });
            entry.References++;
            return new Lease(entry.Mesh, this, mask);
        }

        /// <summary>
        /// Full or overfull piles use the original, and empty ones reuse the mask-0 copy, which
        /// selects no parts. Anything in between gets a scaled copy cached per stored/capacity
        /// pair.
        /// </summary>
        internal Lease Scale(int stored, int capacity)
        {
            if (stored >= capacity) return new Lease(Original);
            if (stored <= 0) return Mask(0UL);
            // Packs capacity into the high 32 bits and stored into the low 32, e.g. 3 of 10 gives
            // 0x0000000A00000003; these keys live in their own dictionary, so they cannot collide
            // with mask keys.
            ulong key = ((ulong)(uint)capacity << 32) | (uint)stored;
            if (!_scaled.TryGetValue(key, out Entry entry)) _scaled.Add(key, entry = new Entry { Mesh = CreateScaled(stored, capacity) });
            entry.References++;
            return new Lease(entry.Mesh, this, key, true);
        }

        private Mesh CreateMasked(ulong mask)
        {
            Mesh mesh = UnityEngine.Object.Instantiate(Original);
            try
            {
                mesh.name = "VPP_Native_" + Original.name;
                for (int s = 0; s < Original.subMeshCount; s++)
                {
                    List<int> retained = new();
                    for (int part = 0; part < Parts.Length; part++)
                        if ((mask & (1UL << part)) != 0UL) retained.AddRange(Parts[part].Triangles[s]);
                    mesh.SetTriangles(retained, s, false);
                }
                mesh.bounds = Original.bounds;
                return mesh;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }

        /// <summary>
        /// Shrinks every vertex uniformly by HeapScale toward the bottom center of the original
        /// bounds, so the heap stays centered on its footprint and rests on the same base.
        /// </summary>
        private Mesh CreateScaled(int stored, int capacity)
        {
            Mesh mesh = UnityEngine.Object.Instantiate(Original);
            try
            {
                float scale = (float)PileRules.HeapScale(stored, capacity);
                Bounds source = Original.bounds;
                Vector3 anchor = new(source.center.x, source.min.y, source.center.z);
                Vector3[] vertices = mesh.vertices;
                for (int i = 0; i < vertices.Length; i++) vertices[i] = anchor + (vertices[i] - anchor) * scale;
                mesh.vertices = vertices;
                // Bounds are scaled about the same anchor: with scale 0.5, center y 1, min y 0 and
                // size y 2, the new center y is 0.5 and size y is 1, so min y stays 0.
                mesh.bounds = new Bounds(anchor + (source.center - anchor) * scale, source.size * scale);
                mesh.name = "VPP_NativeHeap_" + stored + "_of_" + capacity;
                return mesh;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }

        /// <summary>
        /// The lease's scaled flag picks the dictionary its key came from; the copy is destroyed
        /// when its last lease is returned.
        /// </summary>
        private void ReleaseVariant(ulong key, bool scaled)
        {
            Dictionary<ulong, Entry> set = scaled ? _scaled : _masked;
            Entry entry = set[key];
            if (--entry.References > 0) return;
            set.Remove(key);
            UnityEngine.Object.Destroy(entry.Mesh);
        }

        /// <summary>
        /// At zero references, drops the profile from the cache and destroys every masked and
        /// scaled copy still held; the original mesh is left alive.
        /// </summary>
        internal void Release()
        {
            if (--_references > 0) return;
            Cache.Remove(Original);
            foreach (Entry entry in _masked.Values) UnityEngine.Object.Destroy(entry.Mesh);
            foreach (Entry entry in _scaled.Values) UnityEngine.Object.Destroy(entry.Mesh);
            _masked.Clear();
            _scaled.Clear();
        }
    }
}
