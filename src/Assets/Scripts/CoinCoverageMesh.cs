using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    // GPU renderer for the buried coin layer. The CPU field owns the coin
    // state; this pool only draws the resulting coin tops and side profiles
    // without allocating live coin GameObjects.
    internal sealed class CoinCoverageMesh : System.IDisposable
    {
        /// <summary>
        /// Each coin is one centre vertex plus three rings of Sides vertices: 1 + 24 * 3 = 73.
        /// </summary>
        const int Sides = 24;
        const int VerticesPerCoin = 1 + Sides * 3;
        const int CellsPerPatch = 4; // pile cells per bounding chunk
        internal const float Relief = 0.07f;
        internal const float SeatingHeight = 0.028f;

        public int CoinCount { get; private set; }
        /// <summary>
        /// Per side there is one cap triangle plus two quads of two triangles each, so 5 * 24 = 120
        /// triangles per coin.
        /// </summary>
        public int TriangleCount => CoinCount * Sides * 5;
        public int PatchCount => _patches.Count;

        readonly CoinFieldManager _field;
        readonly Material _material;
        readonly Texture2D _heightfield;
        private readonly List<Patch> _patches = new();
        private readonly Color[] _heightSamples;
        /// <summary>
        /// Starts at -1 so the first Refresh uploads unless the field already reports that
        /// revision.
        /// </summary>
        int _revision = -1;

        public CoinCoverageMesh(CoinFieldManager field, float radius,
            Material material)
        {
            _field = field;
            _material = new Material(material) { hideFlags = HideFlags.HideAndDontSave };
            // One sample per grid corner, hence the +1 on each axis; linear float storage keeps
            // heights as raw values.
            _heightfield = new Texture2D(
                field.GridSizeX + 1,
                field.GridSizeZ + 1,
                TextureFormat.RGBAFloat,
                false, true)
            {
                name = "Coin coverage heights",
                hideFlags = HideFlags.HideAndDontSave
            };
            _heightfield.filterMode = FilterMode.Point;
            _heightfield.wrapMode = TextureWrapMode.Clamp;
            _heightSamples = new Color[(field.GridSizeX + 1) * (field.GridSizeZ + 1)];
            _material.SetTexture("_CoinHeightfield", _heightfield);
            _material.SetVector("_PileGrid", new Vector4(
                field.GridSizeX, field.GridSizeZ, field.CellSize, 0f));
            _material.SetFloat("_UseHeightfield", 1f);
            float halfX = field.GridSizeX * field.CellSize * 0.5f;
            float halfZ = field.GridSizeZ * field.CellSize * 0.5f;
            float patchSize = field.CellSize * CellsPerPatch;
            // A 10-cell axis gives ceil(10 / 4) = 3 patches, so the last patch may reach past the
            // grid.
            int width = Mathf.CeilToInt(halfX * 2f / patchSize);
            int depth = Mathf.CeilToInt(halfZ * 2f / patchSize);
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++)
                    _patches.Add(new Patch
                    {
                        bounds = new Rect(
                            x * patchSize - halfX - radius,
                            z * patchSize - halfZ - radius,
                            patchSize + radius * 2f,
                            patchSize + radius * 2f)
                    });

            // Spacing below the 2 * radius diameter makes neighbouring coins overlap; rows are
            // hex-packed and odd rows shift by half a spacing.
            float spacing = radius * 1.5f;
            float rowSpacing = spacing * Mathf.Sqrt(3f) * 0.5f;
            int row = 0;
            for (float z = -halfZ; z <= halfZ + rowSpacing; z += rowSpacing, row++)
            {
                for (float x = -halfX - spacing; x <= halfX + spacing; x += spacing)
                {
                    Vector2 center = new(x + (row % 2) * spacing * 0.5f, z);
                    // Position-derived hash, so the same grid and radius always give the same
                    // layout.
                    float hash = Mathf.Repeat(
                        Mathf.Sin(center.x * 127.1f + center.y * 311.7f) * 43758.5f, 1f);
                    // Jitter stays within ±0.07 * radius on each axis.
                    center += new Vector2(hash - 0.5f,
                        Mathf.Repeat(hash * 17f, 1f) - 0.5f) * radius * 0.14f;
                    if (center.x < -halfX - radius || center.x > halfX + radius ||
                        center.y > halfZ + radius)
                        continue;
                    // Each original coin gets one deterministic render cell; pure
                    // geometry may overlap, so this never changes the discrete rule.
                    int patchX = Mathf.Clamp((int)((center.x + halfX) / patchSize),
                        0, width - 1);
                    int patchZ = Mathf.Clamp((int)((center.y + halfZ) / patchSize),
                        0, depth - 1);
                    _patches[patchX + patchZ * width].centers.Add(center);
                    CoinCount++;
                }
            }

            foreach (Patch patch in _patches)
                BuildPatch(patch, radius, halfX, halfZ);
            Refresh();
        }

        void BuildPatch(Patch patch, float radius, float halfX, float halfZ)
        {
            int vertexCount = patch.centers.Count * VerticesPerCoin;
            patch.template = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            // Three indices per triangle, five triangles per side.
            int[] triangles = new int[patch.centers.Count * Sides * 3 * 5];
            int tri = 0;

            for (int coinIndex = 0; coinIndex < patch.centers.Count; coinIndex++)
            {
                Vector2 center = patch.centers[coinIndex];
                int v = coinIndex * VerticesPerCoin;
                float hash = Mathf.Repeat(
                    Mathf.Sin(center.x * 91.3f + center.y * 173.9f) * 15731f, 1f);
                // Base height varies from 0.022 to 0.047 so overlapping coins stack at different
                // depths.
                float baseHeight = 0.022f + hash * 0.025f;
                patch.template[v] = new Vector3(
                    Mathf.Clamp(center.x, -halfX, halfX),
                    baseHeight,
                    Mathf.Clamp(center.y, -halfZ, halfZ));
                uvs[v] = Vector2.one * 0.5f;

                // Ring 0 sits at 0.87 radius level with the centre, ring 1 at 0.96 raised 0.006,
                // and ring 2 at the full radius lowered 0.008, giving a bevelled rim.
                for (int ring = 0; ring < 3; ring++)
                {
                    for (int side = 0; side < Sides; side++)
                    {
                        // Adding the hash rotates each coin's polygon so neighbouring edges don't
                        // line up.
                        float angle = ((side / (float)Sides) + hash) * Mathf.PI * 2f;
                        float baseRadius = radius * (1f + hash * 0.12f);
                        float ringRadius = baseRadius * (ring == 0 ? 0.87f :
                            ring == 1 ? 0.96f : 1f);
                        float y = baseHeight + (ring == 0 ? 0f :
                            ring == 1 ? 0.006f : -0.008f);
                        // Tilts the coin by up to ±radius * Relief around its rim.
                        y += Mathf.Cos(angle + hash * 17f) * radius * Relief;
                        Vector2 offset = new Vector2(
                            Mathf.Cos(angle), Mathf.Sin(angle)) * ringRadius;
                        int vertex = v + 1 + ring * Sides + side;
                        // Rim vertices are clamped to the grid, so coins on the border get
                        // flattened rather than overhanging.
                        patch.template[vertex] = new Vector3(
                            Mathf.Clamp(center.x + offset.x, -halfX, halfX),
                            y,
                            Mathf.Clamp(center.y + offset.y, -halfZ, halfZ));
                        // Maps the disc around 0.5; the up-to-12% larger radius lets UVs run
                        // slightly outside 0..1.
                        uvs[vertex] = offset / (radius * 2f) + Vector2.one * 0.5f;
                    }
                }

                for (int side = 0; side < Sides; side++)
                {
                    int next = (side + 1) % Sides;
                    int a = v, b = v + 1 + next, c = v + 1 + side;
                    triangles[tri++] = a; triangles[tri++] = b; triangles[tri++] = c;
                    for (int ring = 0; ring < 2; ring++)
                    {
                        int inner = v + 1 + ring * Sides + side;
                        int innerNext = v + 1 + ring * Sides + next;
                        triangles[tri++] = inner; triangles[tri++] = innerNext;
                        triangles[tri++] = innerNext + Sides;
                        triangles[tri++] = inner; triangles[tri++] = innerNext + Sides;
                        triangles[tri++] = inner + Sides;
                    }
                }
            }

            patch.mesh = new Mesh
            {
                name = "Buried coin coverage patch",
                hideFlags = HideFlags.HideAndDontSave,
                indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 :
                    UnityEngine.Rendering.IndexFormat.UInt16
            };
            patch.mesh.MarkDynamic();
            patch.mesh.vertices = patch.template;
            patch.mesh.uv = uvs;
            patch.mesh.triangles = triangles;
            patch.mesh.RecalculateNormals();
        }

        void Refresh()
        {
            // Skips the texture upload and bounds update when the pile surface hasn't changed.
            if (_revision == _field.SurfaceRevision) return;
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int z = 0; z <= _field.GridSizeZ; z++)
                for (int x = 0; x <= _field.GridSizeX; x++)
                {
                    float height = _field.GetCornerSurfaceHeight(x, z);
                    // R: pile surface height; G: local coverage.
                    _heightSamples[x + z * (_field.GridSizeX + 1)] = new Color(
                        height, _field.GetLocalCoverage(x, z), 0f, 0f);
                    min = Mathf.Min(min, height);
                    max = Mathf.Max(max, height);
                }
            _heightfield.SetPixels(_heightSamples);
            _heightfield.Apply(false, false);

            foreach (Patch patch in _patches)
                patch.mesh.bounds = new Bounds(
                    new Vector3(patch.bounds.center.x,
                        (min + max + Relief) * 0.5f, patch.bounds.center.y),
                    new Vector3(patch.bounds.width, max - min + Relief * 2f,
                        patch.bounds.height));
            _revision = _field.SurfaceRevision;
        }

        public void Draw(Camera camera, int layer)
        {
            // Runs before the early return so the heightfield stays current even while nothing is
            // drawn.
            Refresh();
            if (_field.TotalRemaining == 0 || _material == null) return;
            foreach (Patch patch in _patches)
                if (patch.centers.Count > 0)
                    Graphics.DrawMesh(
                        patch.mesh, _field.transform.localToWorldMatrix, _material, layer,
                        camera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, true);
        }

        public void Dispose()
        {
            foreach (Patch patch in _patches)
            {
                // Destroy is unavailable outside play mode, so the editor path uses
                // DestroyImmediate.
                if (Application.isPlaying) Object.Destroy(patch.mesh);
                else Object.DestroyImmediate(patch.mesh);
            }
            _patches.Clear();
            if (Application.isPlaying) Object.Destroy(_material);
            else Object.DestroyImmediate(_material);
            if (Application.isPlaying) Object.Destroy(_heightfield);
            else Object.DestroyImmediate(_heightfield);
        }

        private sealed class Patch
        {
            public Mesh mesh;
            public Rect bounds;
            public readonly List<Vector2> centers = new();
            public Vector3[] template;
        }
    }
}
