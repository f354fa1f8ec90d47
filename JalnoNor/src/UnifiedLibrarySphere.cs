/*
 * Renders a lit sphere thumbnail into a new RGBA32 texture, coloured either by a gradient or by a
 * source texture wrapped around it. FromGradient turns the stops into a 256-entry linear colour
 * table blended over gradientPlate, and FromTexture copies the source pixels. Both then call
 * Render, which uses the shared light fields. Render linearises colours, takes 2x2 samples per
 * pixel inside the silhouette and shades them with key, fill, ambient, specular and rim terms. It
 * then gamma-encodes the colour and stores the sample coverage as alpha, and each call bumps
 * rendered and sets lastMs.
 */
using UnityEngine;

// ====================================================================
// Unified Library — sphere thumbnail rasteriser.
//
// A gradient is laid across a lit sphere (its u picks the colour); a texture is
// wrapped around the sphere with a bump normal taken from the texture's luminance.
// Both go through the same rasteriser with the same lights.
// ====================================================================

public class UnifiedLibrarySphere : MonoBehaviour
{
    public int size = 128;                      // clamped to 32..512 when rendering
    /// <summary>
    /// Sphere radius as a fraction of the thumbnail side, clamped to 0.2..0.5 in Render; with size
    /// 128 and 0.47 the radius is 60.16 pixels.
    /// </summary>
    public float radiusFraction = 0.47f;

    // ---- light setup, shared by both thumb kinds -------------------------
    public Vector3 keyLight = new Vector3(-0.55f, 0.62f, 0.56f);
    public float keyStrength = 1.15f;
    public Vector3 fillLight = new Vector3(0.70f, -0.35f, 0.45f);
    public float fillStrength = 0.22f;
    public Color fillTint = new Color(0.75f, 0.85f, 1.00f, 1f);
    public float ambient = 0.14f;
    public float rimStrength = 0.30f;
    public float rimPower = 3.0f;
    public float specStrength = 0.40f;          // highlight for gradient thumbs
    public float specPower = 48f;

    // ---- the texture sphere ----------------------------------------------
    public float textureRepeat = 2.0f;          // texture repeats around the sphere
    public float bumpStrength = 2.00f;          // height-difference normal, no baked normal
    public float textureSpec = 0.22f;           // small spec so texture thumbs do not flatten
    public Color gradientPlate = new Color(0.160f, 0.160f, 0.180f, 1f);

    /// <summary>
    /// rendered counts textures produced by Render; lastMs holds the wall-clock time of the latest
    /// render in milliseconds.
    /// </summary>
    public int rendered;
    public float lastMs;

    // number of gradient stops must equal number of positions; otherwise the stops
    // are spread evenly
    public Texture2D FromGradient(Color[] cols, float[] pos, string name)
    {
        // Without any stops there is nothing to draw, so no texture is returned.
        if (cols == null || cols.Length == 0) return null;
        if (pos == null || pos.Length != cols.Length)
        {
            // Mismatched or missing positions are rebuilt evenly: three stops get 0, 0.5 and 1,
            // and a single stop gets 0.
            pos = new float[cols.Length];
            for (int i = 0; i < pos.Length; i++)
                pos[i] = cols.Length > 1 ? (float)i / (cols.Length - 1) : 0f;
        }

        // Render indexes this table by the sphere's x, so stop alpha only blends toward
        // gradientPlate here: a fully transparent stop shows the plate colour and the thumbnail
        // stays opaque.
        Color[] lut = new Color[256];
        for (int i = 0; i < 256; i++)
        {
            Color g = EvaluateStops(cols, pos, i / 255f);
            Color c = Color.Lerp(gradientPlate, new Color(g.r, g.g, g.b, 1f), Mathf.Clamp01(g.a));
            lut[i] = Linear(c);                                  // shaded in linear, drawn gamma
        }
        return Render(name, lut, null, 0, 0, specStrength);
    }

    public Texture2D FromTexture(Texture2D src, string name)
    {
        if (src == null) return null;
        Color32[] pix;
        // If the pixels cannot be read on the CPU (for example, a texture not marked readable),
        // the call throws, and the method returns null instead of passing the error on.
        try { pix = src.GetPixels32(); } catch { return null; }
        // Render and Sample index the array as y * width + x, so its length must match the
        // reported size.
        if (pix == null || pix.Length != src.width * src.height) return null;
        return Render(name, null, pix, src.width, src.height, textureSpec);
    }

    // ---- one rasterizer, one set of lights -------------------------------
    // gradLut != null  -> gradient thumb, u of the sphere picks the LUT column
    // gradLut == null  -> texture thumb, the sphere's own UVs pick texels
    Texture2D Render(string name, Color[] gradLut, Color32[] tex, int tw, int th, float spec)
    {
        float t0 = Time.realtimeSinceStartup;
        int s = Mathf.Clamp(size, 32, 512);
        // pix is the radius in pixels and c the centre in pixel-index units; for s = 128, c =
        // 63.5.
        float pix = s * Mathf.Clamp(radiusFraction, 0.2f, 0.5f);
        float c = (s - 1) * 0.5f;

        Vector3 key = keyLight.normalized;
        Vector3 fill = fillLight.normalized;
        // Blinn half vector between the key light and the viewer looking along +z.
        Vector3 half = (key + Vector3.forward).normalized;          // view is +z
        // The tint multiplies linear surface colours, so it is linearised too.
        Color fillCol = Linear(fillTint);

        // linear texel cache + luminance for the bump normal
        Color[] L = null; float[] Y = null;
        if (tex != null)
        {
            // Each texel is converted to linear and its luminance (Rec. 709 weights on linear
            // values) computed once, instead of once per bilinear tap.
            L = new Color[tex.Length];
            Y = new float[tex.Length];
            for (int i = 0; i < tex.Length; i++)
            {
                Color v = Linear(tex[i]);
                L[i] = v;
                Y[i] = 0.2126f * v.r + 0.7152f * v.g + 0.0722f * v.b;
            }
        }

        Color32[] px = new Color32[s * s];
        // Combined with x - 0.5, these offsets put the two sub-samples at x - 0.25 and x + 0.25.
        float[] off = new float[] { 0.25f, 0.75f };

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                // ---- 2x2 supersample of the sphere silhouette (edge AA) -----
                float ar = 0f, ag = 0f, ab = 0f, hits = 0f;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        // Coordinates are normalised so the sphere's outline is the unit circle;
                        // samples with r2 of 1 or more lie outside and add nothing.
                        float nx = ((x - 0.5f + off[sx]) - c) / pix;
                        float ny = ((y - 0.5f + off[sy]) - c) / pix;
                        float r2 = nx * nx + ny * ny;
                        if (r2 >= 1f) continue;

                        // Point on the unit sphere facing the viewer, used as the surface normal.
                        float nz = Mathf.Sqrt(1f - r2);
                        Vector3 n = new Vector3(nx, ny, nz);
                        Color col;

                        if (gradLut != null)
                        {
                            // Maps nx from -1..1 to table columns 0..255: the left edge reads
                            // column 0 and the centre (nx = 0) rounds 127.5 to 128.
                            int li = Mathf.Clamp(Mathf.RoundToInt((nx * 0.5f + 0.5f) * 255f), 0, 255);
                            col = gradLut[li];
                        }
                        else
                        {
                            // lon runs -pi..pi with 0 facing the viewer; lat runs -pi/2..pi/2.
                            float lon = Mathf.Atan2(nx, nz);
                            float lat = Mathf.Asin(Mathf.Clamp(ny, -1f, 1f));
                            float rep = Mathf.Max(0.25f, textureRepeat);
                            // With rep = 2, u covers 0..2 over the full circle of longitude and v
                            // covers 0..1 from pole to pole, so both directions tile with the same
                            // texel density.
                            float u = (lon / (2f * Mathf.PI) + 0.5f) * rep;
                            float v = (lat / Mathf.PI + 0.5f) * rep * 0.5f;
                            col = Sample(L, tw, th, u, v);

                            // ---- bump normal: no baked normal, gradient of the texture --
                            if (bumpStrength > 0f)
                            {
                                // One-texel steps give central differences of luminance, which act
                                // as the height slope along u and v.
                                float du = 1f / tw, dv = 1f / th;
                                float hx = SampleLum(Y, tw, th, u + du, v) - SampleLum(Y, tw, th, u - du, v);
                                float hy = SampleLum(Y, tw, th, u, v + dv) - SampleLum(Y, tw, th, u, v - dv);

                                // tangent along +longitude, bitangent along +latitude
                                float cosLon = Mathf.Cos(lon), sinLon = Mathf.Sin(lon);
                                float cLat = Mathf.Cos(lat), sLat = Mathf.Sin(lat);
                                // T and B are the unit derivatives of the sphere point with
                                // respect to lon and lat; subtracting the scaled slope tilts the
                                // normal away from rising luminance.
                                Vector3 T = new Vector3(cosLon, 0f, -sinLon);
                                Vector3 B = new Vector3(-sinLon * sLat, cLat, -cosLon * sLat);
                                n = (n - bumpStrength * (hx * T + hy * B)).normalized;
                            }
                        }

                        // Key and fill are clamped Lambert terms, ss is a Blinn highlight with the
                        // strength chosen per thumbnail kind, and re grows toward the silhouette
                        // as nz approaches 0.
                        float kd = Mathf.Max(0f, Vector3.Dot(n, key)) * keyStrength;
                        float fd = Mathf.Max(0f, Vector3.Dot(n, fill)) * fillStrength;
                        float ss = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, half)), specPower) * spec;
                        float re = Mathf.Pow(1f - Mathf.Clamp01(nz), rimPower) * rimStrength;

                        // The highlight is added uncoloured, fill is tinted per channel, and the
                        // rim mixes 60% of the surface colour with a constant 0.15.
                        ar += col.r * (kd + fd * fillCol.r + ambient) + ss + re * (col.r * 0.6f + 0.15f);
                        ag += col.g * (kd + fd * fillCol.g + ambient) + ss + re * (col.g * 0.6f + 0.15f);
                        ab += col.b * (kd + fd * fillCol.b + ambient) + ss + re * (col.b * 0.6f + 0.15f);
                        hits += 1f;
                    }

                // When no sub-sample falls inside the sphere, the pixel is fully transparent.
                if (hits <= 0f)
                {
                    px[y * s + x] = new Color32(0, 0, 0, 0);
                    continue;
                }

                // Colour is averaged over hits only, so edge pixels keep full brightness; coverage
                // goes to alpha, and 3 of 4 hits gives 0.75, which becomes 191.
                float inv = 1f / hits;
                px[y * s + x] = new Color32(
                    ToByte(Gamma(ar * inv)), ToByte(Gamma(ag * inv)), ToByte(Gamma(ab * inv)),
                    ToByte(hits * 0.25f));
            }
        }

        // A new texture is created on every call; this component keeps no reference to it.
        Texture2D o = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = name };
        o.wrapMode = TextureWrapMode.Clamp;
        o.filterMode = FilterMode.Bilinear;
        o.SetPixels32(px);
        // Passing false twice skips mip generation and leaves the pixel data readable.
        o.Apply(false, false);                  // no mips
        rendered++;
        lastMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return o;
    }

    static Color Sample(Color[] px, int w, int h, float u, float v)
    {
        // Bilinear lookup with wrapping on both axes; Frac makes repeats tile and -0.5 centres the
        // taps. For w = 4 and u = 0.5, fu = 1.5, so texels 1 and 2 are blended evenly.
        float fu = Frac(u) * w - 0.5f;
        float fv = Frac(v) * h - 0.5f;
        int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
        float tx = fu - x0, ty = fv - y0;
        Color a = px[Wrap(y0, h) * w + Wrap(x0, w)];
        Color b = px[Wrap(y0, h) * w + Wrap(x0 + 1, w)];
        Color c = px[Wrap(y0 + 1, h) * w + Wrap(x0, w)];
        Color d = px[Wrap(y0 + 1, h) * w + Wrap(x0 + 1, w)];
        return Color.Lerp(Color.Lerp(a, b, tx), Color.Lerp(c, d, tx), ty);
    }

    /// <summary>
    /// Same bilinear wrap lookup as Sample, applied to the luminance array for the bump slope.
    /// </summary>
    static float SampleLum(float[] px, int w, int h, float u, float v)
    {
        float fu = Frac(u) * w - 0.5f;
        float fv = Frac(v) * h - 0.5f;
        int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
        float tx = fu - x0, ty = fv - y0;
        float a = px[Wrap(y0, h) * w + Wrap(x0, w)];
        float b = px[Wrap(y0, h) * w + Wrap(x0 + 1, w)];
        float c = px[Wrap(y0 + 1, h) * w + Wrap(x0, w)];
        float d = px[Wrap(y0 + 1, h) * w + Wrap(x0 + 1, w)];
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    static float Frac(float f) { return f - Mathf.Floor(f); }
    /// <summary>
    /// C# % keeps the sign of the dividend, so -1 % 4 is -1, which this turns into 3.
    /// </summary>
    static int Wrap(int i, int n) { i %= n; return i < 0 ? i + n : i; }

    /// <summary>
    /// Approximates sRGB decoding with a 2.2 power; alpha is left as it is.
    /// </summary>
    static Color Linear(Color c)
    {
        return new Color(Mathf.Pow(c.r, 2.2f), Mathf.Pow(c.g, 2.2f), Mathf.Pow(c.b, 2.2f), c.a);
    }
    /// <summary>
    /// Negative sums are clamped before the power; values above 1 are clamped later by ToByte.
    /// </summary>
    static float Gamma(float v) { return Mathf.Pow(Mathf.Max(0f, v), 1f / 2.2f); }
    static byte ToByte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }

    // ============ evaluation ================================================

    static Color EvaluateStops(Color[] cols, float[] pos, float t)
    {
        // Expects ascending positions: t before the first stop gives the first colour, and t past
        // the last gives the last. Stops closer than 1e-5 make a hard step. With positions 0, 0.5
        // and 1 and t = 0.25, k is 0.5 between colours 0 and 1.
        if (cols.Length == 1 || t <= pos[0]) return cols[0];
        for (int i = 1; i < cols.Length; i++)
        {
            if (t <= pos[i])
            {
                float span = pos[i] - pos[i - 1];
                float k = span > 1e-5f ? (t - pos[i - 1]) / span : 1f;
                return Color.Lerp(cols[i - 1], cols[i], k);
            }
        }
        return cols[cols.Length - 1];
    }
}
