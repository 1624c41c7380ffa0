/*
 * Places identical coins from the transforms in a MenuCoinLayout asset and draws them with
 * instanced rendering. Prepare bakes each layout matrix into world space, together with a
 * world-space bounding box, and keeps that cache until the component's transform changes.
 * Configure clears the cache so that a new layout is baked on the next Prepare. Draw calls Prepare
 * first, so a moved object is rebuilt before it is submitted in chunks.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    /// <summary>
    /// Identical gold coins placed from a prebuilt layout and rendered with instanced draws
    /// in batches.
    /// </summary>
    public sealed class MenuCoinCarpet : MonoBehaviour
    {
        [SerializeField] private MenuCoinLayout layout;
        private Instance[] _instances;
        private Matrix4x4 _world;
        private Bounds _worldBounds;

        /// <summary>
        /// Count is zero when the layout or its matrix array is missing, and then Prepare builds
        /// nothing.
        /// </summary>
        public int Count => layout != null && layout.matrices != null ? layout.matrices.Length : 0;
        public int RenderedBatches { get; private set; }
        public MenuCoinLayout Layout => layout;

        public void Configure(MenuCoinLayout value)
        {
            layout = value;
            _instances = null;
        }

        public void Prepare()
        {
            if (Count == 0) return;
            Matrix4x4 world = transform.localToWorldMatrix;
            // The cache is reused while the world matrix is unchanged. Configure nulls _instances
            // to force a rebuild.
            if (_instances != null && _world == world) return;
            _world = world;
            _instances = new Instance[Count];
            for (int i = 0; i < Count; i++)
                _instances[i].objectToWorld = world * layout.matrices[i];
            // All eight local box corners are transformed because a rotated box's world extents
            // differ from its transformed extents. Bits 0, 1 and 2 of corner pick the sign on x, y
            // and z. For example, corner 5 (binary 101) is (+x, -y, +z).
            _worldBounds = new Bounds(world.MultiplyPoint3x4(layout.bounds.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                _worldBounds.Encapsulate(world.MultiplyPoint3x4(layout.bounds.center + Vector3.Scale(
                    layout.bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f))));
        }

        public void Draw(Camera camera)
        {
            // On an early return, nothing is drawn and RenderedBatches keeps its previous value.
            if (camera == null || layout == null || layout.mesh == null || layout.material == null) return;
            Prepare();
            if (_instances == null) return;
            RenderParams parameters = new(layout.material)
            {
                camera = camera, worldBounds = _worldBounds, layer = gameObject.layer,
                shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true
            };
            RenderedBatches = 0;
            // Each call submits at most 511 instances. For example, 1200 coins go out as 511, 511
            // and 178 from starts 0, 511 and 1022, which leaves RenderedBatches at 3.
            const int arrayLimit = 511;
            for (int start = 0; start < _instances.Length; start += arrayLimit, RenderedBatches++)
                Graphics.RenderMeshInstanced(parameters, layout.mesh, 0, _instances, Mathf.Min(arrayLimit, _instances.Length - start), start);
        }

        /// <summary>
        /// Each element carries only the object-to-world matrix that is passed per instance to
        /// RenderMeshInstanced.
        /// </summary>
        private struct Instance { public Matrix4x4 objectToWorld; }
    }

    public sealed class MenuCoinLayout : ScriptableObject
    {
        public Mesh mesh;
        public Material material;
        public Matrix4x4[] matrices;
        public Bounds bounds;
        public float minimumGap;
    }
}
