/*
 * Turns one square of pile cells into a surface mesh that a MeshRenderer draws and a MeshCollider
 * uses. Rebuild reads stack tops and neighbours from a MinePileModel, writes vertices and
 * triangles, and recomputes WorldBounds. Each rebuild increments Revision, so users can tell a
 * chunk changed. SetCoinCoverage sets a shader colour through a property block, without touching
 * the shared material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger.Mine
{
    /// <summary>A square of Mine cells: its coin surface mesh and collider, rebuilt when its cells change.</summary>
    public sealed class MineSurfaceChunk
    {
        /// <summary>
        /// This is the caller's list, held as given. Rebuild needs at least one cell in it.
        /// </summary>
        private readonly List<int> _cells;
        private readonly Mesh _mesh = new Mesh { name = "Mine coin surface" };
        private readonly MeshRenderer _renderer;
        private readonly MeshCollider _collider;
        private readonly MaterialPropertyBlock _coverage = new MaterialPropertyBlock();
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();
        /// <summary>
        /// Maps a cell index to its vertex, so neighbouring quads share a vertex instead of
        /// duplicating it.
        /// </summary>
        private readonly Dictionary<int, int> _vertexOf = new Dictionary<int, int>();
        /// <summary>
        /// Starts false, matching a renderer with no property block set.
        /// </summary>
        private bool _covered;

        public IReadOnlyList<int> Cells => _cells;
        public int Revision { get; private set; }
        public Bounds WorldBounds { get; private set; }

        public MineSurfaceChunk(Transform parent, List<int> cells, Material material)
        {
            _cells = cells;
            var surface = new GameObject("Mine coin surface", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            // Passing true keeps the surface's world placement, so vertices built in world space
            // from model.Center line up.
            surface.transform.SetParent(parent, true);
            surface.GetComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = surface.GetComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _collider = surface.GetComponent<MeshCollider>();
        }

        /// <summary>True while detail coins are drawn over this chunk; the surface then shows its covered shade.</summary>
        public void SetCoinCoverage(bool covered)
        {
            // Returning early skips resetting the property block when nothing changed.
            if (covered == _covered) return;
            _covered = covered;
            _coverage.SetColor("_CoinCoverage", covered ? Color.white : Color.clear);
            _renderer.SetPropertyBlock(_coverage);
        }

        // A quad joins each cell to its +x, +z and +x+z neighbours wherever one of the four holds coins; the surface lies on the stack tops.
        public void Rebuild(MinePileModel model)
        {
            _vertices.Clear(); _triangles.Clear(); _vertexOf.Clear();
            // Bounds start at the first cell's top; an empty cell list would throw here.
            var bounds = new Bounds(model.Center(_cells[0]), Vector3.zero);
            foreach (int cell in _cells)
            {
                Vector3 top = model.Center(cell);
                bounds.Encapsulate(top);
                // The stack's floor is included as well, so the bounds cover the whole column and
                // not just the surface.
                bounds.Encapsulate(new Vector3(top.x, model.Cells[cell].Floor, top.z));
                // Directions 0, 1 and 4 are the +x, +z and +x+z neighbours; Neighbour returns -1
                // where no cell exists.
                int up = model.Neighbour(cell, 1), diagonal = model.Neighbour(cell, 4), right = model.Neighbour(cell, 0);
                // Edge cells without all three neighbours add no quad, and quads whose four stacks
                // are all empty are left out, so dug-out ground becomes a hole.
                if (up < 0 || diagonal < 0 || right < 0 || model.Count(cell) + model.Count(up) + model.Count(diagonal) + model.Count(right) == 0) continue;
                int a = Vertex(model, cell), b = Vertex(model, up), c = Vertex(model, diagonal), d = Vertex(model, right);
                // The cell, +z, +x+z, +x order winds clockwise seen from above, which is Unity's
                // front face, so the surface faces up.
                _triangles.AddRange(new[] { a, b, c, a, c, d });
            }
            // The bounds are padded by four pitches around the stacks.
            bounds.Expand(model.Pitch * 4f);
            WorldBounds = bounds;
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            // Clearing sharedMesh before assigning the same mesh again makes the collider pick up
            // the new geometry.
            _collider.sharedMesh = null;
            _collider.sharedMesh = _mesh;
            Revision++;
        }

        private int Vertex(MinePileModel model, int cell)
        {
            // The first quad that touches a cell creates its vertex at the stack top; later quads
            // reuse it.
            if (_vertexOf.TryGetValue(cell, out int index)) return index;
            _vertexOf.Add(cell, _vertices.Count);
            _vertices.Add(model.Center(cell));
            return _vertices.Count - 1;
        }
    }
}
