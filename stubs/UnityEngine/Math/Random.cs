// Stand-in for UnityEngine.Random (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        /// <summary>
        /// This stub keeps one static state with no thread check, unlike Unity, which throws when
        /// Random is used off the main thread.
        /// </summary>
        private static State current = Seeded((int)DateTime.Now.Ticks);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        private static State Seeded(int seed)
        {
            State s;
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        private static uint NextUInt()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        public static float value => (NextUInt() & 0x7FFFFF) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive > maxExclusive)
            {
                return maxExclusive + 1 + (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
            }
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(1f - z * z);
                return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
    }
}
