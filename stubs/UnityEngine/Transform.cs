// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// The transform hierarchy: parenting, local/world placement and matrices.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue = Vector3.zero;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.destroyed) parent = null;
            if (ReferenceEquals(parent, parentValue)) return;
            for (Transform t = parent; (object)t != null; t = t.parentValue)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("A transform cannot be parented under itself or one of its descendants.");
                    return;
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            Detach();
            if ((object)parent != null) Attach(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = (object)parent != null ? parent.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y),
                    Divide(worldScale.z, parentScale.z));
            }
            // Only the case where the object becomes active is handled; a move under an inactive
            // parent that deactivates it triggers nothing here, whereas Unity sends OnDisable to
            // its enabled behaviours.
            if (!wasActive && gameObject.activeInHierarchy) GameObject.AwakeSubtree(gameObject);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        // Slash-separated names of direct children, inactive ones included.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => (object)parentValue == null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = (object)parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => (object)parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = (object)parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale =>
            (object)parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        internal void Attach(Transform parent)
        {
            parentValue = parent;
            parent.children.Add(this);
        }

        internal void Detach()
        {
            if ((object)parentValue != null) parentValue.children.Remove(this);
            parentValue = null;
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;
    }
}
