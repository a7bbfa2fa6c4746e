// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// Colliders with axis-aligned world bounds and a bounds-based overlap query.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space AABB of the shape; empty when the collider is disabled or inactive.
        public Bounds bounds
        {
            get
            {
                if (!enabled || (object)owner == null || !owner.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                GetLocalBox(out Vector3 center, out Vector3 size);
                return Bounds.FromTransformedBox(transform.localToWorldMatrix, center, size);
            }
        }

        internal virtual void GetLocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override void GetLocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void GetLocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = new Vector3(2f * radius, 2f * radius, 2f * radius);
            if (direction >= 0 && direction <= 2) size[direction] = System.Math.Max(height, 2f * radius);
        }
    }

    public class Rigidbody : Component
    {
    }

    public class PhysicsMaterial : Object
    {
    }

    public static class Physics
    {
        // Transforms here are always current (world placement is computed on demand), so there is
        // nothing to synchronise.
        public static void SyncTransforms()
        {
        }

        // Collider world AABBs tested against the world AABB of the oriented query box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds query = Bounds.FromTransformedBox(Matrix4x4.TRS(center, orientation, Vector3.one), Vector3.zero, halfExtents * 2f);
            List<Collider> hits = new List<Collider>();
            foreach (Component c in Scene.Components)
            {
                if (!(c is Collider col) || col.destroyed || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (col.bounds.Intersects(query)) hits.Add(col);
            }
            return hits.ToArray();
        }
    }
}
