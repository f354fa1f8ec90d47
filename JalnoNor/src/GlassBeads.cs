using UnityEngine;

/// <summary>
/// A generated clear glass-bead surface: round transparent droplets and
/// rivulets (thicker in the middle), smooth where the beads are, with a pale
/// fog of leftover cleaner around them. Produces color, normal, roughness,
/// height and metallic maps.
/// </summary>
[DisallowMultipleComponent]
public class GlassBeads : MonoBehaviour
{
    /// <summary>The most recently built material set.</summary>
    public OnlineMaterialSet set;

    public int lastBeadCount;
    public int lastRunCount;
    public float lastBuildMs;

    [Range(0.25f, 3.0f)] public float beadSize = 1.0f;
    /// <summary>Area density: the target fraction of coverage beads can have.</summary>
    [Range(0.0f, 1.0f)] public float density = 0.6f;
    /// <summary>Amount of rivulets running down the surface.</summary>
    [Range(0.0f, 1.0f)] public float streaks = 0.4f;
    /// <summary>Remaining undissolved cleaner around the beads.</summary>
    [Range(0.0f, 1.0f)] public float fog = 0.7f;
    public int seed = 1;
    /// <summary>The cleaner fog tint.</summary>
    public Color fogColor = new Color(0.70f, 0.77f, 0.82f, 1.0f);
    public int resolution = 1024;

    /// <summary>Suggested layer opacity: more fog left over gives a higher value.</summary>
    public float SuggestedOpacity()
    {
        return Mathf.Lerp(0.08f, 0.45f, Mathf.Clamp01(fog));
    }

    public void ReleaseSet()
    {
        if (set != null)
        {
            set.DestroyAll();
        }
        set = null;
    }

    public OnlineMaterialSet Build()
    {
        float t0 = Time.realtimeSinceStartup;
        // Frees the previous textures before building new ones, so repeated builds do not leak.
        ReleaseSet();
        int n = Mathf.Clamp(resolution, 128, 2048);
        float size = Mathf.Clamp(beadSize, 0.25f, 3.0f);
        float den = Mathf.Clamp01(density);
        float str = Mathf.Clamp01(streaks);
        float fogAmount = Mathf.Clamp01(fog);

        var cov = new float[n * n];
        var wetmap = new float[n * n];
        // Fixed seed mapping, so the same seed always gives the same pattern.
        var rng = new System.Random(seed * 7919 + 17);

        // Bead radii scale with bead size and with the resolution, so the
        // pattern looks the same at any texture size.
        float nativeBoost = n / 1024f;
        // Radii are in pixels and scale with n/1024; at 2048 px and size 1, maxR is 56 and minR
        // 4.4.
        float maxR = 28f * size * nativeBoost;
        // The 1.2 px floor keeps the smallest droplets above Cap's half-pixel cutoff at low
        // resolutions.
        float minR = Mathf.Max(1.2f, 2.2f * size * nativeBoost);

        // Rivulets: overlapping small caps stepping down the texture, narrowing
        // along their length, with a cap at each end.
        int runs = Mathf.RoundToInt(str * 36f / Mathf.Sqrt(size));
        for (int r = 0; r < runs; r++)
        {
            float rx = (float)rng.NextDouble() * n;
            float ry = (float)rng.NextDouble() * n;
            float h0 = Mathf.Lerp(maxR * 0.35f, maxR * 0.8f, (float)rng.NextDouble());
            float len = n * Mathf.Lerp(0.15f, 0.65f, (float)rng.NextDouble());
            float phase = (float)rng.NextDouble() * 100f;
            float wob = Mathf.Lerp(0.15f, 0.6f, (float)rng.NextDouble());
            Cap(cov, wetmap, n, rx, ry, h0 * 1.05f, h0 * 1.2f);
            // Steps of 0.75 px overlap each row with the last, so the run forms a continuous
            // channel.
            for (float t = 0f; t < len; t += 0.75f)
            {
                float u = t / len;
                float rad = h0 * Mathf.Lerp(0.55f, 0.25f, u);
                // Two sine wobbles with the frequency divided by nativeBoost keep the meander the
                // same shape at any resolution.
                float x = rx + Mathf.Sin(t * 0.02f / nativeBoost + phase) * h0 * wob
                          + Mathf.Sin(t * 0.071f / nativeBoost + phase * 2.3f) * h0 * 0.2f;
                float y = ry - t;
                Channel(cov, wetmap, n, x, y, rad, rad * 0.18f);
                // The chance per step is divided by nativeBoost, since there are more steps at
                // higher resolutions; this keeps the number of side beads per run about the same.
                if (rng.NextDouble() < 0.004 / nativeBoost)
                {
                    Cap(cov, wetmap, n, x + ((float)rng.NextDouble() - 0.5f) * rad * 2f,
                        y, rad * 0.6f, rad * 0.6f);
                }
            }
            // Repeats the path formula at t = len, so the end cap lands where the rivulet stops.
            float ex = rx + Mathf.Sin(len * 0.02f / nativeBoost + phase) * h0 * wob
                       + Mathf.Sin(len * 0.071f / nativeBoost + phase * 2.3f) * h0 * 0.2f;
            Cap(cov, wetmap, n, ex, ry - len, h0 * 0.8f, h0 * 1.1f);
        }

        // Scattered droplets: count from the target density, capped at 60000.
        float smallR = minR + (maxR - minR) * 0.25f;
        // Count aims to cover half of den·n² with droplets of radius smallR; at 1024 px, size 1,
        // density 0.6, smallR ≈ 8.65, about 1337 droplets.
        int caplets = Mathf.RoundToInt(0.5f * den * n * n / (Mathf.PI * smallR * smallR));
        caplets = Mathf.Min(caplets, 60000);
        // Cubic weighting over the radius: most droplets are small, big ones stay rare.
        for (int i = 0; i < caplets; i++)
        {
            float u = (float)rng.NextDouble();
            // Cubing u makes most radii close to minR; u = 0.5 gives only an eighth of the range.
            float r = minR + (maxR - minR) * u * u * u;
            float x = (float)rng.NextDouble() * n;
            float y = (float)rng.NextDouble() * n;
            // Bigger droplets stretch taller, up to 18%, and the centre shifts up by half the
            // extra height.
            float squash = 1f + 0.18f * (r / maxR);
            Cap(cov, wetmap, n, x, y - r * (squash - 1f) * 0.5f, r, r * squash);
        }

        // Fog: scattered specks of leftover cleaner wherever the surface is
        // not wet from the beads, blurred into a soft haze.
        var solute = new float[n * n];
        int spots = Mathf.RoundToInt(fogAmount * 0.06f * n * n);
        for (int i = 0; i < spots; i++)
        {
            int x = rng.Next(n);
            int row = rng.Next(n);
            int id = row * n + x;
            // Specks are skipped where the surface is wet, so fog collects only around the beads.
            if (wetmap[id] > 0.2f)
            {
                continue;
            }
            float a = 0.3f + 0.7f * (float)rng.NextDouble();
            solute[id] += a;
        }
        Blur3(solute, n);
        for (int i = 0; i < cov.Length; i++)
        {
            // Fog adds thickness only outside wet areas, scaled ×3 so the blurred specks show in
            // the height map.
            cov[i] += solute[i] * 3.0f * (1f - wetmap[i]);
        }
        Blur3(cov, n);
        Blur3(wetmap, n);
        // Normalize to the thickest bump so the height map uses its range.
        float maxCov = 0.0001f;
        for (int i = 0; i < cov.Length; i++)
        {
            if (cov[i] > maxCov)
            {
                maxCov = cov[i];
            }
        }

        // Maps: Color = fog tint darkened toward the beads, Rough = rough fog,
        // smooth beads, Height = bead thickness, Normal = from the height slopes.
        var colors = new Color32[n * n];
        var rough = new Color32[n * n];
        var height = new Color32[n * n];
        var normals = new Color32[n * n];
        float beadRough = Mathf.Lerp(0.06f, 0.6f, fogAmount);
        Color fogTint = fogColor;
        var beadTint = new Color(fogColor.r * 0.55f, fogColor.g * 0.58f, fogColor.b * 0.62f, 1f);
        float nStrength = 0.55f; // surface slope per thickness unit (tighter bends)
        for (int y = 0; y < n; y++)
        {
            // Neighbour rows wrap around, matching the wrapping in Cap and Blur3, so the maps tile
            // seamlessly.
            int yn = ((y - 1 + n) % n) * n;
            int ys = ((y + 1) % n) * n;
            int yr = y * n;
            for (int x = 0; x < n; x++)
            {
                int i = yr + x;
                float w = Mathf.Clamp01(wetmap[i]);
                Color tint = Color.Lerp(fogTint, beadTint, w * fogAmount);
                colors[i] = tint;
                byte r = (byte)Mathf.RoundToInt(Mathf.Lerp(beadRough, 0.03f, w) * 255f);
                rough[i] = new Color32(r, r, r, 255);
                // Height is centred on mid-grey and reaches 0.9 at the thickest bump.
                byte h = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f + 0.4f * cov[i] / maxCov) * 255f);
                height[i] = new Color32(h, h, h, 255);
                // Surface normal from the height map's slopes (wrapping at the edges).
                float hl = cov[yr + (x - 1 + n) % n];
                float hr = cov[yr + (x + 1) % n];
                float hn = cov[yn + x];
                float hs = cov[ys + x];
                // Central differences of the raw thickness are used; because cov is not
                // normalized, slope strength depends on absolute bump height.
                Vector3 nrm = new Vector3(-(hr - hl) * nStrength, -(hs - hn) * nStrength, 1f).normalized;
                normals[i] = new Color32(
                    (byte)Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f), 255);
            }
        }

        var outSet = new OnlineMaterialSet();
        outSet.asset = null;
        outSet.resolution = n + "px";
        outSet.Add(JalnoNor.PBR.PaintChannel.Albedo, Tex(n, colors, false, "GlassBeads_Color"));
        outSet.Add(JalnoNor.PBR.PaintChannel.Normal, Tex(n, normals, true, "GlassBeads_Normal"));
        outSet.Add(JalnoNor.PBR.PaintChannel.Rough, Tex(n, rough, true, "GlassBeads_Rough"));
        outSet.Add(JalnoNor.PBR.PaintChannel.Height, Tex(n, height, true, "GlassBeads_Height"));
        // Non-metal everywhere.
        var metals = new Color32[n * n];
        for (int i = 0; i < metals.Length; i++)
        {
            metals[i] = new Color32(0, 0, 0, 255);
        }
        outSet.Add(JalnoNor.PBR.PaintChannel.Metallic, Tex(n, metals, true, "GlassBeads_Metal"));
        set = outSet;
        lastBeadCount = caplets;
        lastRunCount = runs;
        lastBuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return outSet;
    }

    /// <summary>Elliptical cap with a rounded (dome) height profile,
    /// max-blended into the height and wet maps, wrapping at the edges.</summary>
    private static void Cap(float[] h, float[] wet, int n, float cx, float cy, float rx, float ry)
    {
        // Caps under half a pixel are dropped; Channel instead widens them to 0.5.
        if (rx < 0.5f || ry < 0.5f)
        {
            return;
        }
        int x0 = Mathf.FloorToInt(cx - rx - 1f);
        int x1 = Mathf.CeilToInt(cx + rx + 1f);
        int y0 = Mathf.FloorToInt(cy - ry - 1f);
        int y1 = Mathf.CeilToInt(cy + ry + 1f);
        // Dome peak is set by the smaller radius, so squashed droplets do not grow taller.
        float hmax = Mathf.Min(rx, ry);
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y + 0.5f - cy) / ry;
            // Double modulo wraps negative coordinates, which a single % in C# would leave
            // negative.
            int yw = ((y % n) + n) % n;
            for (int x = x0; x <= x1; x++)
            {
                float dx = (x + 0.5f - cx) / rx;
                float d2 = dx * dx + dy * dy;
                if (d2 >= 1f)
                {
                    continue;
                }
                int xw = ((x % n) + n) % n;
                int id = yw * n + xw;
                // Dome height at 0.55 of the smaller radius.
                float v = Mathf.Sqrt(1f - d2) * hmax * 0.55f;
                if (v > h[id])
                {
                    h[id] = v;
                }
                // Wetness saturates quickly inside the rim.
                float wv = Mathf.Clamp01((1f - Mathf.Sqrt(d2)) * 6f);
                if (wv > wet[id])
                {
                    wet[id] = wv;
                }
            }
        }
    }

    /// <summary>One row of a rivulet: a rounded cross-profile of half-width
    /// halfW with the given depth at the crest, max-blended into the height
    /// and wet maps.</summary>
    private static void Channel(float[] h, float[] wet, int n, float cx, float cy,
        float halfW, float depth)
    {
        if (halfW < 0.5f)
        {
            halfW = 0.5f;
        }
        int x0 = Mathf.FloorToInt(cx - halfW - 1f);
        int x1 = Mathf.CeilToInt(cx + halfW + 1f);
        int yw = ((Mathf.FloorToInt(cy) % n) + n) % n;
        for (int x = x0; x <= x1; x++)
        {
            float dx = (x + 0.5f - cx) / halfW;
            float prof = 1f - dx * dx;
            if (prof <= 0f)
            {
                continue;
            }
            int xw = ((x % n) + n) % n;
            int id = yw * n + xw;
            float v = Mathf.Sqrt(prof) * depth;
            if (v > h[id])
            {
                h[id] = v;
            }
            float wv = Mathf.Clamp01(prof * 3f);
            if (wv > wet[id])
            {
                wet[id] = wv;
            }
        }
    }

    private static void Blur3(float[] v, int n)
    {
        var tmp = new float[v.Length];
        for (int y = 0; y < n; y++)
        {
            int yn = ((y - 1 + n) % n) * n;
            int yc = y * n;
            int ys = ((y + 1) % n) * n;
            for (int x = 0; x < n; x++)
            {
                int xw = (x - 1 + n) % n;
                int xe = (x + 1) % n;
                tmp[yc + x] = (v[yn + xw] + v[yn + x] + v[yn + xe] +
                               v[yc + xw] + v[yc + x] + v[yc + xe] +
                               v[ys + xw] + v[ys + x] + v[ys + xe]) / 9f;
            }
        }
        // Writes into a copy first, so every sample reads unblurred neighbours.
        System.Array.Copy(tmp, v, v.Length);
    }

    private static Texture2D Tex(int n, Color32[] px, bool linear, string name)
    {
        // Data maps are linear, while only the colour map is sRGB.
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.SetPixels32(px);
        t.Apply(true, false);
        t.name = name;
        return t;
    }

    private void OnDestroy()
    {
        ReleaseSet();
    }
}
