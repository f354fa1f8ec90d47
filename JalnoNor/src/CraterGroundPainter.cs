using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Paints the crater's ground into its own layer: the world's ground colour,
/// mottled and specked, multiplied by the shading from the surface's tone
/// field.
/// </summary>
public class CraterGroundPainter : MonoBehaviour
{
    public LayerManager layerManager;
    public string layerName = "Crater Ground";
    // Texels per grid cell, lowered when the texture would pass maxTextureSize.
    public int texelsPerCell = 2;
    public int maxTextureSize = 2048;
    public float speckle = 0.12f;

    public int textureWidth;
    public int textureHeight;
    public int paints;
    public int lastMs;
    public string lastProblem = "";

    private float[] baseMul;
    private Color32[] pixels;

    // The painter owns its texture and destroys it when the size changes or
    // the painter goes away.
    private Texture2D tex;
    private int baseWorld = -1;
    private int baseSeed = int.MinValue;
    private float baseMottle = -1f;
    private Color worldColor;

    public bool HasLayer()
    {
        return layerManager != null && layerManager.FindLayerByName(layerName) >= 0;
    }

    public void Invalidate() { baseWorld = -1; }

    /// <summary>
    /// Lays the ground into the layer. all=true rebuilds the whole image;
    /// otherwise only the touched box of the surface is repainted. Returns
    /// false when it is not wired or the layer could not be made.
    /// </summary>
    public bool Paint(CraterSurface s, int world, int seed, bool all)
    {
        if (s == null || layerManager == null)
        {
            lastProblem = "not wired";
            return false;
        }

        Stopwatch sw = Stopwatch.StartNew();
        CraterWorld wd = CraterWorlds.Get(world);

        int cells = Mathf.Max(s.w, s.h);
        // When the texture would pass maxTextureSize, texels per cell drop; 1500 cells with a
        // limit of 2048 give a scale of 1.
        int scale = Mathf.Max(1, Mathf.Min(texelsPerCell, maxTextureSize / Mathf.Max(1, cells)));
        // Corners line up with grid points: 101 cells at scale 2 give 201 texels. Never under 2,
        // so BuildBase never divides by zero.
        int newW = Mathf.Max(2, (s.w - 1) * scale + 1);
        int newH = Mathf.Max(2, (s.h - 1) * scale + 1);

        if (newW != textureWidth || newH != textureHeight || pixels == null)
        {
            textureWidth = newW;
            textureHeight = newH;
            pixels = new Color32[newW * newH];
            if (tex != null) Destroy(tex);
            tex = null;
            // The base is sized to the texture, so a new size forces BuildBase and a full repaint.
            baseWorld = -1; // a different grid means a different speck field
            all = true;
        }
        // The speck field is rebuilt only when the world, seed or mottle changes, because it is
        // the costly part.
        if (baseWorld != world || baseSeed != seed || !Mathf.Approximately(baseMottle, wd.mottle) || baseMul == null)
        {
            BuildBase(s, wd, seed);
            baseWorld = world;
            baseSeed = seed;
            baseMottle = wd.mottle;
            all = true;
        }
        worldColor = wd.color;
        if (gammaLut == null) BuildLut();

        int x0 = 0, y0 = 0, x1 = textureWidth - 1, y1 = textureHeight - 1;
        // A partial repaint still uploads the whole pixel array, but only the touched box is
        // recomputed.
        if (!all && s.touched)
        {
            // One cell of slack keeps the bilinear blend at the boundary.
            x0 = Mathf.Max(0, (s.x0 - 1) * scale);
            x1 = Mathf.Min(textureWidth - 1, (s.x1 + 1) * scale);
            y0 = Mathf.Max(0, (s.y0 - 1) * scale);
            y1 = Mathf.Min(textureHeight - 1, (s.y1 + 1) * scale);
        }

        FillPixels(s, scale, x0, y0, x1, y1);

        if (tex == null)
        {
            tex = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false);
            tex.name = layerName;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
        }

        // All pixels are set on each paint; SetPixels32 needs the full array.
        tex.SetPixels32(pixels);
        tex.Apply(false);

        int li = layerManager.FindLayerByName(layerName);
        if (li >= 0)
        {
            // The texture may have been rebuilt at a new size this paint; push
            // the image into the EXISTING layer, which keeps its id.
            layerManager.SetLayerTexture(li, tex);
        }
        else
        {
            // No layer by that name yet, so one is made around this texture.
            li = layerManager.AddLayerWithTexture(layerName, tex, false);
        }
        if (li < 0)
        {
            lastProblem = "the layer could not be made";
            return false;
        }
        paints++;
        lastMs = (int)sw.ElapsedMilliseconds;
        lastProblem = "";
        return true;
    }

    /// <summary>
    /// Gamma LUT (0..1023 linear -> 0..255 sRGB), built once.
    /// </summary>
    private byte[] gammaLut;

    private void BuildLut()
    {
        gammaLut = new byte[1024];
        for (int i = 0; i < 1024; i++)
            gammaLut[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(i / 1023f, 1f / 2.2f) * 255f), 0, 255);
    }

    private void BuildBase(CraterSurface s, CraterWorld wd, int seed)
    {
        int w = textureWidth, h = textureHeight;
        baseMul = new float[w * h];
        float sx = s.sizeX / (w - 1), sy = s.sizeY / (h - 1);
        for (int y = 0; y < h; y++)
        {
            float wy = y * sy;
            for (int x = 0; x < w; x++)
            {
                // Mottle is sampled in surface units, so its pattern keeps its size when the texel
                // scale changes.
                float mottle = CraterNoise.Fbm(x * sx * 5f, wy * 5f, 5, seed + 101) * wd.mottle;
                // Specks are per texel.
                float speck = (CraterNoise.Hash2(x, y, seed + 7) - 0.5f) * speckle;
                // Mottle and speck are zero-centred offsets around 1, so an average texel keeps
                // the world colour.
                baseMul[y * w + x] = 1f + mottle + speck;
            }
        }
    }

    private void FillPixels(CraterSurface s, int scale, int x0, int y0, int x1, int y1)
    {
        int w = textureWidth;
        float inv = 1f / scale;
        float[] tone = s.tone;
        int W = s.w;
        int H = s.h;

        // Linear 0..1 colour scaled to the LUT's range.
        float cr = worldColor.r * 1023f, cg = worldColor.g * 1023f, cb = worldColor.b * 1023f;
        for (int j = y0; j <= y1; j++)
        {
            float fy = j * inv;
            // Capped at H-2 so the row below, c+W, is still inside the grid at the last texel.
            int j0 = Mathf.Min(H - 2, (int)fy);
            float ty = fy - j0;
            for (int i = x0; i <= x1; i++)
            {
                float fx = i * inv;
                // Capped at W-2 so c+1 stays in the same row; on the last column tx reaches 1.
                int i0 = Mathf.Min(W - 2, (int)fx);
                float tx = fx - i0;

                int c = j0 * W + i0;
                float d = (tone[c] * (1f - tx) + tone[c + 1] * tx) * (1f - ty)
                        + (tone[c + W] * (1f - tx) + tone[c + W + 1] * tx) * ty;
                // Tone is doubled and the factor is kept at least 0.05, so deep shade darkens
                // without going black.
                float m = baseMul[j * w + i] * Mathf.Max(0.05f, 1f + d * 2f);

                // Scaling by m happens in linear space before the gamma lookup, and the clamp
                // keeps bright values inside the table.
                pixels[j * w + i] = new Color32(
                    gammaLut[Mathf.Clamp((int)(cr * m), 0, 1023)],
                    gammaLut[Mathf.Clamp((int)(cg * m), 0, 1023)],
                    gammaLut[Mathf.Clamp((int)(cb * m), 0, 1023)],
                    255);
            }
        }
    }

    void OnDestroy()
    {
        // A texture made in code is not freed with the object, so it is destroyed here.
        if (tex != null) Destroy(tex);
    }
}
