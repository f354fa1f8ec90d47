using System;

// Deterministic seed geometry for the texture generators.
//
// The invariant these exist for: SAME SEED + SAME SETTINGS = SAME PIXELS
// across operating systems and architectures. Every generator pulls its
// randomness through MakeRng; the same seed yields the same sequence
// everywhere.
//
// CRITICAL: the algorithm is integer math. All intermediate values are
// forced through >>> 0 to emulate 32-bit unsigned arithmetic exactly as JS
// does. Normal() goes through Box–Muller with Math.Sqrt/Log/Cos.

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Seeded 32-bit RNG (Mulberry32). Stateful: each Next() call advances
    /// the internal seed so successive calls walk the sequence in order.
    /// </summary>
    public class TfRng
    {
        /// <summary>
        /// Holds the raw 32-bit state as a signed int; arithmetic on it wraps silently.
        /// </summary>
        public int state;

        public TfRng(uint seed)
        {
            // s >>> 0 || 1 in JS — zero is replaced before first use.
            int s = (int)seed;
            // A zero seed is replaced by 1, so seeds 0 and 1 produce identical streams.
            if (s == 0)
                s = 1;
            state = s;
        }

        // Seeded 32-bit PRNG (mulberry32) — deterministic, so a seed
        // reproduces the same field bit-for-bit across every tab. JS
        // Math.imul is 32-bit wrapping multiply; C# int multiply wraps in
        // unchecked context (default), matching. The >>> 0 conversions
        // emulate reinterpreting the int as uint.
        public double Next()
        {
            // The state advances by a fixed odd increment before mixing. Changing the constant or
            // the order of these steps changes every generated texture.
            state += 1831565813;
            int t = state;
            t = Imul(t ^ (int)((uint)t >> 15), t | 1);
            t ^= t + Imul(t ^ (int)((uint)t >> 7), t | 61);
            // Dividing by 2^32 gives a result in [0, 1); 1.0 is never returned.
            return (uint)(t ^ (int)((uint)t >> 14)) / 4294967296d;
        }

        private static int Imul(int a, int b)
        {
            return unchecked(a * b);
        }
    }

    public static class TfPrng
    {
        public static TfRng MakeRng(uint seed)
        {
            return new TfRng(seed);
        }

        // 32-bit string hash (FNV-1a) — turns a layer name + the integer
        // seed into a stable per-layer RNG seed.
        //
        // Iterates the UTF-16 code units.
        public static uint HashSeed(string str)
        {
            // The FNV-1a offset basis; a null string hashes to this value unchanged.
            uint h = 2166136261;
            if (str == null)
                return h;
            for (int i = 0; i < str.Length; i++)
            {
                h ^= (uint)str[i];
                // The FNV prime multiply must wrap mod 2^32 to keep hashes stable.
                h = unchecked(h * 16777619);
            }
            return h;
        }

        // Standard normal draws (Box–Muller) from a Mulberry32 stream.
        // Pure math, no weights.
        public static double Normal(TfRng rng)
        {
            double u1 = 0,
                u2 = 0;
            // Zero draws are rejected because Math.Log(0) is negative infinity. Each loop may
            // consume more than one value from the stream.
            while (u1 == 0)
                u1 = rng.Next();
            while (u2 == 0)
                u2 = rng.Next();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }
    }
}
