// Stand-in for Unity.Mathematics.float4x4: column-major matrix, TRS and the conversions with UnityEngine.Matrix4x4, as Unity.Mathematics computes them.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float4 v = rotation.value;
            float x2 = v.x + v.x, y2 = v.y + v.y, z2 = v.z + v.z;
            float3 r0 = new float3(y2 * -v.y - z2 * v.z + 1f, y2 * v.x - z2 * -v.w + 0f, y2 * -v.w - z2 * -v.x + 0f);
            float3 r1 = new float3(z2 * -v.w - x2 * -v.y + 0f, z2 * -v.z - x2 * v.x + 1f, z2 * v.y - x2 * -v.w + 0f);
            float3 r2 = new float3(x2 * v.z - y2 * -v.w + 0f, x2 * -v.w - y2 * -v.z + 0f, x2 * -v.x - y2 * v.y + 1f);
            r0 *= scale.x; r1 *= scale.y; r2 *= scale.z;
            return new float4x4(new float4(r0.x, r0.y, r0.z, 0f), new float4(r1.x, r1.y, r1.z, 0f),
                new float4(r2.x, r2.y, r2.z, 0f), new float4(translation.x, translation.y, translation.z, 1f));
        }

        public static implicit operator float4x4(Matrix4x4 m) => new float4x4(new float4(m.m00, m.m10, m.m20, m.m30),
            new float4(m.m01, m.m11, m.m21, m.m31), new float4(m.m02, m.m12, m.m22, m.m32), new float4(m.m03, m.m13, m.m23, m.m33));
        public static implicit operator Matrix4x4(float4x4 m) => new Matrix4x4
        {
            m00 = m.c0.x, m10 = m.c0.y, m20 = m.c0.z, m30 = m.c0.w, m01 = m.c1.x, m11 = m.c1.y, m21 = m.c1.z, m31 = m.c1.w,
            m02 = m.c2.x, m12 = m.c2.y, m22 = m.c2.z, m32 = m.c2.w, m03 = m.c3.x, m13 = m.c3.y, m23 = m.c3.z, m33 = m.c3.w
        };
    }
}
