/*
 * Holds the per-build settings and fourteen float layers, each of length n * n, one array per
 * layer.
 */
using JalnoNor.LabFactory;

namespace JalnoNor.RustFactory
{
    // One n by n array per layer.
    public class RustJob : LabJob
    {
        public RustContext c;
        public bool over;
        public float[] R;                                // displaced radius
        public float[] paint, bare, height, depth;       // surface
        public float[] anoise, stain, streak, dark, hi;  // rust layers
        public float[] grain, fine, tub;                 // surface texture
        public float[] src;                              // streak supply

        /// <summary>
        /// All fourteen arrays are allocated here, zero-filled; c and over are left at their
        /// defaults.
        /// </summary>
        public RustJob(LabSettings s, int n) { this.s = s; this.N = n; int A = n * n;
            R = new float[A]; paint = new float[A]; bare = new float[A]; height = new float[A]; depth = new float[A];
            anoise = new float[A]; stain = new float[A]; streak = new float[A]; dark = new float[A]; hi = new float[A];
            grain = new float[A]; fine = new float[A]; tub = new float[A]; src = new float[A]; }
    }
}
