// Stand-in for UnityEngine.Random: Unity's xorshift128 generator, started from a fixed seed so runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint _x, _y, _z, _w;

        static Random()
        {
            // The state always starts from seed 0. Unity seeds differently on each launch, and
            // this stub has no InitState to change the seed.
            _x = 0u;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        static float NextFloat() => (Next() & 0x007FFFFFu) * (1f / 8388607f);

        public static float value => NextFloat();

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return minInclusive * t + (1f - t) * maxInclusive;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
            if (minInclusive > maxExclusive) return minInclusive - (int)(Next() % (uint)(minInclusive - maxExclusive));
            return minInclusive;
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = NextFloat() * 2f - 1f, a = NextFloat() * MathF.PI * 2f, r = MathF.Sqrt(1f - z * z);
                return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v = onUnitSphere;
                return v * MathF.Pow(NextFloat(), 1f / 3f);
            }
        }
    }
}
