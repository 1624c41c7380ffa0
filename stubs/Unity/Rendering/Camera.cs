// Stand-in for UnityEngine.Camera: view settings kept as state; projections computed from the transform, field of view and screen or target size.
namespace UnityEngine
{
    /// <summary>
    /// Projections use the transform, the vertical field of view and the pixel aspect of the target
    /// texture or the screen, and nothing is drawn.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>
        /// Renders nothing here, whereas Unity draws the camera's view at once.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tan * pixelWidth / pixelHeight), 0.5f + 0.5f * p.y / (p.z * tan), p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 direction = transform.rotation * new Vector3((pos.x / pixelWidth * 2f - 1f) * tan * pixelWidth / pixelHeight, (pos.y / pixelHeight * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        internal Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        internal Matrix4x4 projectionMatrix
        {
            get
            {
                float cot = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), depth = farClipPlane - nearClipPlane;
                return new Matrix4x4 { m00 = cot * pixelHeight / pixelWidth, m11 = cot, m22 = -(farClipPlane + nearClipPlane) / depth, m23 = -2f * farClipPlane * nearClipPlane / depth, m32 = -1f };
            }
        }
    }

    public static partial class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    }
}
