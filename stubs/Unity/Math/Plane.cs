// Stand-in for UnityEngine.Plane and GeometryUtility's plane math (frustum planes, plane-box tests).
namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    // The Camera overload of CalculateFrustumPlanes belongs beside Camera: CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes).
    public static partial class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Matrix4x4 m = worldToProjectionMatrix;
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
                float inverse = 1f / n.magnitude;
                planes[i] = new Plane { normal = n * inverse, distance = (m[3, 3] + sign * m[row, 3]) * inverse };
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float radius = bounds.extents.x * System.Math.Abs(n.x) + bounds.extents.y * System.Math.Abs(n.y) + bounds.extents.z * System.Math.Abs(n.z);
                if (Vector3.Dot(n, bounds.center) + plane.distance + radius < 0f) return false;
            }
            return true;
        }
    }
}
