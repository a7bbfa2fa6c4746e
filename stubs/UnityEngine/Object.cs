// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// Base object with engine null semantics, the scene registry, deferred destruction and cloning.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        internal bool destroyPending;

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        /// <summary>
        /// This is plain reference equality, so a destroyed object does not equal null through
        /// Equals here, while Unity's Equals applies the same destroyed-means-null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, true, position, rotation);

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroyPending) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            obj.destroyPending = true;
            Scene.PendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject;
            if (IsNull(go) && obj is Component c) go = c.gameObject;
            if (IsNull(go)) return;
            // This marks the root of whatever object is passed, whereas Unity only honours
            // DontDestroyOnLoad on root GameObjects and warns for any other object.
            go.transform.root.gameObject.keepOnClear = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // Results come in creation order, whatever the sort mode.
            List<T> found = new List<T>();
            foreach (GameObject go in Scene.GameObjects)
                if (!go.destroyed && go is T t && go.activeInHierarchy) found.Add(t);
            foreach (Component c in Scene.Components)
                if (!c.destroyed && c is T t && c.gameObject.activeInHierarchy) found.Add(t);
            return found.ToArray();
        }

        private static bool IsNull(Object obj) => (object)obj == null || obj.destroyed;

        private static Object CloneObject(Object original, bool place, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Mesh mesh) return mesh.CloneMesh();
            if (original is GameObject || original is Component)
                return Cloner.CloneHierarchy(original, place, position, rotation);
            Object copy = (Object)original.MemberwiseClone();
            copy.destroyed = false;
            copy.destroyPending = false;
            copy.objectName = original.objectName + "(Clone)";
            return copy;
        }
    }

    // The one scene: every live GameObject and Component in creation order, plus pending destroys.
    internal static class Scene
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        internal static void Flush()
        {
            bool any = false;
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (obj.destroyed) continue;
                    any = true;
                    if (obj is GameObject go) DestroyGameObject(go);
                    else if (obj is Component c) DestroyComponent(c);
                    else obj.destroyed = true;
                }
            }
            if (!any) return;
            GameObjects.RemoveAll(g => g.destroyed);
            Components.RemoveAll(c => c.destroyed);
        }

        private static void DestroyGameObject(GameObject root)
        {
            // Children before parents, components in order; every OnDestroy runs while the whole
            // hierarchy is still intact, then everything is flagged destroyed.
            List<GameObject> doomed = new List<GameObject>();
            CollectPostOrder(root, doomed);
            foreach (GameObject go in doomed)
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c.awoken && c is MonoBehaviour mb) Messages.Send(mb, "OnDestroy");
            root.transform.Detach();
            foreach (GameObject go in doomed)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.awoken && c is MonoBehaviour mb) Messages.Send(mb, "OnDestroy");
            c.gameObject?.components.Remove(c);
            c.destroyed = true;
        }

        private static void CollectPostOrder(GameObject go, List<GameObject> into)
        {
            foreach (Transform child in go.transform.children) CollectPostOrder(child.gameObject, into);
            into.Add(go);
        }
    }

    // Deep copy of a GameObject hierarchy, with references inside the hierarchy remapped.
    internal static class Cloner
    {
        private const BindingFlags InstanceFields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object CloneHierarchy(Object original, bool place, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject clone = CloneTree(source, null, map, pairs);
            clone.name = source.name + "(Clone)";
            if (place)
            {
                clone.transform.localPosition = position;
                clone.transform.localRotation = rotation;
            }
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            GameObject.AwakeSubtree(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            GameObject dst = new GameObject(src.name);
            dst.activeSelfValue = src.activeSelf;
            dst.layer = src.layer;
            Transform st = src.transform, dt = dst.transform;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            if (parent != null) dt.Attach(parent);
            map[src] = dst;
            map[st] = dt;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), nonPublic: true);
                dst.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.children) CloneTree(child.gameObject, dt, map, pairs);
            return dst;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // The engine's own bookkeeping (ids, owner links, flags, transform tree) is never copied.
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(Transform))
                    continue;
                // Every instance field is copied, including private and NonSerialized ones, and
                // reference-typed values such as lists end up shared with the original; Unity's
                // Instantiate copies only serialized fields, gives the clone its own serialized
                // lists and arrays, and leaves other fields at their defaults.
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped)) return mapped;
            if (value is LOD[] lods)
            {
                LOD[] copy = (LOD[])lods.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    Renderer[] rs = copy[i].renderers;
                    if (rs == null) continue;
                    Renderer[] remapped = new Renderer[rs.Length];
                    for (int j = 0; j < rs.Length; j++)
                        remapped[j] = (object)rs[j] != null && map.TryGetValue(rs[j], out Object r) ? (Renderer)r : rs[j];
                    copy[i].renderers = remapped;
                }
                return copy;
            }
            // Arrays and lists of Objects other than LOD[] are returned unchanged, so they keep
            // pointing at the original hierarchy, while Unity remaps references to objects inside
            // the hierarchy wherever they are serialized.
            return value;
        }
    }
}
