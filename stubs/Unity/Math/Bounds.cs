// Stand-in for UnityEngine.Bounds and Ray: axis-aligned boxes and rays with Unity's math.
namespace UnityEngine
{
    public struct Bounds
    {
        Vector3 _center, _extents;

        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * .5f; }

        public Vector3 center => _center;
        public Vector3 size => _extents * 2f;
        public Vector3 extents => _extents;
        public Vector3 min => _center - _extents;
        public Vector3 max => _center + _extents;

        void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * .5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds._center - bounds._extents);
            Encapsulate(bounds._center + bounds._extents);
        }
        public void Expand(float amount) { amount *= .5f; _extents += new Vector3(amount, amount, amount); }
        public void Expand(Vector3 amount) => _extents += amount * .5f;

        public bool Intersects(Bounds bounds)
            => min.x <= bounds.max.x && max.x >= bounds.min.x && min.y <= bounds.max.y && max.y >= bounds.min.y && min.z <= bounds.max.z && max.z >= bounds.min.z;

        public bool Contains(Vector3 point)
        {
            for (int i = 0; i < 3; i++)
                if (point[i] < _center[i] - _extents[i] || point[i] > _center[i] + _extents[i]) return false;
            return true;
        }

        public float SqrDistance(Vector3 point)
        {
            float result = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = point[i] - _center[i];
                if (d < -_extents[i]) result += (d + _extents[i]) * (d + _extents[i]);
                else if (d > _extents[i]) result += (d - _extents[i]) * (d - _extents[i]);
            }
            return result;
        }

        // Slab test as Unity's; distance is negative when the ray starts inside.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 p = _center - ray.origin;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float f = 1f / ray.direction[i], t0 = (p[i] + _extents[i]) * f, t1 = (p[i] - _extents[i]) * f;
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

        public override string ToString() => "Center: " + _center + ", Extents: " + _extents;
    }

    public struct Ray
    {
        Vector3 _origin, _direction;

        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }

        public Vector3 origin { get => _origin; set => _origin = value; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
    }
}
