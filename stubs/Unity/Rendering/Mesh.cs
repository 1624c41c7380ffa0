// Stand-in for UnityEngine.Mesh: vertex, index and bounds data kept for real so code and colliders can read them back.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Vertex, normal and UV arrays are copied in and out, each submesh holds its own index array
    /// and topology, and a submesh's index start is the sum of the index counts before it.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        readonly Vector2[][] _uvs = new Vector2[8][];
        readonly List<(int[] indices, MeshTopology topology)> _subMeshes = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        /// <summary>
        /// This stub has no blend shapes, so the count is 0 and every blend shape getter below
        /// throws.
        /// </summary>
        public int blendShapeCount => 0;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])(_uvs[0] ?? Array.Empty<Vector2>()).Clone(); set => _uvs[0] = (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var sub in _subMeshes) if (sub.topology == MeshTopology.Triangles) all.AddRange(sub.indices); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1); while (_subMeshes.Count < value) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles)); }
        }

        public void MarkDynamic() { }
        public void Clear()
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); Array.Clear(_uvs);
            _subMeshes.Clear(); _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetVertices(NativeArray<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// Colors are dropped here, unlike Unity, which stores them on the mesh.
        /// </summary>
        public void SetColors(List<Color> inColors) { }
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(NativeArray<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds);
        void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if ((uint)submesh >= (uint)_subMeshes.Count) throw new IndexOutOfRangeException($"Specified sub mesh ({submesh}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({_subMeshes.Count}).");
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].indices.Clone();
        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].indices.Length;
        public uint GetIndexStart(int submesh) { uint start = 0; for (int i = 0; i < submesh; i++) start += GetIndexCount(i); return start; }
        /// <summary>
        /// Always 0 here, while Unity returns the base vertex set for that submesh.
        /// </summary>
        public uint GetBaseVertex(int submesh) => 0u;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            foreach (var sub in _subMeshes)
            {
                if (sub.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < sub.indices.Length; i += 3)
                {
                    int a = sub.indices[i], b = sub.indices[i + 1], c = sub.indices[i + 2];
                    Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    normals[a] += n; normals[b] += n; normals[c] += n;
                }
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            _normals = normals;
        }

        public string GetBlendShapeName(int shapeIndex) => throw new ArgumentOutOfRangeException(nameof(shapeIndex));
        public int GetBlendShapeFrameCount(int shapeIndex) => throw new ArgumentOutOfRangeException(nameof(shapeIndex));
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => throw new ArgumentOutOfRangeException(nameof(shapeIndex));
    }
}
