/*
 * Builds two RibbonBrush components in code: a tiling vine stem and a single leaf blade. Each
 * builder fills grayscale height, mask and color pixel arrays, wraps them with
 * RibbonBrush.MakeStrip, adds a one-value roughness texture from Flat, and then derives a normal
 * map from the height. EnsureBuilt runs both builders once, and each brush lives on its own child
 * GameObject made by NewBrush. The height texture and its strength settings are assigned before
 * BuildNormalFromHeight is called.
 */
using UnityEngine;

/// <summary>
/// Builds RibbonBrushes procedurally.
/// </summary>
public class VineBrushes : MonoBehaviour
{
    public RibbonBrush stem;
    public RibbonBrush leaf;
    public bool built;

    public float stemRoughness = 0.78f;
    public float leafRoughness = 0.42f;

    /// <summary>
    /// Blade half-width, and the scale of the leaf's procedural pattern
    /// (center rib, side folds, light/dark split), which is defined in blade units.
    /// </summary>
    public const float LeafHalfWidth = 0.62f;

    public void EnsureBuilt()
    {
        if (built) return;
        // The flag is set before building, so repeated calls never create a second pair of child
        // objects.
        built = true;
        stem = BuildStem();
        leaf = BuildLeaf();
    }

    private RibbonBrush NewBrush(string name)
    {
        GameObject go = new GameObject("VineBrush " + name);
        // With worldPositionStays false, the child keeps an identity local transform under this
        // object.
        go.transform.SetParent(transform, false);
        RibbonBrush b = go.AddComponent<RibbonBrush>();
        b.brushName = name;
        b.builtIn = true;
        return b;
    }

    // ---------------- maps ----------------

    private static Color32 Gray(float v)
    {
        // Maps 0..1 to a byte, clamping out-of-range input; for example 0.5 gives 128 and 1.2
        // gives 255. Alpha is always opaque.
        byte c = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        return new Color32(c, c, c, 255);
    }

    private static Texture2D Flat(float v, string name)
    {
        // A 4x4 strip, 16 pixels, all set to the same gray.
        Color32[] p = new Color32[16];
        for (int i = 0; i < p.Length; i++) p[i] = Gray(v);
        return RibbonBrush.MakeStrip(4, 4, p, true, name);
    }

    // ---------------- stem: one tight twine ----------------

    private RibbonBrush BuildStem()
    {
        RibbonBrush b = NewBrush("Vine Stem");

        const int W = 256, H = 64;
        Color32[] h = new Color32[W * H];
        Color32[] m = new Color32[W * H];
        Color32[] c = new Color32[W * H];

        for (int y = 0; y < H; y++)
        {
            // Maps row centers to -1..1 across the strand, and r is a half-circle profile: row 32
            // of 64 gives across ≈ 0.016 and r ≈ 1, while row 0 gives across ≈ -0.984 and r ≈
            // 0.18.
            float across = ((y + 0.5f) / H - 0.5f) / 0.5f;
            float r = Mathf.Abs(across) < 1f ? Mathf.Sqrt(1f - across * across) : 0f;

            for (int x = 0; x < W; x++)
            {
                float along = (x + 0.5f) / W;

                // Bump with its crests shifted along the strip.
                float bump = Mathf.Sin((across * 5.5f + Mathf.Sin(along * Mathf.PI * 2f) * 0.6f) * Mathf.PI) * 0.5f
                           + Mathf.Sin((across * 13f + along * 3f) * Mathf.PI * 2f) * 0.25f;

                // The bulge runs the whole width.
                float profile = 0.9f + 0.1f * bump;
                int i = y * W + x;

                // The edges sit at mid-gray 0.5, and the center rises by r times a profile of
                // roughly 0.82 to 0.98.
                h[i] = Gray(0.5f + 0.5f * r * profile);
                // Fully opaque wherever r ≥ 0.22, so only the outermost rows fade; row 0 gets
                // about 0.8.
                m[i] = Gray(Mathf.Clamp01(r * 4.5f));

                c[i] = Gray(Mathf.Clamp01((0.72f + 0.2f * bump) * (0.82f + 0.18f * r)));
            }
        }

        b.heightTex = RibbonBrush.MakeStrip(W, H, h, true, "VineStem_height");
        b.maskTex = RibbonBrush.MakeStrip(W, H, m, true, "VineStem_mask");
        b.colorTex = RibbonBrush.MakeStrip(W, H, c, false, "VineStem_color");
        b.roughTex = Flat(stemRoughness, "VineStem_rough");
        b.heightAmount = 0.5f;
        b.normalFromHeightStrength = 1.3f;
        b.tileable = true;
        b.BuildNormalFromHeight();

        // Both sine terms in x have a period of one strip width, so the strip repeats seamlessly
        // along U. Any texture left null is skipped.
        Texture2D[] pair = new Texture2D[] { b.heightTex, b.maskTex, b.colorTex, b.normalTex };
        for (int i = 0; i < pair.Length; i++)
            if (pair[i] != null) pair[i].wrapModeU = TextureWrapMode.Repeat;

        return b;
    }

    // ---------------- leaf: a tapered blade ----------------

    private static float[] BladeTable(int n)
    {
        // Samples a cubic Bézier 400 times, with position control values 0, 0.25, 0.72, 1 and
        // width control values 0, LeafHalfWidth, 0.85·LeafHalfWidth, 0. It then linearly
        // interpolates the width into each of the n evenly spaced entries that fall between two
        // successive samples.
        float[] table = new float[n];
        float prevT = 0f;
        float prevW = 0f;
        const int N = 400;

        for (int k = 1; k <= N; k++)
        {
            float u = k / (float)N;
            float one = 1f - u;
            float t = 3f * one * one * u * 0.25f + 3f * one * u * u * 0.72f + u * u * u;
            float w = 3f * one * one * u * LeafHalfWidth + 3f * one * u * u * LeafHalfWidth * 0.85f;

            // These are the table indices whose position s lies in [prevT, t]. Because t only
            // increases, each index is filled by the segment that spans it.
            int lo = Mathf.Clamp(Mathf.CeilToInt(prevT * (n - 1)), 0, n - 1);
            int hi = Mathf.Clamp(Mathf.FloorToInt(t * (n - 1)), 0, n - 1);

            for (int i = lo; i <= hi; i++)
            {
                float s = (i / (float)(n - 1));
                float frac = (t - prevT) > 1e-6f ? Mathf.Clamp01((s - prevT) / (t - prevT)) : 0f;
                table[i] = Mathf.Lerp(prevW, w, frac);
            }

            prevT = t;
            prevW = w;
        }

        // Both ends are forced to zero, so the blade closes at the base and at the tip.
        table[0] = 0f;
        table[n - 1] = 0f;

        return table;
    }

    /// <summary>
    /// Distance from (px,py) to segment AB.
    /// </summary>
    private static float DistToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        float abx = bx - ax, aby = by - ay;
        float len2 = abx * abx + aby * aby;
        // The projection is clamped onto the segment, and a zero-length segment falls back to the
        // distance from A.
        float t = len2 > 1e-9f ? Mathf.Clamp01(((px - ax) * abx + (py - ay) * aby) / len2) : 0f;
        float dx = px - (ax + abx * t), dy = py - (ay + aby * t);
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    private RibbonBrush BuildLeaf()
    {
        RibbonBrush b = NewBrush("Vine Leaf");

        const float FoldAmt = -0.12f;  // side folds
        const float Tip = 0.94f;      // where the folds meet, as a fraction along the blade

        // W runs across the blade and H runs along it.
        const int W = 256, H = 208;

        Color32[] h = new Color32[W * H];
        Color32[] m = new Color32[W * H];
        Color32[] c = new Color32[W * H];

        float[] table = BladeTable(H);
        float half = LeafHalfWidth;

        for (int x = 0; x < W; x++)
        {
            float t = (x + 0.5f) / W;
            // u is the across position in blade units, from -half to half, so it compares directly
            // with the table widths.
            float u = (t - 0.5f) * 2f * half;

            for (int y = 0; y < H; y++)
            {
                float s = (y + 0.5f) / H; // along the blade
                float w = table[y];

                float dist = w - Mathf.Abs(u); // >0 inside the silhouette
                // The index is x*H + y and MakeStrip is called with (H, W), so the blade's length
                // runs along each pixel row, the same way the stem runs.
                int i = x * H + y;

                // Anti-alias the silhouette across a contour band.
                float mask = Mathf.Clamp01(dist / 0.012f);
                m[i] = Gray(mask);

                // Pixels with dist between -0.02 and 0 have a mask of 0 but are still shaded; only
                // pixels further out get flat 0.5.
                if (dist <= -0.02f)
                {
                    h[i] = Gray(0.5f);
                    c[i] = Gray(0.5f);
                    continue;
                }

                // A parabola that is zero at the base and at Tip, and peaks at s = 0.47 with a
                // crest of about -0.037. The Max keeps it at zero beyond Tip.
                float foldCrest = FoldAmt * half * 2f * (s / Tip) * Mathf.Max(0f, 1f - s / Tip);

                float foldDist = Mathf.Abs(u - foldCrest);

                // The rib is the nearest of the fold line and the side veins.
                float ribDist = foldDist;
                const int NV = 3;
                for (int k = 1; k <= NV; k++)
                {
                    // f takes the values 0.25, 0.5 and 0.75. Each vein runs 0.2 along the blade
                    // and out to ±wf; for the first vein wf ≈ 0.29. The 1.6 factor makes veins
                    // thinner than the fold line under the same 0.014 threshold.
                    float f = k / (NV + 1f);
                    float sf = f * 0.95f;
                    float wf = LeafHalfWidth * half * (1f - f);
                    ribDist = Mathf.Min(ribDist, DistToSegment(s, u, sf, 0f, sf + 0.2f, -wf) * 1.6f);
                    ribDist = Mathf.Min(ribDist, DistToSegment(s, u, sf, 0f, sf + 0.2f, wf) * 1.6f);
                }
                float ribMask = Mathf.Clamp01(1f - ribDist / 0.014f);

                // across goes from 0 at the center line to 1 at the edge. Rows with zero width
                // count as edge.
                float across = table[y] > 1e-4f ? Mathf.Clamp01(Mathf.Abs(u) / table[y]) : 1f;
                float side = Mathf.Sin(across * Mathf.PI) * 0.6f + (1f - across) * 0.4f;
                // The raised body fades toward the contour: its factor is 0.3 at the edge and
                // reaches 1 from dist ≈ 0.021.
                float body = 0.5f + 0.3f * side * Mathf.Clamp01(dist / 0.03f + 0.3f);

                // The rib dips into the raised body.
                h[i] = Gray(body - 0.16f * ribMask);

                // Color darkens toward the tip and one side, lightens on the rib,
                // and darkens again at the contour.
                float ramp = Mathf.Clamp01(0.5f * s + 0.5f * (u / (2f * half) + 0.5f));
                // The ramp mixes position along the blade with the across side. The base at one
                // edge gives ramp ≈ 0 and shade 1, and the tip at the other edge gives shade 0.6.
                float shade = Mathf.Lerp(1f, 0.6f, ramp);
                shade = Mathf.Lerp(shade, 1f, ribMask * 0.45f);
                float contour = Mathf.Clamp01(dist / 0.02f);
                // Shading is 0.55 at the silhouette edge and reaches full value from dist 0.02
                // inward.
                shade *= Mathf.Lerp(0.55f, 1f, contour);

                c[i] = Gray(shade);
            }
        }

        // Width and height are passed as (H, W), matching the x*H + y pixel index.
        b.heightTex = RibbonBrush.MakeStrip(H, W, h, true, "VineLeaf_height");
        b.maskTex = RibbonBrush.MakeStrip(H, W, m, true, "VineLeaf_mask");
        b.colorTex = RibbonBrush.MakeStrip(H, W, c, false, "VineLeaf_color");
        b.roughTex = Flat(leafRoughness, "VineLeaf_rough");
        // Small bump, not big relief.
        b.heightAmount = 0.22f;
        b.normalFromHeightStrength = 0.9f;

        // A leaf is a single blade, not a tiling strand.
        b.tileable = false;
        b.BuildNormalFromHeight();
        return b;
    }
}
