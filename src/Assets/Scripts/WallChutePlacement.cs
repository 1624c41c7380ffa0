/*
 * Finds a wall spot for a chute mount that does not run into scene geometry. The constructor
 * snapshots the scene once into world-space boxes: static solid colliders, per-triangle boxes of
 * readable visible meshes, and per-triangle boxes of faces drawn with a "CastConcrete" material.
 * IsClear tests a small mount box against the concrete and a deeper cavity box behind it against
 * the solids and visible triangles. TryPlace scans a few heights and alternating offsets along the
 * wall and returns the first clear candidate. Scene changes made after construction are not seen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GoldDigger
{
    public sealed class WallChutePlacement
    {
        readonly List<Bounds> _concrete = new List<Bounds>();
        readonly List<Bounds> _solids = new List<Bounds>();
        readonly List<(Bounds bounds, List<Bounds> triangles)> _visibleGeometry =
            new List<(Bounds, List<Bounds>)>();

        public WallChutePlacement(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                // Skips disabled colliders, triggers, rigidbody-attached colliders, character
                // controllers, coin piles and anything under the player.
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != null
                    || collider is CharacterController || collider.GetComponent<GranularCoinPile>() != null
                    || collider.GetComponentInParent<FirstPersonController>() != null) continue;
                // Box colliders get a tight box built from their own rotation; other colliders
                // fall back to collider.bounds.
                BoxCollider box = collider as BoxCollider;
                if (box != null)
                {
                    Vector3 scale = box.transform.lossyScale;
                    // Absolute values, because a mirrored (negative) scale would otherwise give
                    // negative extents.
                    scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                    _solids.Add(RotatedBounds(box.transform.TransformPoint(box.center), box.transform.rotation,
                        Vector3.zero, Vector3.Scale(box.size * .5f, scale)));
                }
                else _solids.Add(collider.bounds);
            }
            foreach (GameObject root in scene.GetRootGameObjects())
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy
                    || renderer.GetComponentInParent<FirstPersonController>() != null) continue;
                Material[] materials = renderer.sharedMaterials;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // Only readable meshes give triangle data, so an unreadable mesh adds no
                // visible-geometry entry.
                if (mesh != null && mesh.isReadable)
                {
                    List<Bounds> triangles = new List<Bounds>();
                    Vector3[] vertices = mesh.vertices;
                    int[] all = mesh.triangles;
                    for (int i = 0; i < all.Length; i += 3)
                    {
                        Bounds bounds = new Bounds(renderer.transform.TransformPoint(vertices[all[i]]), Vector3.zero);
                        bounds.Encapsulate(renderer.transform.TransformPoint(vertices[all[i + 1]]));
                        bounds.Encapsulate(renderer.transform.TransformPoint(vertices[all[i + 2]]));
                        triangles.Add(bounds);
                    }
                    // The renderer's bounds serve as a broad-phase check before its triangles are
                    // tested.
                    _visibleGeometry.Add((renderer.bounds, triangles));
                }
                for (int material = 0; material < materials.Length; material++)
                {
                    if (materials[material] == null || materials[material].name.IndexOf("CastConcrete",
                            System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // An unreadable concrete mesh is covered by its whole renderer bounds, and one
                    // entry is enough, hence the break.
                    if (mesh == null || !mesh.isReadable) { _concrete.Add(renderer.bounds); break; }
                    Vector3[] vertices = mesh.vertices;
                    // The index is clamped because a renderer may list more materials than the
                    // mesh has submeshes.
                    int[] triangles = mesh.GetTriangles(Mathf.Min(material, mesh.subMeshCount - 1));
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        Bounds bounds = new Bounds(renderer.transform.TransformPoint(vertices[triangles[i]]), Vector3.zero);
                        bounds.Encapsulate(renderer.transform.TransformPoint(vertices[triangles[i + 1]]));
                        bounds.Encapsulate(renderer.transform.TransformPoint(vertices[triangles[i + 2]]));
                        _concrete.Add(bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Mount box with half extents (0.65, 0.47, 0.64), centred 0.27 behind the position along
        /// local back, so it spans local Z from -0.91 to 0.37.
        /// </summary>
        public static Bounds MountBounds(Vector3 position, Quaternion rotation)
        {
            return RotatedBounds(position, rotation, new Vector3(0f, -.01f, -.27f), new Vector3(.65f, .47f, .64f));
        }
        /// <summary>
        /// Axis-aligned box enclosing a rotated box: each world extent is the sum of the absolute
        /// projections of the three rotated half axes. For example, a 90° yaw turns half (0.65,
        /// 0.47, 0.64) into extents (0.64, 0.47, 0.65).
        /// </summary>
        static Bounds RotatedBounds(Vector3 position, Quaternion rotation, Vector3 center, Vector3 half)
        {
            Vector3 x = rotation * Vector3.right * half.x;
            Vector3 y = rotation * Vector3.up * half.y;
            Vector3 z = rotation * Vector3.forward * half.z;
            Vector3 extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(position + rotation * center, extents * 2f);
        }

        public bool IsClear(Vector3 position, Quaternion rotation)
        {
            Bounds local = MountBounds(position, rotation);
            foreach (Bounds bounds in _concrete) if (local.Intersects(bounds)) return false;
            // Only the supported lip may touch concrete.
            Bounds cavity = RotatedBounds(position, rotation, new Vector3(0f, -.01f, -1.8f), new Vector3(.85f, .65f, 1.69f));
            foreach (Bounds solid in _solids)
                if (cavity.Intersects(solid)) return false;
            // Triangles are tested only when the cavity touches the renderer's overall bounds.
            foreach ((Bounds bounds, List<Bounds> triangles) in _visibleGeometry)
            {
                if (!cavity.Intersects(bounds)) continue;
                foreach (Bounds triangle in triangles) if (cavity.Intersects(triangle)) return false;
            }
            return true;
        }

        public bool TryPlace(Vector3 wall, Quaternion rotation, float floor, float ceiling,
            float initialSurface, float halfWidth, out Vector3 position)
        {
            position = default(Vector3);
            // Needs at least 0.8 between the floor and the initial surface.
            if (floor + .8f > initialSurface) return false;
            // With no ceiling the top is 0.8 above the floor; otherwise it is 1.15 below the
            // ceiling and no higher than 0.5 below the surface.
            float top = float.IsPositiveInfinity(ceiling) ? floor + .8f : Mathf.Min(ceiling - 1.15f, initialSurface - .5f);
            // Heights are tried at top, top - 0.5 and top - 1.
            foreach (float bias in new[] { 0, .5f, 1 })
            {
                float y = top - bias;
                // The mount body spans about 0.48 below and 0.47 above y, and must stay strictly
                // between floor and ceiling and not above the initial surface.
                if (y - .48f <= floor || y + .47f >= ceiling || y > initialSurface) continue;
                for (int step = 0; step <= 16; step++)
                {
                    // Offsets alternate out from the centre: 0, 1.4, -1.4, 2.8, -2.8, … up to
                    // -11.2 at step 16.
                    float u = ((step + 1) / 2) * 1.4f * (step % 2 == 0 ? -1 : 1);
                    // Keeps a 0.7 margin inside halfWidth. With halfWidth 3, offsets 0 and ±1.4
                    // pass, but ±2.8 (3.5 > 3) does not.
                    if (Mathf.Abs(u) + .7f > halfWidth) continue;
                    // Set 0.04 back from the wall plane along local back; Y is then replaced by
                    // the chosen height.
                    Vector3 candidate = wall + rotation * (Vector3.right * u - Vector3.forward * .04f);
                    candidate.y = y;
                    if (IsClear(candidate, rotation)) { position = candidate; return true; }
                }
            }
            return false;
        }
    }
}
