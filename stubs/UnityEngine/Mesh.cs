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

    // Every submesh here is a triangle list: SetTriangles is the only way to fill one.
    public class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds boundsValue;
        private bool readable = true;

        public Vector3[] vertices
        {
            get
            {
                RequireReadable();
                return (Vector3[])verticesValue.Clone();
            }
            set => verticesValue = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public int subMeshCount => subMeshes.Count;

        public Bounds bounds { get => boundsValue; set => boundsValue = value; }

        public bool isReadable => readable;

        /// <summary>
        /// This stub always returns Triangles and ignores the submesh argument, while Unity returns
        /// the topology stored for that submesh and reports an out-of-range index.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public int[] GetTriangles(int submesh)
        {
            RequireReadable();
            return (int[])subMeshes[submesh].Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            // An index past the end grows the submesh list, and triangle indices are never checked
            // against the vertex count; Unity instead reports an error for either case and
            // requires subMeshCount to be raised first.
            subMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) readable = false;
        }

        internal Mesh CloneMesh() => new Mesh
        {
            name = name + "(Clone)",
            verticesValue = (Vector3[])verticesValue.Clone(),
            subMeshes = subMeshes.ConvertAll(t => (int[])t.Clone()),
            boundsValue = boundsValue,
            readable = readable,
        };

        private void RecalculateBounds()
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
        public Renderer[] renderers;
    }

    // This project's content has no LOD levels, so a group here never holds any.
    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }

    public class Sprite : Object
    {
    }
}
