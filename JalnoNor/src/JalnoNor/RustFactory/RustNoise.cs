// The project's small numeric helpers for the rust factory.
using System;

namespace JalnoNor.RustFactory
{
    public static class RustNoise
    {
        /// <summary>Nearest integer, halves away from zero (33.6 gives 34, 2.5 gives 3).</summary>
        public static int Round(double v)
        {
            return (int)Math.Round(v, MidpointRounding.AwayFromZero);
        }
    }
}
