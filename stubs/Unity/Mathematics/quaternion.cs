// Stand-in for Unity.Mathematics.quaternion: value, RotateY, EulerXYZ and the conversions with UnityEngine.Quaternion, as Unity.Mathematics computes them.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }

        public static quaternion RotateY(float angle)
        {
            float s = math.sin(0.5f * angle), c = math.cos(0.5f * angle);
            return new quaternion(0.0f, s, 0.0f, c);
        }

        public static quaternion EulerXYZ(float x, float y, float z)
        {
            float sx = math.sin(0.5f * x), sy = math.sin(0.5f * y), sz = math.sin(0.5f * z);
            float cx = math.cos(0.5f * x), cy = math.cos(0.5f * y), cz = math.cos(0.5f * z);
            return new quaternion(sx * cy * cz + sy * sz * cx * -1.0f, sy * cx * cz + sx * sz * cy * 1.0f,
                sz * cx * cy + sx * sy * cz * -1.0f, cx * cy * cz + sy * sz * sx * 1.0f);
        }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
    }
}
