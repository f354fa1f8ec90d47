using UnityEngine;

/// <summary>
/// Builds the procedural gray ground texture. The same seed always gives the same texture.
/// </summary>
public class TerrainBuilderLook : MonoBehaviour
{
    public int textureSize = 2048;
    public float baseGray = 0.36f;
    public float mottle = 0.06f;
    public float mottleCycles = 6f;
    public float grain = 0.035f;
    public float speckleDensity = 0.012f;
    public float speckleStrength = 0.07f;
    public float tintVariation = 0.012f;
    public int seed = 1234;

    public int lastBuildMs;

    // the texture that lies on the ground. Square, so 1:1 - the usual build
    public Texture2D MakeGroundTexture()
    {
        return MakeGroundTexture(1, 1);
    }

    // A texel should be square on the model. On a board that is longer than it
    // is wide, a square texture would stretch the grain along the length.
    // So the texture follows the aspect: the long edge is set by textureSize
    // and the short edge is in proportion.
    public Texture2D MakeGroundTexture(int aspectW, int aspectH)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        int res = Mathf.Clamp(textureSize, 64, 4096);
        int tw = res, th = res;
        // The short edge follows the aspect, with a floor of 16 texels. Example: res 2048 at 3:1
        // gives 2048 x 683.
        if (aspectW > aspectH) th = Mathf.Max(16, Mathf.RoundToInt(res * (float)aspectH / aspectW));
        else if (aspectH > aspectW) tw = Mathf.Max(16, Mathf.RoundToInt(res * (float)aspectW / aspectH));

        // generate the mottle on a smaller coarse grid, then upsample with bilinear -
        // a 4096 texture is 16M pixels and per pixel Perlin over it is far too slow
        int coarse = 128;
        float[] cmot = new float[coarse * coarse];
        float[] ctint = new float[coarse * coarse];
        float freq = Mathf.Max(0.5f, mottleCycles) / coarse;
        for (int j = 0; j < coarse; j++)
        for (int i = 0; i < coarse; i++)
        {
            cmot[j * coarse + i] = TerrainBuilderNoise.Fbm(i * freq, j * freq, 4, seed);
            ctint[j * coarse + i] = TerrainBuilderNoise.Fbm(i * freq * 0.5f + 40f, j * freq * 0.5f + 40f, 2, seed + 7);
        }

        Color32[] pix = new Color32[tw * th];
        // Both axes use the same scale, set by the long edge, so the mottle keeps square features
        // on a non-square texture. Texel res-1 lands on coarse cell 127.
        float scale = (coarse - 1f) / (res - 1f);
        for (int y = 0; y < th; y++)
        {
            float gy = y * scale;
            // Capping at coarse-2 keeps i0+coarse+1 inside the coarse grid, and at the last texel
            // fy comes out as 1.
            int ix0 = Mathf.Min(coarse - 2, (int)gy); float fy = gy - ix0;
            for (int x = 0; x < tw; x++)
            {
                float gx = x * scale;
                int jx0 = Mathf.Min(coarse - 2, (int)gx); float fx = gx - jx0;
                int i0 = ix0 * coarse + jx0;

                float mot = Mathf.Lerp(Mathf.Lerp(cmot[i0], cmot[i0 + 1], fx),
                                       Mathf.Lerp(cmot[i0 + coarse], cmot[i0 + coarse + 1], fx), fy);
                float tint = Mathf.Lerp(Mathf.Lerp(ctint[i0], ctint[i0 + 1], fx),
                                        Mathf.Lerp(ctint[i0 + coarse], ctint[i0 + coarse + 1], fx), fy);

                float v = baseGray + mot * mottle;
                v += (TerrainBuilderNoise.Hash(x, y, seed + 3) * 2f - 1f) * grain;

                // Speckles are hashed on 2x2 texel blocks, so each speckle covers four texels.
                if (TerrainBuilderNoise.Hash(x >> 1, y >> 1, seed + 5) < speckleDensity)
                {
                    float d = TerrainBuilderNoise.Hash(x >> 1, y >> 1, seed + 6) < 0.5f ? -1f : 1f;
                    v += d * speckleStrength;
                }

                float tv = tint * tintVariation;
                // The tint pushes red up and blue down by the same amount, leaving green as the
                // plain gray.
                pix[y * tw + x] = new Color32(ToByte(v + tv), ToByte(v), ToByte(v - tv), 255);
            }
        }

        Texture2D tex = new Texture2D(tw, th, TextureFormat.RGBA32, false);
        tex.name = "Terrain Ground";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(pix);
        tex.Apply(false);

        lastBuildMs = (int)sw.ElapsedMilliseconds;
        return tex;
    }

    private static byte ToByte(float v)
    {
        // Rounding then clamping keeps values that drift outside 0..1 from wrapping around as
        // bytes.
        return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }
}
