// Stand-in for UnityEngine.Renderer and its kinds, MeshFilter and MaterialPropertyBlock: what to draw is kept as state; bounds come from the mesh and transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// World bounds take the local bounds, either set explicitly or taken from the mesh, move the
    /// centre by the transform and size the box from the absolute matrix entries times the extents.
    /// Materials are copied on get and set.
    /// </summary>
    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        Bounds? _localBounds;
        readonly Dictionary<int, Dictionary<string, object>> _blocks = new Dictionary<int, Dictionary<string, object>>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        public Bounds localBounds { get => _localBounds ?? MeshBounds; set => _localBounds = value; }
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds; Matrix4x4 m = transform.localToWorldMatrix; Vector3 e = local.extents;
                var size = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z, Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z, Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
                return new Bounds(m.MultiplyPoint3x4(local.center), size * 2f);
            }
        }
        internal virtual Bounds MeshBounds => throw new NotImplementedException();

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => _blocks[materialIndex] = new Dictionary<string, object>(properties.Values);
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.Clear();
            if (_blocks.TryGetValue(-1, out var values)) foreach (var pair in values) properties.Values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds { get { var filter = GetComponent<MeshFilter>(); return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        /// <summary>
        /// Ignored here, while Unity sets the blend shape's weight.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { }
    }

    /// <summary>
    /// Reading bounds throws here unless localBounds was set, while Unity's line renderer reports
    /// bounds around its positions.
    /// </summary>
    public class LineRenderer : Renderer
    {
        Vector3[] _positions = { Vector3.zero, Vector3.forward };
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => Values[name] = value;
    }
}
