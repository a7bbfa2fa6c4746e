// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// Game objects, components, behaviours and the reflection-based message dispatch.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool keepOnClear;
        private readonly Transform transformValue;
        private int layerValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Scene.GameObjects.Add(this);
            transformValue = new Transform();
            Attach(transformValue);
        }

        public Transform transform => transformValue;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformValue; (object)t != null; t = t.parentValue)
                    if (!t.gameObject.activeSelfValue) return false;
                return true;
            }
        }

        public int layer
        {
            get => layerValue;
            set
            {
                if (value < 0 || value > 31) Debug.LogError("A game object's layer must be in the range [0...31].");
                else layerValue = value;
            }
        }

        /// <summary>
        /// Only Awake is sent when the object becomes active; Unity also sends OnEnable, and
        /// OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (!wasActive && activeInHierarchy) AwakeSubtree(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects on the way up are searched too, whereas Unity's GetComponentInParent
        /// skips inactive objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transformValue; (object)t != null; t = t.parentValue)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent needs a concrete Component type, got " + type + ".");
            if (typeof(Transform).IsAssignableFrom(type))
                throw new InvalidOperationException("A GameObject has exactly one Transform; another cannot be added.");
            Component c = (Component)Activator.CreateInstance(type, nonPublic: true);
            Attach(c);
            if (activeInHierarchy) AwakeComponent(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
            Scene.Components.Add(c);
        }

        // Awakes every not-yet-awoken component of the active part of the subtree: parents before
        // children, components in order.
        internal static void AwakeSubtree(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (go.activeInHierarchy) AwakeComponent(c);
            foreach (Transform child in go.transform.children.ToArray()) AwakeSubtree(child.gameObject);
        }

        private static void AwakeComponent(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (c is MonoBehaviour mb) Messages.Send(mb, "Awake");
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.children) CollectInChildren(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner?.name;
            set
            {
                if ((object)owner != null) owner.name = value;
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // This stand-in has no Invoke scheduling, so there is never anything to cancel.
        public void CancelInvoke()
        {
        }
    }

    // Finds parameterless message methods (Awake, Update, OnDestroy) on a behaviour's runtime type
    // and its base types, any visibility, and calls them through reflection.
    internal static class Messages
    {
        private const BindingFlags Lookup =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, message), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, Lookup, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                cache[(type, message)] = found;
                return found;
            }
        }
    }
}
