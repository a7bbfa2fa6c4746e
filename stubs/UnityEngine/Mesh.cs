// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// Meshes, mesh filters, renderers, LOD groups and sprites.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }

    public class Mesh : Object
    {
        private sealed class SubMesh
        {
            internal int[] indices = new int[0];
            internal MeshTopology topology = MeshTopology.Triangles;
        }

        private Vector3[] verticesValue = new Vector3[0];
        private List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        private Bounds boundsValue;
        private bool readable = true;

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get
            {
                RequireReadable();
                return (Vector3[])verticesValue.Clone();
            }
            set => verticesValue = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "subMeshCount cannot be negative.");
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public Bounds bounds { get => boundsValue; set => boundsValue = value; }

        public bool isReadable => readable;

        public MeshTopology GetTopology(int submesh) => SubMeshAt(submesh).topology;

        public int[] GetTriangles(int submesh)
        {
            RequireReadable();
            SubMesh s = SubMeshAt(submesh);
            return s.topology == MeshTopology.Triangles ? (int[])s.indices.Clone() : new int[0];
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            SetIndicesCore(triangles, MeshTopology.Triangles, submesh);
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);

        // Like the engine's default for this call, the bounds are recalculated too.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetIndicesCore(indices, topology, submesh);
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0)
            {
                boundsValue = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(verticesValue[0], Vector3.zero);
            foreach (Vector3 v in verticesValue) b.Encapsulate(v);
            boundsValue = b;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) readable = false;
        }

        internal Mesh CloneMesh()
        {
            Mesh copy = new Mesh
            {
                name = name + "(Clone)",
                verticesValue = (Vector3[])verticesValue.Clone(),
                subMeshes = new List<SubMesh>(),
                boundsValue = boundsValue,
                readable = readable,
            };
            foreach (SubMesh s in subMeshes)
                copy.subMeshes.Add(new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology });
            return copy;
        }

        private void SetIndicesCore(int[] indices, MeshTopology topology, int submesh)
        {
            if (indices == null) throw new ArgumentNullException(nameof(indices));
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh), "Submesh index cannot be negative.");
            int stride = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (indices.Length % stride != 0)
                throw new ArgumentException($"{topology} index count must be a multiple of {stride}, got {indices.Length}.");
            foreach (int i in indices)
                if (i < 0 || i >= verticesValue.Length)
                    throw new ArgumentException($"Index {i} is out of bounds for a mesh with {verticesValue.Length} vertices.");
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = new SubMesh { indices = (int[])indices.Clone(), topology = topology };
        }

        private SubMesh SubMeshAt(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new ArgumentOutOfRangeException(nameof(submesh), $"Submesh {submesh} is out of range (count {subMeshes.Count}).");
            return subMeshes[submesh];
        }

        private void RequireReadable()
        {
            if (!readable) throw new InvalidOperationException($"Mesh '{name}' is not readable.");
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] lods) => this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
    }

    public class Sprite : Object
    {
    }
}
