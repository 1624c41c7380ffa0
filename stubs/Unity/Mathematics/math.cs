// Stand-in for Unity.Mathematics.math: the scalar, vector, quaternion and matrix functions the game uses, with Unity.Mathematics' formulas.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = 3.14159265358979323846f;

        public static float abs(float x) => MathF.Abs(x);
        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float tan(float x) => (float)Math.Tan(x);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float radians(float x) => x * 0.0174532925f;
        public static bool isfinite(float x) => abs(x) < float.PositiveInfinity;

        public static int min(int x, int y) => x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static float3 lerp(float3 x, float3 y, float s) => x + (y - x) * s;

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float length(float3 x) => sqrt(dot(x, x));
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float distancesq(float3 x, float3 y) => dot(y - x, y - x);

        public static uint hash(uint2 v) => unchecked(v.x * 0x4473BBB1u + v.y * 0xCBA11D5Fu + 0x685835CFu);

        public static quaternion mul(quaternion q1, quaternion q2)
        {
            float4 a = q1.value, b = q2.value;
            return new quaternion(a.w * b.x + (a.x * b.w + a.y * b.z) * 1.0f - a.z * b.y, a.w * b.y + (a.y * b.w + a.z * b.x) * 1.0f - a.x * b.z,
                a.w * b.z + (a.z * b.w + a.x * b.y) * 1.0f - a.y * b.x, a.w * b.w + (a.x * b.x + a.y * b.y) * -1.0f - a.z * b.z);
        }

        public static float3 transform(float4x4 a, float3 b) => rotate(a, b) + a.c3.xyz;
        public static float3 rotate(float4x4 a, float3 b) => a.c0.xyz * b.x + a.c1.xyz * b.y + a.c2.xyz * b.z;

        public static float4x4 inverse(float4x4 m)
        {
            float4 c0 = m.c0, c1 = m.c1, c2 = m.c2, c3 = m.c3;
            float4 r0y_r1y_r0x_r1x = new float4(c1.x, c1.y, c0.x, c0.y), r0z_r1z_r0w_r1w = new float4(c2.x, c2.y, c3.x, c3.y);
            float4 r2y_r3y_r2x_r3x = new float4(c1.z, c1.w, c0.z, c0.w), r2z_r3z_r2w_r3w = new float4(c2.z, c2.w, c3.z, c3.w);
            float4 r1y_r2y_r1x_r2x = new float4(c1.y, c1.z, c0.y, c0.z), r1z_r2z_r1w_r2w = new float4(c2.y, c2.z, c3.y, c3.z);
            float4 r3y_r0y_r3x_r0x = new float4(c1.w, c1.x, c0.w, c0.x), r3z_r0z_r3w_r0w = new float4(c2.w, c2.x, c3.w, c3.x);
            float4 r0_wzyx = new float4(c3.x, c2.x, c1.x, c0.x), r1_wzyx = new float4(c3.y, c2.y, c1.y, c0.y);
            float4 r2_wzyx = new float4(c3.z, c2.z, c1.z, c0.z), r3_wzyx = new float4(c3.w, c2.w, c1.w, c0.w);
            float4 r0_xyzw = new float4(c0.x, c1.x, c2.x, c3.x);

            float4 inner12_23 = Sub(Mul(r1y_r2y_r1x_r2x, r2z_r3z_r2w_r3w), Mul(r1z_r2z_r1w_r2w, r2y_r3y_r2x_r3x));
            float4 inner02_13 = Sub(Mul(r0y_r1y_r0x_r1x, r2z_r3z_r2w_r3w), Mul(r0z_r1z_r0w_r1w, r2y_r3y_r2x_r3x));
            float4 inner30_01 = Sub(Mul(r3z_r0z_r3w_r0w, r0y_r1y_r0x_r1x), Mul(r3y_r0y_r3x_r0x, r0z_r1z_r0w_r1w));
            float4 inner12 = Xzzx(inner12_23), inner23 = Ywwy(inner12_23), inner02 = Xzzx(inner02_13), inner13 = Ywwy(inner02_13);
            float4 inner30 = Xzzx(inner30_01), inner01 = Ywwy(inner30_01);

            float4 minors0 = Add(Sub(Mul(r3_wzyx, inner12), Mul(r2_wzyx, inner13)), Mul(r1_wzyx, inner23));
            float4 denom = Mul(r0_xyzw, minors0);
            denom = Add(denom, new float4(denom.y, denom.x, denom.w, denom.z));
            denom = Sub(denom, new float4(denom.z, denom.z, denom.x, denom.x));
            float4 rcp = new float4(1.0f / denom.x, 1.0f / denom.y, 1.0f / denom.z, 1.0f / denom.w);

            float4 minors1 = Sub(Sub(Mul(r2_wzyx, inner30), Mul(r0_wzyx, inner23)), Mul(r3_wzyx, inner02));
            float4 minors2 = Sub(Sub(Mul(r0_wzyx, inner13), Mul(r1_wzyx, inner30)), Mul(r3_wzyx, inner01));
            float4 minors3 = Add(Sub(Mul(r1_wzyx, inner02), Mul(r0_wzyx, inner12)), Mul(r2_wzyx, inner01));
            return new float4x4(Mul(minors0, rcp), Mul(minors1, rcp), Mul(minors2, rcp), Mul(minors3, rcp));
        }

        static float4 Add(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        static float4 Sub(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        static float4 Mul(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        static float4 Xzzx(float4 v) => new float4(v.x, v.z, v.z, v.x);
        static float4 Ywwy(float4 v) => new float4(v.y, v.w, v.w, v.y);
    }
}
