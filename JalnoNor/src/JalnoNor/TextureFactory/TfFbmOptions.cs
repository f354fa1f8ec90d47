// Settings of one fractal (fBm) noise field, optionally domain-warped.

namespace JalnoNor.TextureFactory
{
    public class TfFbmOptions
    {
        public uint seed = 1;
        public int octaves = 4;
        /// <summary>Lattice cells across the width at the first octave.</summary>
        public int baseGrid = 4;
        public double gain = 0.5;
        public double lacunarity = 2;
        /// <summary>Warp offset as a fraction of the image size (WarpedFbm only).</summary>
        public double warpAmp;
        public int warpGrid = 3;
    }
}
