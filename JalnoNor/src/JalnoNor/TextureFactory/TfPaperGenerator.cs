// Paper generator.

namespace JalnoNor.TextureFactory
{
    public class TfPaperGenerator : TfGenerator
    {
        /// <summary>
        /// There are no options and no defaultPalette, so TfStyleSettings.FromDefaults falls back
        /// to the "none" palette.
        /// </summary>
        void Awake()
        {
            id = "paper";
            label = "Paper";
            defaultContrast = 0.55;
            defaultMidpoint = 0.55;
            defaultGrain = 0.05;
        }

        // ---- Generation -----------------------------------------------------
        public override float[] Generate(int width, int height, TfParams p)
        {
            // Each layer hashes its own prefix with the seed, so the wash and grain streams differ
            // but both replay for the same seed.
            uint seed = p.seed;
            float[] wash = TfNoise.WarpedFbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("paper.wash:" + seed),
                octaves = 4,
                baseGrid = 3,
                gain = 0.55,
                lacunarity = 2,
                warpAmp = 0.18,
                warpGrid = 3,
            });
            // Normalizing comes before the squeeze, so the 0.45 + v*0.25 map sends 0 to 0.45 and 1
            // to 0.70.
            TfField.NormalizeInPlace(wash);
            // Compress into the paper zone: a narrow range.
            for (int i = 0; i < wash.Length; i++)
                wash[i] = (float)(0.45 + wash[i] * 0.25);
            // Contrast acts on the compressed band; the default midpoint of 0.55 sits near that
            // band's centre.
            TfField.ApplyContrast(wash, p.contrast, p.midpoint);
            var grain = TfNoise.WhiteNoise(width, height, TfPrng.HashSeed("paper.grain:" +
                seed));
            // Grain is added last, so it is not scaled by the contrast step.
            TfField.AddGrain(wash, grain, p.grain);
            return wash;
        }
    }
}
