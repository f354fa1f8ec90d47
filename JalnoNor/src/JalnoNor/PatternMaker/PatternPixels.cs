// The project's small pixel helpers for the tiling pattern makers.
namespace JalnoNor.PatternMaker
{
    public static class PatternPixels
    {
        /// <summary>Index wrapped into 0..size-1 (negative values wrap from the end).</summary>
        public static int Wrap(int i, int size)
        {
            if (size <= 0) return 0;
            int m = i % size;
            return m < 0 ? m + size : m;
        }

        /// <summary>Hermite smoothstep of t clamped to 0..1.</summary>
        public static float SmoothStep01(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }
    }
}
