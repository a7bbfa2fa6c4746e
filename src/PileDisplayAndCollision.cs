/*
 * Makes a storage pile's own meshes and colliders follow how full it is. PileCollision turns the
 * pile's solid colliders into triggers and builds a hidden copy of its transform hierarchy holding
 * box or capsule colliders. It then enables only the parts that match the fill level and re-runs
 * WearNTear support through reflection. WoodPileDisplay and NativePileDisplay swap MeshFilter
 * meshes for reduced ones and put the originals back on Dispose. NativePileLayout is shared by
 * both kinds of class: it binds each eligible filter to a profile of the prefab mesh and turns
 * stored/capacity into one part mask per binding.
 */
using System.Collections.Generic;
using System.Linq;

namespace VanillaPilePlus
{
    /// <summary>
    /// Builds lazily on the first Refresh that needs custom physics, then only toggles collider
    /// flags on later calls; Dispose restores the captured flags and releases mesh profiles.
    /// </summary>
    internal sealed class PileCollision : System.IDisposable
    {
        /// <summary>
        /// Resolved once per type; Build throws if either is null, and RefreshSupport calls both on
        /// this pile and Clear on its neighbours.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Setup = HarmonyLib.AccessTools.Method(typeof(WearNTear), "SetupColliders");
        private static readonly System.Reflection.MethodInfo Clear = HarmonyLib.AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
        private readonly UnityEngine.Transform _pile;
        private readonly PileDefinition _definition;
        private readonly WearNTear _wear;
        /// <summary>
        /// Solid colliders captured by Build, with their enabled and trigger flags snapshotted
        /// below so Refresh and Dispose can return to them; given the capture filter, every
        /// snapshot is enabled and non-trigger.
        /// </summary>
        private UnityEngine.Collider[] _original;
        private bool[] _enabled, _triggers;
        private UnityEngine.GameObject _root;
        private NativePileLayout _layout;
        private NativeLogMesh _logs;
        /// <summary>
        /// Last seen active state per layout binding, so a New/Worn/Broken switch forces work even
        /// when the counts are unchanged.
        /// </summary>
        private bool[] _states;
        private readonly List<Shape> _shapes = new List<Shape>();
        /// <summary>
        /// -1 never matches a real count, so the first Refresh after construction or Dispose is
        /// never skipped.
        /// </summary>
        private int _stored = -1, _capacity;
        /// <summary>
        /// Held in pile-local space and mapped back through the pile transform on each use, so
        /// moving or rotating the pile does not stale it.
        /// </summary>
        private UnityEngine.Bounds _supportArea;

        /// <summary>
        /// Binding indexes NativePileLayout.Bindings and Part indexes that binding's profile parts;
        /// wood shapes leave State null and use Part as the log index.
        /// </summary>
        private sealed class Shape
        {
            internal UnityEngine.Collider Collider; internal UnityEngine.Transform State;
            internal int Binding;
            internal int Part;
        }

        internal PileCollision(UnityEngine.Transform pile, PileDefinition definition)
        {
            // Callers must check PileCollisionRules.Supports first, because rejected definitions
            // throw here.
            if (!PileCollisionRules.Supports(definition)) { throw new System.ArgumentException("Coin physics must remain vanilla."); }
            _pile = pile; _definition = definition; _wear = pile.GetComponent<WearNTear>();
        }
        internal void Refresh(int stored, int capacity)
        {
            // While nothing is built and the pile is full, or wood already shows the maximum
            // number of copies, the vanilla colliders already fit, so only the counts are
            // recorded; a later lower count triggers Build.
            if (_root == null && (stored >= capacity || (_definition.Prefab == "wood_stack" && WoodCollisionRules.Visible(stored, capacity) == PileRules.MaxVisualCopies)))
            {
                _stored = stored; _capacity = capacity; return;
            }
            if (_root == null) { Build(); }
            bool stateChanged = false;
            if (_layout != null)
            {
                for (int i = 0; i < _states.Length; i++)
                {
                    UnityEngine.Transform state = _layout.Bindings[i].State;
                    // A binding with no state node hangs directly off the root path and counts as
                    // always active.
                    bool active = state == null || state.gameObject.activeInHierarchy;
                    if (_states[i] != active) { stateChanged = true; }
                    _states[i] = active;
                }
            }
            if (_stored == stored && _capacity == capacity && !stateChanged) { return; }
            bool changed = false;
            ulong[] masks = _layout?.Masks(stored, capacity);
            int visibleLogs = _logs == null ? 0 : WoodCollisionRules.Visible(stored, capacity);
            // Wood needs its own capsules only when fewer logs than the maximum are visible.
            bool customPhysics = _logs != null && visibleLogs < PileRules.MaxVisualCopies;
            if (_layout != null)
            {
                // Any physics binding whose mask is not its profile's full mask means the vanilla
                // colliders no longer match the visible parts.
                for (int i = 0; i < _layout.Bindings.Count; i++) { if (_layout.Bindings[i].Physics && masks[i] != _layout.Bindings[i].Profile.FullMask) { customPhysics = true; } }
            }
            foreach (Shape shape in _shapes)
            {
                bool active = shape.State == null || shape.State.gameObject.activeInHierarchy;
                // Wood enables the first visibleLogs capsules, e.g. 5 visible logs enables Parts 0
                // to 4; other piles defer to UsePart with the binding's mask bit.
                bool enabled = _logs != null ? customPhysics && shape.Part < visibleLogs : PileCollisionRules.UsePart(customPhysics, active, masks[shape.Binding], shape.Part);
                if (shape.Collider.enabled != enabled)
                {
                    // Disabled shapes are also turned into triggers, so nothing solid is left
                    // behind if a later change enables one without resetting this flag.
                    shape.Collider.isTrigger = !enabled;
                    shape.Collider.enabled = enabled;
                    changed = true;
                }
            }
            for (int i = 0; i < _original.Length; i++)
            {
                // Originals and shapes are exclusive: with custom physics on, every original is
                // disabled and made a trigger; otherwise the snapshot is restored.
                bool enabled = !customPhysics && _enabled[i];
                bool trigger = customPhysics || _triggers[i];
                if (_original[i].enabled != enabled || _original[i].isTrigger != trigger)
                {
                    _original[i].enabled = enabled;
                    _original[i].isTrigger = trigger;
                    changed = true;
                }
            }
            // Support is recomputed only when a collider flag actually changed, because
            // RefreshSupport runs a physics query and reflection calls.
            if (changed) { RefreshSupport(); }
            _stored = stored; _capacity = capacity;
        }
        private void Build()
        {
            // Captures the solid colliders on eligible nodes, measures their support area, then
            // builds the shadow hierarchy with all shapes disabled; Refresh enables them
            // afterwards.
            if (_wear == null || Setup == null || Clear == null) { throw new System.InvalidOperationException("Native pile support API unavailable."); }
            _original = _pile.GetComponentsInChildren<UnityEngine.Collider>(true).Where(
                c => c.enabled && !c.isTrigger && NativePileLayout.Eligible(_pile, c.transform, out _)
            ).ToArray();
            // Colliders attached to a rigidbody are rejected, since moving bodies would not stay
            // aligned with the static copies.
            if (_original.Length == 0 || _original.Any(c => c.attachedRigidbody != null)) { throw new System.InvalidOperationException("Unsupported native pile collision layout."); }
            _enabled = _original.Select(c => c.enabled).ToArray(); _triggers = _original.Select(c => c.isTrigger).ToArray();
            UnityEngine.Collider[] active = _original.Where(c => c.gameObject.activeInHierarchy).ToArray();
            if (active.Length == 0) { throw new System.InvalidOperationException("No active native pile collider."); }
            // The world-space box of the active colliders is converted to pile space by
            // transforming all 8 corners; e.g. i=5 sets bits 1 and 4 and gives (max.x, min.y,
            // max.z).
            UnityEngine.Bounds bounds = active[0].bounds;
            foreach (UnityEngine.Collider c in active) { bounds.Encapsulate(c.bounds); }
            _supportArea = new UnityEngine.Bounds(_pile.InverseTransformPoint(bounds.center), UnityEngine.Vector3.zero);
            for (int i = 0; i < 8; i++) { _supportArea.Encapsulate(_pile.InverseTransformPoint(new UnityEngine.Vector3(
                (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                (i & 4) == 0 ? bounds.min.z : bounds.max.z))); }
            // Created inactive so the colliders added below take no part in physics until
            // SetActive(true) at the end of Build.
            _root = new UnityEngine.GameObject("VPP_PileCollision"); _root.SetActive(false); _root.transform.SetParent(_pile, false);
            // Preserve source-collider inheritance chains without copying source renderers into the physics shadow.
            Dictionary<UnityEngine.Transform, UnityEngine.Transform> copies = new Dictionary<UnityEngine.Transform, UnityEngine.Transform> { [_pile] = _root.transform };
            // The layer and physics material come from an active original where one exists, so the
            // copies collide like the vanilla pile.
            UnityEngine.Collider layoutSource = _original.FirstOrDefault(c => c.gameObject.activeInHierarchy) ?? _original[0];
            if (_definition.Prefab == "wood_stack")
            {
                UnityEngine.GameObject wood = ZNetScene.instance.GetPrefab(_definition.Prefab);
                UnityEngine.Transform template = wood != null ? wood.transform.Find("New/log (1)") : null;
                UnityEngine.MeshFilter filter = template != null ? template.GetComponent<UnityEngine.MeshFilter>() : null;
                UnityEngine.Transform logNode = _pile.Find("New/log (1)");
                if (filter == null || filter.sharedMesh == null || logNode == null) { throw new System.InvalidOperationException("Native wood collision geometry unavailable."); }
                // Capsules are derived from the prefab's log mesh, one per log, all placed on the
                // copy of the live "New/log (1)" node.
                _logs = NativeLogMesh.Acquire(filter.sharedMesh);
                UnityEngine.Transform owner = CopyTransform(logNode, copies, layoutSource.gameObject.layer);
                WoodCollisionRules.Capsule[] capsules = WoodCollisionRules.Build(_logs.Logs);
                for (int i = 0; i < capsules.Length; i++)
                {
                    UnityEngine.CapsuleCollider c = owner.gameObject.AddComponent<UnityEngine.CapsuleCollider>();
                    c.enabled = false; c.isTrigger = true; c.direction = capsules[i].Direction;
                    c.center = new UnityEngine.Vector3(capsules[i].X, capsules[i].Y, capsules[i].Z);
                    c.radius = capsules[i].Radius; c.height = capsules[i].Height; c.sharedMaterial = layoutSource.sharedMaterial;
                    _shapes.Add(new Shape { Collider = c, Part = i });
                }
            }
            else
            {
                // Non-wood piles get one box per profile part in the filter's local space;
                // bindings without physics (LOD levels above 0) are skipped so parts are not
                // duplicated.
                _layout = new NativePileLayout(_pile, _definition);
                _states = new bool[_layout.Bindings.Count];
                for (int bindingIndex = 0; bindingIndex < _layout.Bindings.Count; bindingIndex++)
                {
                    NativePileLayout.Binding binding = _layout.Bindings[bindingIndex];
                    if (!binding.Physics) { continue; }
                    UnityEngine.Transform owner = CopyTransform(binding.Filter.transform, copies, layoutSource.gameObject.layer);
                    for (int i = 0; i < binding.Profile.Parts.Length; i++)
                    {
                        NativePileTopology.Part part = binding.Profile.Parts[i];
                        PileCollisionRules.ValidateBounds(part);
                        UnityEngine.BoxCollider c = owner.gameObject.AddComponent<UnityEngine.BoxCollider>();
                        c.enabled = false; c.isTrigger = true;
                        // A part spanning MinX -1 to MaxX 3 gives center x 1 and size x 4.
                        c.center = new UnityEngine.Vector3((part.MinX + part.MaxX) * .5f, (part.MinY + part.MaxY) * .5f, (part.MinZ + part.MaxZ) * .5f);
                        c.size = new UnityEngine.Vector3(part.MaxX - part.MinX, part.MaxY - part.MinY, part.MaxZ - part.MinZ);
                        c.sharedMaterial = layoutSource.sharedMaterial;
                        _shapes.Add(new Shape { Collider = c, State = binding.State, Binding = bindingIndex, Part = i });
                    }
                }
            }
            // Throwing here leaves _root inactive, so none of the disabled shapes ever joins the
            // physics scene.
            if (_shapes.Count == 0) { throw new System.InvalidOperationException("No native pile collision parts."); }
            _root.SetActive(true);
        }
        /// <summary>
        /// Copies only name, layer and local position, rotation and scale up the parent chain until
        /// it reaches an ancestor that is already copied; source must lie under the pile, or the
        /// recursion runs past it to a null parent.
        /// </summary>
        private UnityEngine.Transform CopyTransform(UnityEngine.Transform source, Dictionary<UnityEngine.Transform, UnityEngine.Transform> copies, int layer)
        {
            if (copies.TryGetValue(source, out UnityEngine.Transform copy)) { return copy; }
            UnityEngine.Transform parent = CopyTransform(source.parent, copies, layer);
            UnityEngine.GameObject owner = new UnityEngine.GameObject("VPP_" + source.name); owner.layer = layer;
            owner.transform.SetParent(parent, false);
            owner.transform.localPosition = source.localPosition; owner.transform.localRotation = source.localRotation; owner.transform.localScale = source.localScale;
            copies.Add(source, owner.transform); return owner.transform;
        }
        private void RefreshSupport()
        {
            // SyncTransforms makes the physics scene see the collider changes before
            // SetupColliders and the overlap query run.
            UnityEngine.Physics.SyncTransforms();
            if (_wear == null) { return; }
            Setup.Invoke(_wear, null); Clear.Invoke(_wear, null);
            // Neighbours are refreshed only when this pile is itself marked as a support.
            if (!_wear.m_supports) { return; }
            HashSet<WearNTear> updated = new HashSet<WearNTear>();
            UnityEngine.Vector3 scale = _pile.lossyScale;
            // Extents (1, 0.5, 1) at lossy scale (2, -1, 2) give (2, 0.5, 2) plus 0.15, i.e.
            // (2.15, 0.65, 2.15); the absolute values keep mirrored scales from producing negative
            // extents.
            UnityEngine.Vector3 halfExtents = UnityEngine.Vector3.Scale(_supportArea.extents, new UnityEngine.Vector3(System.Math.Abs(scale.x), System.Math.Abs(scale.y), System.Math.Abs(scale.z))) + UnityEngine.Vector3.one * .15f;
            foreach (UnityEngine.Collider collider in UnityEngine.Physics.OverlapBox(_pile.TransformPoint(_supportArea.center), halfExtents, _pile.rotation, -1, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                WearNTear wear = collider.GetComponentInParent<WearNTear>();
                // The HashSet makes each neighbouring WearNTear clear its cache once, even when
                // several of its colliders overlap.
                if (wear != null && wear != _wear && updated.Add(wear)) { Clear.Invoke(wear, null); }
            }
        }
        /// <summary>
        /// The finally block releases leases and resets every cached field even if restoring or
        /// refreshing throws, leaving the object as if never built.
        /// </summary>
        public void Dispose()
        {
            try {
                if (_root != null)
                {
                    // Destroy only takes effect later in the frame, so the shadow is deactivated
                    // and detached first to take it out of the pile before RefreshSupport runs.
                    _root.SetActive(false); _root.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(_root); _root = null;
                }
                if (_original != null && _enabled != null)
                {
                    for (int i = 0; i < _original.Length; i++)
                    {
                        if (_original[i] != null) { _original[i].isTrigger = _triggers[i]; _original[i].enabled = _enabled[i]; }
                    }
                }
                if (_pile != null && _original != null && _enabled != null) { RefreshSupport(); }
            } finally {
                _layout?.Dispose(); _layout = null; _logs?.Release(); _logs = null;
                _shapes.Clear(); _original = null; _enabled = null; _triggers = null; _states = null; _stored = -1; _capacity = 0;
            }
        }
    }

    /// <summary>
    /// Swaps the New, Worn and Broken log meshes together, so whichever state is showing displays
    /// the same number of logs.
    /// </summary>
    internal sealed class WoodPileDisplay : IPileDisplay, System.IDisposable
    {
        private sealed class Binding { internal UnityEngine.MeshFilter Filter; internal UnityEngine.Mesh Original; internal NativeLogMesh Native; }
        private readonly UnityEngine.Transform _pile;
        private bool _built;
        private readonly List<Binding> _bindings = new List<Binding>();
        private int _shown = -1;

        internal WoodPileDisplay(UnityEngine.Transform pile) { _pile = pile; }
        public void Refresh(int stored, int capacity)
        {
            if (!_built) { Build(); }
            // The mesh is replaced only when the visible log count changes, not on every change to
            // the stored amount.
            int logs = PileRules.VisualCount(stored, capacity, PileRules.MaxVisualCopies);
            if (_shown == logs) { return; }
            foreach (Binding binding in _bindings) { if (binding.Filter != null) { binding.Filter.sharedMesh = binding.Native.Visible(logs); } }
            _shown = logs;
            Plugin.Trace($"Native visual {_pile.name}: Wood={stored}/{capacity}, vanilla logs={logs}/12.");
        }
        private void Build()
        {
            foreach (var path in new[] { "New/log (1)", "Worn/log (1)", "Broken/log (1)" })
            {
                UnityEngine.Transform t = _pile.Find(path);
                UnityEngine.MeshFilter f = t != null ? t.GetComponent<UnityEngine.MeshFilter>() : null;
                UnityEngine.Mesh mesh = f != null ? f.sharedMesh : null;
                // A missing mesh throws with earlier entries still in _bindings, so Dispose still
                // releases them.
                if (mesh == null) { throw new System.InvalidOperationException($"Vanilla wood_stack mesh not found: {path}"); }
                _bindings.Add(new Binding { Filter = f, Original = mesh, Native = NativeLogMesh.Acquire(mesh) });
            }
            _built = true;
        }
        public void Dispose()
        {
            foreach (Binding binding in _bindings)
            {
                // The original mesh is restored before the acquired log mesh is released.
                if (binding.Filter != null) { binding.Filter.sharedMesh = binding.Original; }
                binding.Native.Release();
            }
            _bindings.Clear(); _built = false; _shown = -1;
        }
    }

    /// <summary>
    /// Maps every eligible, enabled mesh filter under a pile to a profile of the matching prefab
    /// mesh, and groups the root-space placement of each part by state and LOD for mask
    /// computation.
    /// </summary>
    internal sealed class NativePileLayout : System.IDisposable
    {
        internal sealed class Binding
        {
            internal UnityEngine.MeshFilter Filter;
            internal NativePileMesh Profile;
            internal UnityEngine.Transform State; internal bool Physics;
        }
        internal readonly List<Binding> Bindings = new List<Binding>();
        /// <summary>
        /// Ordinal sorting keeps the group order, and so the mask inputs, the same from run to run.
        /// </summary>
        internal readonly SortedDictionary<string, NativePileTopology.Placement[]> Groups = new SortedDictionary<string, NativePileTopology.Placement[]>(System.StringComparer.Ordinal);

        internal NativePileLayout(UnityEngine.Transform root, PileDefinition definition)
        {
            // A partial build releases the profiles acquired so far before the exception goes on
            // to the caller.
            try { Build(root, definition); } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Names are joined from below the root, e.g. root/New/log gives "New/log"; the root itself
        /// gives an empty string.
        /// </summary>
        internal static string Path(UnityEngine.Transform root, UnityEngine.Transform node)
        {
            Stack<string> parts = new Stack<string>();
            while (node != root && node != null) { parts.Push(node.name); node = node.parent; }
            return string.Join("/", parts);
        }
        /// <summary>
        /// Walks from the node up to the root; a direct child named New, Worn or Broken becomes the
        /// state and is exempt from the activeSelf check, while any other inactive node or any name
        /// containing "destruction" rejects it.
        /// </summary>
        internal static bool Eligible(UnityEngine.Transform root, UnityEngine.Transform node, out UnityEngine.Transform state)
        {
            state = null;
            while (node != root && node != null)
            {
                if (node.parent == root && node.name is "New" or "Worn" or "Broken") { state = node; }
                else if (!node.gameObject.activeSelf) { return false; }
                if (node.name.IndexOf("destruction", System.StringComparison.OrdinalIgnoreCase) >= 0) { return false; }
                node = node.parent;
            }
            return true;
        }
        private void Build(UnityEngine.Transform root, PileDefinition definition)
        {
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(definition.Prefab);
            if (prefab == null) { throw new System.InvalidOperationException("Missing native pile prefab: " + definition.Prefab); }
            Dictionary<UnityEngine.Renderer, (string group, bool physics)> groups = new Dictionary<UnityEngine.Renderer, (string, bool)>();
            int lodIndex = 0;
            // Each renderer is keyed by its LOD group and level, and only level 0 counts for
            // physics; a renderer listed in several levels keeps the last one.
            foreach (UnityEngine.LODGroup lod in root.GetComponentsInChildren<UnityEngine.LODGroup>(true))
            {
                UnityEngine.LOD[] levels = lod.GetLODs();
                for (int level = 0; level < levels.Length; level++) { foreach (UnityEngine.Renderer renderer in levels[level].renderers) { if (renderer != null) { groups[renderer] = ($":lod{lodIndex}:{level}", level == 0); } } }
                lodIndex++;
            }
            SortedDictionary<string, List<NativePileTopology.Placement>> buffer =
                new SortedDictionary<string, List<NativePileTopology.Placement>>(System.StringComparer.Ordinal);
            // Ordinal path order fixes the binding indices, which the mask arrays and the
            // collision Shape.Binding rely on.
            foreach (var filter in root.GetComponentsInChildren<UnityEngine.MeshFilter>(true)
                .OrderBy(f => Path(root, f.transform), System.StringComparer.Ordinal))
            {
                UnityEngine.MeshRenderer renderer = filter.GetComponent<UnityEngine.MeshRenderer>();
                string path = Path(root, filter.transform);
                if (renderer == null || !renderer.enabled || NativePileTopology.ExcludePath(path))
                    { continue; }
                if (!Eligible(root, filter.transform, out UnityEngine.Transform state)) { continue; }
                // The profile comes from the prefab mesh at the same path, so it is built from the
                // unmodified mesh even when the live filter already shows a swapped one.
                UnityEngine.Transform source = path.Length == 0 ? prefab.transform : prefab.transform.Find(path);
                UnityEngine.MeshFilter template = source != null ? source.GetComponent<UnityEngine.MeshFilter>() : null;
                if (template == null || template.sharedMesh == null) { throw new System.InvalidOperationException($"Missing native mesh: {definition.Prefab}/{path}"); }
                // Renderers outside any LOD group count for physics.
                Binding binding = new Binding { Filter = filter, Profile = NativePileMesh.Acquire(template.sharedMesh), State = state, Physics = !groups.TryGetValue(renderer, out var info) || info.physics };
                int bindingIndex = Bindings.Count; Bindings.Add(binding);
                // Keys look like "New:lod0:0" or "Root:main", so each state and LOD level is
                // ordered separately.
                string key = (state != null ? state.name : "Root") + (groups.ContainsKey(renderer) ? info.group : ":main");
                if (!buffer.TryGetValue(key, out List<NativePileTopology.Placement> entries))
                {
                    entries = new List<NativePileTopology.Placement>();
                    buffer.Add(key, entries);
                }
                // Maps the filter's local space into root space, so placements from different
                // nodes can be compared.
                UnityEngine.Matrix4x4 local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < binding.Profile.Parts.Length; i++)
                { UnityEngine.Bounds b = ToRoot(binding.Profile.Parts[i], local
                    ); entries.Add(new NativePileTopology.Placement { Binding = bindingIndex, Part = i,
                        X = b.center.x, Y = b.center.y, Z = b.center.z, Bottom = b.min.y, Height = b.size.y }); }
            }
            if (Bindings.Count == 0) { throw new System.InvalidOperationException("No native pile renderers: " + definition.Prefab); }
            foreach (KeyValuePair<string, List<NativePileTopology.Placement>> group in buffer)
            { Groups.Add(group.Key, NativePileTopology.Order(group.Value)); }
        }

        /// <summary>
        /// Transforms all 8 corners and encloses them, so rotated parts still give a box aligned to
        /// the root's axes.
        /// </summary>
        private static UnityEngine.Bounds ToRoot(NativePileTopology.Part part, UnityEngine.Matrix4x4 matrix)
        {
            UnityEngine.Vector3 min = new UnityEngine.Vector3(part.MinX, part.MinY, part.MinZ);
            UnityEngine.Vector3 max = new UnityEngine.Vector3(part.MaxX, part.MaxY, part.MaxZ);
            UnityEngine.Bounds result = new UnityEngine.Bounds(matrix.MultiplyPoint3x4((min + max) * .5f), UnityEngine.Vector3.zero);
            for (int i = 0; i < 8; i++) { result.Encapsulate(matrix.MultiplyPoint3x4(new UnityEngine.Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z))); }
            return result;
        }
        /// <summary>
        /// Returns one mask per binding, indexed like Bindings.
        /// </summary>
        internal ulong[] Masks(int stored, int capacity)
        { return PileCollisionRules.Masks(stored, capacity, Bindings.Count, Groups.Values); }

        public void Dispose()
        {
            foreach (Binding binding in Bindings) { binding.Profile.Release(); }
            Bindings.Clear(); Groups.Clear();
        }
    }

    /// <summary>
    /// Builds the layout on its first Refresh and then swaps each filter's mesh for a leased one
    /// that is either scaled (heaps) or masked to the visible parts.
    /// </summary>
    internal sealed class NativePileDisplay : IPileDisplay, System.IDisposable
    {
        private readonly UnityEngine.Transform _root;
        private readonly PileDefinition _definition;
        private NativePileLayout _layout;
        private NativePileMesh.Lease[] _leases;
        private int _stored = -1, _capacity;

        internal NativePileDisplay(UnityEngine.Transform root, PileDefinition definition) { _root = root; _definition = definition; }
        public void Refresh(int stored, int capacity)
        {
            if (_layout == null) { _layout = new NativePileLayout(_root, _definition); _leases = new NativePileMesh.Lease[_layout.Bindings.Count]; }
            if (_stored == stored && _capacity == capacity) { return; }
            // Heaps scale their whole mesh, so no masks are computed and masks stays null.
            ulong[] masks = _definition.Heap ? null : _layout.Masks(stored, capacity);
            for (int i = 0; i < _layout.Bindings.Count; i++)
            {
                NativePileLayout.Binding binding = _layout.Bindings[i];
                if (binding.Filter == null) { continue; }
                NativePileMesh.Lease lease = _definition.Heap ? binding.Profile.Scale(stored, capacity) : binding.Profile.Mask(masks[i]);
                // The new lease is assigned before the previous one is disposed, so the filter
                // never points at a released mesh.
                binding.Filter.sharedMesh = lease.Mesh; _leases[i]?.Dispose(); _leases[i] = lease;
            }
            _stored = stored; _capacity = capacity;
        }
        public void Dispose()
        {
            if (_layout == null) { return; }
            for (int i = 0; i < _layout.Bindings.Count; i++)
            {
                NativePileLayout.Binding binding = _layout.Bindings[i];
                // Restores the original prefab mesh before the lease that held the swapped mesh is
                // disposed.
                if (binding.Filter != null) { binding.Filter.sharedMesh = binding.Profile.Original; }
                _leases[i]?.Dispose();
            }
            _layout.Dispose(); _layout = null; _leases = null; _stored = -1;
        }
    }
}
