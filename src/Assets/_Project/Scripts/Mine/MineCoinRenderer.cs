/*
 * Draws a mine's coins from a bounded set of selected instances, using either GPU compute culling
 * with indirect draws or CPU culling with instanced draws. Initialize builds meshes and materials,
 * and builds GPU buffers only when the platform and assets allow it; LateUpdate then calls Render
 * each frame. Render reselects candidates when the model revision changes, 0.15 s pass, the camera
 * moves over 0.5 units, or it turns past roughly 8 degrees. Select walks visible chunks nearest
 * first, rebuilding per-chunk caches on chunk revision changes. Both draw paths split visible
 * coins into close and distant meshes by projected pixel size against ClosePixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger.Mine
{
    /// <summary>Owns coin detail as bounded chunk batches.</summary>
    public sealed class MineCoinRenderer : MonoBehaviour
    {
        public const float CoinDiameter = 1.5f;
        public const float ClosePixels = 40f;
        /// <summary>
        /// Caps _instances and sizes every GraphicsBuffer, so it must be set before Initialize;
        /// later changes do not resize the buffers.
        /// </summary>
        [SerializeField, Range(1024, 200000)] private int detailBudget = 60000;
        [SerializeField] private Camera view; [SerializeField] private ComputeShader culling;
        [SerializeField] private Material coinMaterial, fallbackMaterial, lodMaterial, lodFallbackMaterial;
        [SerializeField] private Mesh closeCoin, distantCoin;
        private MineCoinField _field; private Mesh _nearMesh, _farMesh; private Material _material, _fallback, _lodMaterial, _lodFallback;
        private ComputeShader _compute; private GraphicsBuffer _source, _near, _far, _nearArgs, _farArgs;
        private MaterialPropertyBlock _nearProperties, _farProperties;
        private readonly List<MineRenderInstance> _instances = new();
        private readonly List<MineSurfaceChunk> _ordered = new();
        private readonly Dictionary<MineSurfaceChunk, Cache> _cache = new();
        /// <summary>
        /// A revision of -1 never matches a chunk revision, so the first Select always builds the
        /// cache. Loose coins are kept apart because each one is culled separately and takes budget
        /// before solid chunks do.
        /// </summary>
        private sealed class Cache { public int revision = -1; public readonly List<MineRenderInstance> instances = new(); public readonly List<MineRenderInstance> loose = new(); }
        private readonly List<Matrix4x4> _nearMatrices = new(), _farMatrices = new();
        /// <summary>
        /// Holds one batch of fallback matrices; for example, 2500 matrices are drawn as 1023, 1023
        /// and 454.
        /// </summary>
        private readonly Matrix4x4[] _batch = new Matrix4x4[1023];
        private readonly Plane[] _planes = new Plane[6];
        private readonly Vector4[] _planeData = new Vector4[6];
        private float _nextSelection;
        private readonly System.Diagnostics.Stopwatch _watch = new();
        /// <summary>
        /// Snapshot of the model revision and camera pose from the last Select, compared in Render
        /// to decide whether to reselect.
        /// </summary>
        int _selectedRevision = -1; Vector3 _selectionEye, _selectionForward;
        int _kernel;

        public int CandidateCount => _instances.Count;
        public int LooseCandidateCount { get; private set; }
        public int DetailBudget => detailBudget;
        /// <summary>
        /// True exactly when Initialize reached buffer creation and OnDestroy has not yet cleared
        /// it.
        /// </summary>
        public bool UsesIndirect => _source != null;
        public int NearVisible { get; private set; }
        public int FarVisible { get; private set; }
        public double SelectionMilliseconds { get; private set; }
        public Mesh NearMesh => _nearMesh;
        public Mesh FarMesh => _farMesh;

        public void Configure(Camera camera, ComputeShader compute, Material coins, Material fallback, int budget = 60000)
        {
            view = camera; culling = compute; coinMaterial = coins; fallbackMaterial = fallback;
            detailBudget = Mathf.Clamp(budget, 1024, 200000);
        }
        public void ConfigureArt(Mesh close, Mesh distant, Material lod, Material lodFallback)
        { closeCoin = close; distantCoin = distant; lodMaterial = lod; lodFallbackMaterial = lodFallback; }

        public void Initialize(MineCoinField field)
        {
            // _nearMesh is assigned first, so a non-null value means setup already ran and a
            // repeat call creates nothing new.
            if (_nearMesh != null) return;
            _field = field;
            // Generated 16-sided meshes stand in for missing art; OnDestroy releases only these
            // generated meshes.
            _nearMesh = closeCoin != null ? closeCoin : CreateCoinMesh(16);
            _farMesh = distantCoin != null ? distantCoin : CreateCoinMesh(16);
            _fallback = new Material(fallbackMaterial) { name = "Mine fallback coins (scene instance)", enableInstancing = true };
            _lodFallback = new Material(lodFallbackMaterial != null ? lodFallbackMaterial : fallbackMaterial) { name = "Mine fallback LOD (scene instance)", enableInstancing = true };
            // Returning here leaves _source null, so Render takes the CPU path with the two
            // fallback materials.
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsInstancing || culling == null || coinMaterial == null) return;
            // Works on a copy of the shader, so the buffers and parameters set below stay on this
            // renderer.
            _compute = Instantiate(culling); _kernel = _compute.FindKernel("CullCoins");
            _material = new Material(coinMaterial) { name = "Mine indirect coins (scene instance)", enableInstancing = true };
            _lodMaterial = new Material(lodMaterial != null ? lodMaterial : coinMaterial)
            { name = "Mine indirect LOD (scene instance)", enableInstancing = true };
            // The structured source holds the selected candidates. Each append buffer is
            // budget-sized because every candidate could land in the same one.
            _source = new GraphicsBuffer(GraphicsBuffer.Target.Structured, detailBudget, Marshal.SizeOf<MineRenderInstance>());
            _near = new GraphicsBuffer(GraphicsBuffer.Target.Append, detailBudget, Marshal.SizeOf<MineRenderInstance>());
            _far = new GraphicsBuffer(GraphicsBuffer.Target.Append, detailBudget, Marshal.SizeOf<MineRenderInstance>());
            _nearArgs = Arguments(_nearMesh); _farArgs = Arguments(_farMesh);
            _nearProperties = new MaterialPropertyBlock(); _nearProperties.SetBuffer("_MineInstances", _near);
            _farProperties = new MaterialPropertyBlock(); _farProperties.SetBuffer("_MineInstances", _far);
            _compute.SetBuffer(_kernel, "_Source", _source);
            _compute.SetBuffer(_kernel, "_Near", _near);
            _compute.SetBuffer(_kernel, "_Far", _far);
        }

        private static GraphicsBuffer Arguments(Mesh mesh)
        {
            // One indexed-args record whose instanceCount starts at 0 and is overwritten each
            // frame from the append counter.
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, GraphicsBuffer.IndirectDrawIndexedArgs.size);
            buffer.SetData(new[] { new GraphicsBuffer.IndirectDrawIndexedArgs { indexCountPerInstance = mesh.GetIndexCount(0), instanceCount = 0, startIndex = mesh.GetIndexStart(0), baseVertexIndex = mesh.GetBaseVertex(0), startInstance = 0 } });
            return buffer;
        }

        private void LateUpdate()
        {
            if (_field != null && view != null) Render(view);
        }

        public void Render(Camera camera)
        {
            // Does nothing until Initialize has run with a field whose model exists.
            if (_field == null || _field.Model == null || _nearMesh == null || camera == null) return;
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            Vector3 forward = camera.transform.forward;
            // The dot threshold of 0.99 allows about 8 degrees of turn, and the squared distance
            // of 0.25 allows 0.5 units of movement before reselecting.
            if (_selectedRevision != _field.Model.Revision || Time.unscaledTime >= _nextSelection
                || (camera.transform.position - _selectionEye).sqrMagnitude > 0.25f
                || Vector3.Dot(forward, _selectionForward) < 0.99f)
            {
                Select(camera); _nextSelection = Time.unscaledTime + 0.15f;
            }
            // Nothing was selected, so the visible counts are zeroed and no draw is issued.
            if (_instances.Count == 0) { NearVisible = FarVisible = 0; return; }
            // Focal length in pixels. At 1080 px height and 60 degree FOV it is 1080 / (2·tan 30°)
            // ≈ 935, so a coin of scale 0.15 at depth 3 spans about 47 px and uses the close mesh.
            float projection = camera.pixelHeight / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            if (UsesIndirect)
            {
                for (int i = 0; i < 6; i++) _planeData[i] = new Vector4(_planes[i].normal.x, _planes[i].normal.y, _planes[i].normal.z, _planes[i].distance);
                // Append counters persist between dispatches, so without this reset the counts
                // would keep growing from the previous frame.
                _near.SetCounterValue(0); _far.SetCounterValue(0);
                _compute.SetVectorArray("_Planes", _planeData); _compute.SetVector("_Eye", camera.transform.position);
                _compute.SetVector("_Forward", camera.transform.forward); _compute.SetFloat("_Projection", projection);
                _compute.SetFloat("_ClosePixels", ClosePixels);
                _compute.SetInt("_Count", _instances.Count);
                // One group per 64 candidates, rounded up; for example, 1000 candidates give 16
                // groups.
                _compute.Dispatch(_kernel, Mathf.CeilToInt(_instances.Count / 64f), 1, 1);
                // Byte offset 4 is the instanceCount field, so each draw uses the GPU-side count
                // with no CPU readback.
                GraphicsBuffer.CopyCount(_near, _nearArgs, 4); GraphicsBuffer.CopyCount(_far, _farArgs, 4);
                // Instance positions are only known on the GPU, so the whole field's bounds serve
                // as the draw bounds.
                var parameters = new RenderParams(_material)
                {
                    camera = camera,
                    worldBounds = _field.WorldBounds,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    layer = gameObject.layer,
                    matProps = _nearProperties
                };
                Graphics.RenderMeshIndirect(in parameters, _nearMesh, _nearArgs);
                // Reuses the same parameters and swaps only the property block and material for
                // the distant draw.
                parameters.matProps = _farProperties; parameters.material = _lodMaterial;
                Graphics.RenderMeshIndirect(in parameters, _farMesh, _farArgs);
                return;
            }
            _nearMatrices.Clear(); _farMatrices.Clear();
            foreach (MineRenderInstance instance in _instances)
            {
                // Treats each coin as a cube with side equal to its scale. Coins behind the camera
                // or under 2 px are dropped, and Max(0.1, depth) guards the division near zero
                // depth.
                if (!GeometryUtility.TestPlanesAABB(_planes, new Bounds(instance.position, Vector3.one * instance.scale))) continue;
                float depth = Vector3.Dot(instance.position - camera.transform.position, camera.transform.forward);
                float screen = instance.scale * projection / Mathf.Max(0.1f, depth);
                if (depth <= 0 || screen < 2) continue;
                (screen >= ClosePixels ? _nearMatrices : _farMatrices).Add(Matrix4x4.TRS(instance.position, instance.rotation, Vector3.one * instance.scale));
            }
            DrawFallback(camera, _nearMesh, _nearMatrices, _fallback); DrawFallback(camera, _farMesh, _farMatrices, _lodFallback);
            NearVisible = _nearMatrices.Count; FarVisible = _farMatrices.Count;
        }

        /// <summary>
        /// Rebuilds _instances from chunks in view. Loose coins from every chunk go in first, one
        /// by one. Solid chunks are then added whole, so a chunk is either fully drawn or flagged
        /// as uncovered.
        /// </summary>
        private void Select(Camera camera)
        {
            _watch.Restart();
            _ordered.Clear();
            _instances.Clear(); LooseCandidateCount = 0;
            foreach (MineSurfaceChunk chunk in _field.Chunks)
            {
                // Coverage is cleared on every chunk and set again only for chunks whose solid
                // coins are all selected.
                chunk.SetCoinCoverage(false);
                // The 0.6 margin keeps chunks whose coins extend past the chunk bounds.
                Bounds expanded = chunk.WorldBounds; expanded.Expand(0.6f);
                if (GeometryUtility.TestPlanesAABB(_planes, expanded)) _ordered.Add(chunk);
            }
            var eye = camera.transform.position; float projection = camera.pixelHeight / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            // Nearest chunks come first, so the budget favours coins closest to the eye.
            _ordered.Sort((a, b) => a.WorldBounds.SqrDistance(eye).CompareTo(b.WorldBounds.SqrDistance(eye)));
            foreach (MineSurfaceChunk chunk in _ordered)
            {
                if (!_cache.TryGetValue(chunk, out Cache cached)) _cache.Add(chunk, cached = new Cache());
                if (cached.revision != chunk.Revision)
                {
                    cached.instances.Clear(); cached.loose.Clear();
                    foreach (int cell in chunk.Cells)
                    {
                        // At most 4 coins per cell are drawn; scale is Pitch times 1.5, so a pitch
                        // of 0.1 gives 0.15.
                        int count = Math.Min(4, _field.Model.Count(cell));
                        for (int i = 0; i < count; i++)
                            (_field.IsLooseCell(cell) ? cached.loose : cached.instances).Add(new(_field.Model.Pose(cell, i), _field.Model.Pitch * CoinDiameter));
                    }
                    cached.revision = chunk.Revision;
                }
                foreach (MineRenderInstance loose in cached.loose)
                {
                    // Once the budget is full, this check ends every later chunk's loose loop at
                    // once.
                    if (_instances.Count == detailBudget) break;
                    float depth = Vector3.Dot(loose.position - eye, camera.transform.forward);
                    if (depth <= 0 || loose.scale * projection / Mathf.Max(0.1f, depth) < 2) continue;
                    if (!GeometryUtility.TestPlanesAABB(_planes, new Bounds(loose.position, Vector3.one * loose.scale))) continue;
                    _instances.Add(loose); LooseCandidateCount++;
                }
            }
            // A chunk that does not fit is skipped, but a smaller, farther one may still fit. With
            // a budget of 60000 and 59000 used, a 1500-coin chunk is skipped and a following
            // 800-coin chunk is added.
            foreach (MineSurfaceChunk chunk in _ordered)
            {
                Cache cached = _cache[chunk];
                int count = cached.instances.Count;
                if (count > detailBudget - _instances.Count) continue;
                for (int i = 0; i < count; i++) _instances.Add(cached.instances[i]);
                // Empty chunks stay uncovered even when they are in view.
                chunk.SetCoinCoverage(count > 0);
                if (_instances.Count == detailBudget) break;
            }
            // Uploads only on the indirect path; an empty selection skips the upload, and Render
            // then returns before dispatch.
            if (UsesIndirect && _instances.Count > 0) _source.SetData(_instances);
            _selectedRevision = _field.Model.Revision; _selectionEye = camera.transform.position; _selectionForward = camera.transform.forward;
            _watch.Stop(); SelectionMilliseconds = _watch.Elapsed.TotalMilliseconds;
        }

        private void DrawFallback(Camera camera, Mesh mesh, List<Matrix4x4> matrices, Material material)
        {
            var parameters = new RenderParams(material)
            {
                camera = camera,
                worldBounds = _field.WorldBounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = true,
                layer = gameObject.layer
            };
            // RenderMeshInstanced takes one matrix array per call, so the list is copied through
            // _batch in slices.
            for (int offset = 0; offset < matrices.Count; offset += _batch.Length)
            {
                int length = Math.Min(_batch.Length, matrices.Count - offset);
                matrices.CopyTo(offset, _batch, 0, length);
                Graphics.RenderMeshInstanced(parameters, mesh, 0, _batch, length);
            }
        }

        /// <summary>
        /// On the indirect path, reads back the counts last written by CopyCount. On the CPU path,
        /// Render already sets these counts.
        /// </summary>
        public void ReadVisibleCounts()
        { if (!UsesIndirect) return; var a = new GraphicsBuffer.IndirectDrawIndexedArgs[1]; _nearArgs.GetData(a); NearVisible = (int)a[0].instanceCount; _farArgs.GetData(a); FarVisible = (int)a[0].instanceCount; }

        /// <summary>
        /// Builds a disc of diameter 1 and thickness 0.08 with caps at y = ±0.04. Each cap has a
        /// centre vertex plus sides + 1 rim vertices, with the last rim vertex repeating the first
        /// at the seam. The edge uses one flat-shaded quad per segment. Sixteen sides give 100
        /// vertices and 64 triangles.
        /// </summary>
        public static Mesh CreateCoinMesh(int sides)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            void Vertex(Vector3 v, Vector3 n, Vector2 uv) { vertices.Add(v); normals.Add(n); uvs.Add(uv); }
            var triangles = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                float direction = side == 0 ? 1f : -1f; int center = vertices.Count;
                Vertex(Vector3.up * (0.5f * 0.08f * direction), Vector3.up * direction, new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * Mathf.PI * 2 / sides;
                    Vector3 p = new(Mathf.Cos(a) * 0.5f, 0.5f * 0.08f * direction, Mathf.Sin(a) * 0.5f);
                    Vertex(p, Vector3.up * direction, new Vector2(p.x + 0.5f, p.z + 0.5f));
                }
                // Winding is swapped on the bottom cap so both caps face outward along their
                // normals.
                for (int i = 0; i < sides; i++) { triangles.Add(center); triangles.Add(center + i + (side == 0 ? 2 : 1)); triangles.Add(center + i + (side == 0 ? 1 : 2)); }
            }
            for (int i = 0; i < sides; i++)
            {
                int r = vertices.Count; float a = i * Mathf.PI * 2 / sides, b = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 pa = new(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f), pb = new(Mathf.Cos(b) * 0.5f, 0, Mathf.Sin(b) * 0.5f);
                // The normal points through the middle of the segment, giving each edge quad flat
                // shading.
                Vector3 n = (pa + pb).normalized;
                Vertex(pa + Vector3.up * 0.5f * 0.08f, n, new Vector2(0, 1)); Vertex(pb + Vector3.up * 0.5f * 0.08f, n, Vector2.one);
                Vertex(pb - Vector3.up * 0.5f * 0.08f, n, new Vector2(1, 0)); Vertex(pa - Vector3.up * 0.5f * 0.08f, n, Vector2.zero);
                triangles.AddRange(new[] { r, r + 1, r + 2, r, r + 2, r + 3 });
            }
            var mesh = new Mesh { name = "Mine coin " + sides + " sides" }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); return mesh;
        }
        private void OnDestroy()
        {
            // Nulling the buffers makes UsesIndirect false after destruction.
            _source?.Dispose(); _near?.Dispose(); _far?.Dispose(); _nearArgs?.Dispose(); _farArgs?.Dispose(); _source = _near = _far = _nearArgs = _farArgs = null;
            // Assigned art meshes are not released, since they were not created here.
            if (closeCoin == null) MineLifetime.Release(_nearMesh); if (distantCoin == null) MineLifetime.Release(_farMesh);
            MineLifetime.Release(_material); MineLifetime.Release(_fallback); MineLifetime.Release(_compute);
            MineLifetime.Release(_lodMaterial); MineLifetime.Release(_lodFallback);
            _cache.Clear();
        }
    }
}
