// Stand-in for UnityEngine.Bounds and Ray: axis-aligned boxes and rays with Unity's math.
namespace UnityEngine
{
    public struct Bounds
    {
        [SerializeField] Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * .5f; }

        /// <summary>
        /// These properties are get-only in this stub. Unity's Bounds also lets center, size,
        /// extents, min and max be set.
        /// </summary>
        public Vector3 center => m_Center;
        public Vector3 size => m_Extents * 2f;
        public Vector3 extents => m_Extents;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * .5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.m_Center - bounds.m_Extents);
            Encapsulate(bounds.m_Center + bounds.m_Extents);
        }
        public void Expand(float amount) { amount *= .5f; m_Extents += new Vector3(amount, amount, amount); }
        public void Expand(Vector3 amount) => m_Extents += amount * .5f;

        public bool Intersects(Bounds bounds)
            => min.x <= bounds.max.x && max.x >= bounds.min.x && min.y <= bounds.max.y && max.y >= bounds.min.y && min.z <= bounds.max.z && max.z >= bounds.min.z;

        public bool Contains(Vector3 point)
        {
            for (int i = 0; i < 3; i++)
                if (point[i] < m_Center[i] - m_Extents[i] || point[i] > m_Center[i] + m_Extents[i]) return false;
            return true;
        }

        public float SqrDistance(Vector3 point)
        {
            float result = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = point[i] - m_Center[i];
                if (d < -m_Extents[i]) result += (d + m_Extents[i]) * (d + m_Extents[i]);
                else if (d > m_Extents[i]) result += (d - m_Extents[i]) * (d - m_Extents[i]);
            }
            return result;
        }

        // Slab test as Unity's; distance is negative when the ray starts inside.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 p = m_Center - ray.origin;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float f = 1f / ray.direction[i], t0 = (p[i] + m_Extents[i]) * f, t1 = (p[i] - m_Extents[i]) * f;
                if (t0 < t1)
                {
                    if (t0 > tMin) tMin = t0;
                    if (t1 < tMax) tMax = t1;
                }
                else
                {
                    if (t1 > tMin) tMin = t1;
                    if (t0 < tMax) tMax = t0;
                }
                if (tMin > tMax || tMax < 0f) return false;
            }
            distance = tMin;
            return true;
        }

        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }

    /// <summary>
    /// Ray has no ToString override here, so it prints the type name. Unity's prints the origin and
    /// direction.
    /// </summary>
    public struct Ray
    {
        Vector3 _origin, _direction;

        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }

        public Vector3 origin { get => _origin; set => _origin = value; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
    }
}
