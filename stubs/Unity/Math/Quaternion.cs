// Stand-in for UnityEngine.Quaternion: Unity's rotation math (Euler angles in Z, X, Y order, degrees).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Quaternion
    {
        public const float kEpsilon = 0.000001f;
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 1f - kEpsilon ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * .5f, hy = y * Mathf.Deg2Rad * .5f, hz = z * Mathf.Deg2Rad * .5f;
            float cx = (float)Math.Cos(hx), sx = (float)Math.Sin(hx), cy = (float)Math.Cos(hy), sy = (float)Math.Sin(hy);
            float cz = (float)Math.Cos(hz), sz = (float)Math.Sin(hz);
            return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        // Unity's matrix-based decomposition (Y, then X, then Z), each angle moved into 0..360.
        public Vector3 eulerAngles
        {
            // This property is get-only in this stub. Unity's eulerAngles also has a setter that
            // rebuilds the rotation from degrees.
            get
            {
                float x2 = x * 2f, y2 = y * 2f, z2 = z * 2f;
                float m00 = 1f - (y * y2 + z * z2), m01 = x * y2 - w * z2, m02 = x * z2 + w * y2, m10 = x * y2 + w * z2;
                float m11 = 1f - (x * x2 + z * z2), m12 = y * z2 - w * x2, m22 = 1f - (x * x2 + y * y2);
                Vector3 e;
                if (m12 >= .999f) e = new Vector3(-MathF.PI * .5f, MathF.Atan2(-m01, m00), 0f);
                else if (m12 <= -.999f) e = new Vector3(MathF.PI * .5f, MathF.Atan2(m01, m00), 0f);
                else e = new Vector3(MathF.Asin(-m12), MathF.Atan2(m02, m22), MathF.Atan2(m10, m11));
                e *= Mathf.Rad2Deg;
                const float negativeFlip = -0.0001f * Mathf.Rad2Deg, positiveFlip = 360f + negativeFlip;
                for (int i = 0; i < 3; i++)
                {
                    if (e[i] < negativeFlip) e[i] += 360f;
                    else if (e[i] > positiveFlip) e[i] -= 360f;
                }
                return e;
            }
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float mag = axis.magnitude;
            if (mag <= 0.000001f) return identity;
            float half = angle * Mathf.Deg2Rad * .5f, s = (float)Math.Sin(half) / mag;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            float mag = forward.magnitude;
            if (mag < Vector3.kEpsilon)
            {
                Debug.Log("Look rotation viewing vector is zero");
                return identity;
            }
            Vector3 z = forward / mag, x = Vector3.Cross(upwards, z);
            float xMag = x.magnitude;
            if (xMag >= Vector3.kEpsilon)
            {
                x /= xMag;
                Vector3 y = Vector3.Cross(z, x);
                if (Math.Abs(y.sqrMagnitude - 1f) <= kEpsilon) return FromMatrix(x.x, y.x, z.x, x.y, y.y, z.y, x.z, y.z, z.z);
            }
            return FromTo(Vector3.forward, z);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            float fromMag = fromDirection.magnitude, toMag = toDirection.magnitude;
            if (fromMag < Vector3.kEpsilon || toMag < Vector3.kEpsilon) return identity;
            return FromTo(fromDirection / fromMag, toDirection / toMag);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = Dot(a, b);
            if (dot < 0f)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            if (dot < .95f)
            {
                float angle = (float)Math.Acos(dot), inv = 1f / (float)Math.Sin(angle);
                float sa = (float)Math.Sin(angle * (1f - t)), sb = (float)Math.Sin(angle * t);
                return new Quaternion((a.x * sa + b.x * sb) * inv, (a.y * sa + b.y * sb) * inv, (a.z * sa + b.z * sb) * inv, (a.w * sa + b.w * sb) * inv);
            }
            return Normalized(new Quaternion(a.x + t * (b.x - a.x), a.y + t * (b.y - a.y), a.z + t * (b.z - a.z), a.w + t * (b.w - a.w)));
        }

        static Quaternion Normalized(Quaternion q)
        {
            float mag = (float)Math.Sqrt(Dot(q, q));
            return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
        }

        // Moeller and Hughes' matrix rotating unit vector from onto unit vector to, as Unity builds it.
        static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            const float epsilon = 0.000001f;
            Vector3 v = Vector3.Cross(from, to);
            float e = Vector3.Dot(from, to);
            if (e > 1f - epsilon) return FromMatrix(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);
            if (e < -1f + epsilon)
            {
                Vector3 left = new Vector3(0f, from.z, -from.y);
                if (Vector3.Dot(left, left) < epsilon) left = new Vector3(-from.z, 0f, from.x);
                left *= 1f / (float)Math.Sqrt(Vector3.Dot(left, left));
                Vector3 up = Vector3.Cross(left, from);
                float xy = -from.x * from.y + up.x * up.y - left.x * left.y;
                float xz = -from.x * from.z + up.x * up.z - left.x * left.z;
                float yz = -from.y * from.z + up.y * up.z - left.y * left.z;
                return FromMatrix(
                    -from.x * from.x + up.x * up.x - left.x * left.x, xy, xz,
                    xy, -from.y * from.y + up.y * up.y - left.y * left.y, yz,
                    xz, yz, -from.z * from.z + up.z * up.z - left.z * left.z);
            }
            float h = (1f - e) / Vector3.Dot(v, v), hvx = h * v.x, hvz = h * v.z, hvxy = hvx * v.y, hvxz = hvx * v.z, hvyz = hvz * v.y;
            return FromMatrix(
                e + hvx * v.x, hvxy - v.z, hvxz + v.y,
                hvxy + v.z, e + h * v.y * v.y, hvyz - v.x,
                hvxz - v.y, hvyz + v.x, e + hvz * v.z);
        }

        // Shoemake's rotation-matrix-to-quaternion (arguments row by row), normalized as Unity does.
        static Quaternion FromMatrix(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
        {
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float root = (float)Math.Sqrt(trace + 1f), f = .5f / root;
                q = new Quaternion((m21 - m12) * f, (m02 - m20) * f, (m10 - m01) * f, .5f * root);
            }
            else
            {
                float[,] m = { { m00, m01, m02 }, { m10, m11, m12 }, { m20, m21, m22 } };
                int i = 0;
                if (m11 > m00) i = 1;
                if (m22 > m[i, i]) i = 2;
                int j = (i + 1) % 3, k = (j + 1) % 3;
                float root = (float)Math.Sqrt(m[i, i] - m[j, j] - m[k, k] + 1f);
                float[] v = new float[3];
                v[i] = .5f * root;
                root = .5f / root;
                v[j] = (m[j, i] + m[i, j]) * root;
                v[k] = (m[k, i] + m[i, k]) * root;
                q = new Quaternion(v[0], v[1], v[2], (m[k, j] - m[j, k]) * root);
            }
            return Normalized(q);
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x = rotation.x * 2f, y = rotation.y * 2f, z = rotation.z * 2f;
            float xx = rotation.x * x, yy = rotation.y * y, zz = rotation.z * z, xy = rotation.x * y, xz = rotation.x * z, yz = rotation.y * z;
            float wx = rotation.w * x, wy = rotation.w * y, wz = rotation.w * z;
            return new Vector3(
                (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
                (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
                (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }
}
