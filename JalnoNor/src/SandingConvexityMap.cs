/*
 * Builds and caches one RGBA texture per paint manager from baked curvature data: G holds each
 * texel's convex bend in degrees, R a widened and softened copy of it, B a blurred exposure
 * signal, and A marks mapped texels. Each call to BuildNextPending walks the active, visible paint
 * managers and either asks the curvature baker to bake a chart or builds one map, and BuildAll
 * repeats that until no call makes progress. A cached map counts as fresh only while the baker's
 * settings signature and this component's SettingsHash still equal the values recorded when it was
 * built. Crease bands from the convex edge cache are stamped into the crest values before
 * spreading and blurring, so both sources feed every channel.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

public class SandingConvexityMap : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public CurvatureBaker curvatureBaker;
    public ConvexEdgeCache convexEdgeCache;

    // --- Map tuning ---
    public int exposurePasses = 6;          // exposure blur iterations
    public int spreadPasses = 3;            // shoulder-lift widening passes
    public int spreadSoftenPasses = 2;      // softening after spreading
    public float crestBandTexels = 1.5f;    // convex-crest band width (texels)
    public float noiseFloorDegrees = 1.5f;  // curvature below this reads as flat
    public int seamPadPixels = 4;           // UV-seam dilation so the map never leaks through gaps
    /// <summary>
    /// Mixes the six tuning fields into one hash with multiplier 31, wrapping on overflow in C#'s
    /// default unchecked context; float fields enter as hundredths (noiseFloorDegrees 1.5
    /// contributes 150), so changes smaller than about 0.005 leave existing maps fresh.
    /// </summary>
    public int SettingsHash() => ((((((17 * 31) + spreadPasses) * 31 + spreadSoftenPasses) * 31 + Mathf.RoundToInt(noiseFloorDegrees * 100f)) * 31 + Mathf.RoundToInt(crestBandTexels * 100f)) * 31 + exposurePasses) * 31 + seamPadPixels;

    // Degrees at which the spread and crest channels saturate.
    public const float FullScaleDegrees = 90f;
    // Full scale of the exposure channel, relative to the exposure width.
    public const float ExposureFullScale = 3f;

    private AOSeamDilator seamDilator;
    /// <summary>
    /// Each entry owns its texture, which is destroyed when the map is rebuilt or the cache is
    /// cleared.
    /// </summary>
    private readonly Dictionary<PaintManager, MapData> cache = new Dictionary<PaintManager, MapData>();

    private class MapData
    {
        public Texture2D texture;
        public int signature;
        public int settingsHash;
        public int resolution;
    }

    /// <summary>
    /// Any tuning change alters SettingsHash, so every cached map turns stale at its next query
    /// without being touched.
    /// </summary>
    public bool HasFreshMap(PaintManager pm)
    {
        return curvatureBaker != null && pm != null &&
               cache.TryGetValue(pm, out MapData d) && d != null &&
               d.texture != null && d.signature == curvatureBaker.SettingsSignature() &&
               d.settingsHash == SettingsHash();
    }

    public Texture2D GetMap(PaintManager pm)
    {
        return HasFreshMap(pm) ? cache[pm].texture : null;
    }

    /// <summary>
    /// Counts initialized, visible managers without a fresh map; the index i given to the hidden
    /// check is the manager's position in activePaintManagers.
    /// </summary>
    public int PendingCount()
    {
        if (paintEngine == null) return 0;
        int n = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (!(HasFreshMap(pm))) n++;
        }
        return n;
    }

    // Processes one pending chart per call: bakes curvature if missing, otherwise
    // builds its convexity map. Returns true if made progress.
    public bool BuildNextPending()
    {
        if (paintEngine == null || curvatureBaker == null) return false;
        for (int pi = 0; pi < paintEngine.activePaintManagers.Count; pi++)
        {
            PaintManager pm = paintEngine.activePaintManagers[pi];
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(pi)) continue;
            if (HasFreshMap(pm)) continue;
            // The baker bakes whichever chart it has pending, which need not be this one;
            // returning true makes BuildAll call again until this chart's curvature exists.
            if (!curvatureBaker.HasFreshCurvature(pm))
            {
                curvatureBaker.BakeNextPending();
                return true;
            }
            BuildMap(pm);
            // If BuildMap rejected the data, the map stays stale and the loop moves on, so one bad
            // chart does not block the rest, though PendingCount keeps counting it.
            if (HasFreshMap(pm)) return true;
        }
        return false;
    }

    public void BuildAll()
    {
        // Caps the loop at 4097 calls so it ends even if progress is reported without the pending
        // count shrinking.
        for (int safety = 0; safety <= 4096; safety++)
        {
            if (!BuildNextPending()) break;
        }
    }

    public void ClearCache()
    {
        foreach (MapData d in cache.Values) if (d != null && d.texture != null) Destroy(d.texture);
        cache.Clear();
    }

    void OnDestroy()
    {
        ClearCache();
    }

    private void BuildMap(PaintManager pm)
    {
        CurvatureBaker.CurvatureData cd = curvatureBaker.GetCurvature(pm);
        if (cd == null || cd.mapped == null || cd.worldNormal == null || cd.localPos == null || cd.xform == null)
        {
            return;
        }

        int res = cd.resolution;
        int size = res * res;
        // Every per-texel array must hold exactly res*res entries; on any mismatch the method
        // returns without touching the cache.
        if (size <= 0 || cd.mapped.Length != size || cd.worldNormal.Length != size || cd.localPos.Length != size)
        {
            return;
        }

        // Four neighbor indices per texel; the stride table is preferred when its length fits, and
        // a negative index or the texel itself means no neighbor.
        int[] nb = (cd.strideNeighbors != null && cd.strideNeighbors.Length == size * 4) ? cd.strideNeighbors : cd.neighbors;
        if (nb == null || nb.Length != size * 4)
        {
            return;
        }

        const int K = 4;
        var xform = cd.xform;

        Vector3[] worldPos = new Vector3[size];
        // Unmapped entries stay zero and are never read, because every neighbor test below also
        // requires the neighbor to be mapped.
        for (int t = 0; t < size; t++) if (cd.mapped[t]) worldPos[t] = xform.TransformPoint(cd.localPos[t]);

        // Crest channel = peak convex bend toward any neighbor, per texel (degrees).
        float[] crest = new float[size];
        for (int i = 0; i < size; i++)
        {
            if (!cd.mapped[i])
            {
                continue;
            }
            Vector3 n0 = cd.worldNormal[i];
            float maxDot = 0f;
            for (int k = 0; k < K; k++)
            {
                int ni = nb[i * K + k];
                if (ni < 0 || ni == i || !cd.mapped[ni])
                {
                    continue;
                }
                Vector3 toN = worldPos[ni] - worldPos[i];
                float d = toN.magnitude;
                if (d < 1e-9f)
                {
                    continue;
                }
                // Projects the change in normal onto the unit step toward the neighbor; the result
                // is positive when the normals diverge along that step, which is a convex bend,
                // while flat and concave steps give zero or less and are ignored.
                float conv = Vector3.Dot(cd.worldNormal[ni] - n0, toN / d);
                if (conv > maxDot)
                {
                    maxDot = conv;
                }
            }
            if (maxDot <= 0f)
            {
                continue;
            }
            // For unit normals the chord |n1-n0| equals 2·sin(θ/2), so θ = 2·asin(d/2); for d =
            // 0.1, asin(0.05) ≈ 0.05 rad, giving θ ≈ 0.1 rad ≈ 5.73°, above the default 1.5°
            // floor. The clamp keeps the asin argument within its domain.
            float angle = 2f * Mathf.Asin(Mathf.Clamp01(maxDot * 0.5f)) * Mathf.Rad2Deg;
            crest[i] = angle >= noiseFloorDegrees ? angle : 0f;
        }

        // Topologically flagged convex creases are stamped straight in (max, so the
        // baked values win wherever they already read higher).
        StampCrestFromTopology(pm, res, crest);

        // Spread: each texel takes the worst crest within its 1-texel halo, so the
        // catch zone has surface to land on — this is what lifts the shoulder.
        float[] spread = (float[])crest.Clone();
        // Each pass is a four-neighbor max dilation, so with 3 passes a crest value reaches texels
        // up to three neighbor steps away; unmapped texels stay zero.
        for (int pass = 0; pass < Mathf.Max(0, spreadPasses); pass++)
        {
            var next = new float[size];
            for (int i = 0; i < size; i++)
            {
                if (!cd.mapped[i])
                {
                    continue;
                }
                float m = spread[i];
                for (int k = 0; k < K; k++)
                {
                    int ni = nb[i * K + k];
                    if (ni >= 0 && ni != i && cd.mapped[ni] && spread[ni] > m) m = spread[ni];
                }
                next[i] = m;
            }
            spread = next;
        }
        // Averages each texel with its mapped neighbors only, so the divisor ranges from 1 to 5
        // and seam gaps do not pull values toward zero.
        for (int pass = 0; pass < Mathf.Max(0, spreadSoftenPasses); pass++)
        {
            var next = new float[size];
            for (int i = 0; i < size; i++)
            {
                if (!cd.mapped[i])
                {
                    continue;
                }
                float sum = spread[i];
                int cnt = 1;
                for (int k = 0; k < K; k++)
                {
                    int ni = nb[i * K + k];
                    if (ni >= 0 && ni != i && cd.mapped[ni])
                    {
                        sum += spread[ni];
                        cnt++;
                    }
                }
                next[i] = sum / cnt;
            }
            spread = next;
        }

        // Exposure: a blur of the normalized crest signal (zero on flat/concave
        // surface by construction); its footprint grows with the pass count.
        int expPasses = Mathf.Max(1, exposurePasses);
        // Reads crest, not spread, so the exposure channel does not include the shoulder widening.
        float[] exposure = new float[size];
        for (int i = 0; i < size; i++)
        {
            if (cd.mapped[i])
                exposure[i] = crest[i] / FullScaleDegrees;
        }
        // At least one pass always runs, even when exposurePasses is zero or negative.
        for (int pass = 0; pass < expPasses; pass++)
        {
            var blurred = new float[size];
            for (int i = 0; i < size; i++)
            {
                if (!cd.mapped[i])
                {
                    continue;
                }
                float sum = exposure[i];
                int cnt = 1;
                for (int k = 0; k < K; k++)
                {
                    int ni = nb[i * K + k];
                    if (ni >= 0 && ni != i && cd.mapped[ni])
                    {
                        sum += exposure[ni];
                        cnt++;
                    }
                }
                blurred[i] = sum / cnt;
            }
            exposure = blurred;
        }
        float stride = Mathf.Max(1, cd.stride);
        // With the defaults of 6 passes, stride 1 and a 1.5-texel band, the radius is √6 ≈ 2.449
        // and the width is 4·1.5/(π·2.449) ≈ 0.78, inside the 0.01–1 clamp.
        float footprintRadius = Mathf.Max(1f, Mathf.Sqrt(expPasses) * stride);
        float bandTexels = Mathf.Max(1f, crestBandTexels);
        float exposureWidth = Mathf.Clamp(4f * bandTexels / (Mathf.PI * footprintRadius), 0.01f, 1f);

        // R = spread, G = crest, B = exposure; A marks mapped texels.
        Color[] color = new Color[size];
        for (int i = 0; i < size; i++)
        {
            if (!cd.mapped[i])
            {
                color[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            // 90° maps to 1 in R and G; larger bends saturate.
            float r = Mathf.Clamp01(spread[i] / FullScaleDegrees);
            float g = Mathf.Clamp01(crest[i] / FullScaleDegrees);
            // With the default width of about 0.78, B reaches 1 once the blurred exposure reaches
            // about 2.34.
            float b = Mathf.Clamp01(exposure[i] / exposureWidth / ExposureFullScale);
            color[i] = new Color(r, g, b, 1f);
        }

        // Fill unmapped (UV-seam gap) texels so nothing leaks through gaps.
        if (seamPadPixels > 0)
        {
            EnsureSeamDilator();
            // The mask is passed as a copy, so the curvature data's own mapped array is never
            // changed through this call.
            bool[] mappedForDilation = (bool[])cd.mapped.Clone();
            AOSeamDilator.Dilate(color, mappedForDilation, res, res, seamPadPixels, true);
        }

        // The previous texture is destroyed only after all validation has passed, immediately
        // before it is replaced.
        if (cache.TryGetValue(pm, out MapData old) && old != null && old.texture != null)
        {
            Destroy(old.texture);
        }

        // Mipmapped RGBA32; Apply(true) rebuilds the mip chain from the new pixels, and clamped
        // wrapping keeps edge samples from pulling in the opposite border.
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.SetPixels(color);
        tex.Apply(true);

        var data = new MapData();
        data.texture = tex;
        data.resolution = res;
        data.signature = curvatureBaker.SettingsSignature();
        data.settingsHash = SettingsHash();
        cache[pm] = data;
    }

    // Stamps convex crease edges from the cached edge table of this submesh into
    // `crest` (max), skipping edges below the noise floor.
    private void StampCrestFromTopology(PaintManager pm, int res, float[] crest)
    {
        // Returns early, leaving crest unchanged, if no posed mesh, edge cache or band table is
        // available.
        Mesh pm_mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (pm_mesh == null) return;
        EnsureConvexEdgeCache();
        if (convexEdgeCache == null) return;
        ConvexEdgeTable tbl = convexEdgeCache.GetTable(pm_mesh);
        if (tbl == null || tbl.bands == null) return;

        // Clamps the manager's submesh index into the mesh's valid range before it is compared
        // with each band's submesh.
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, pm_mesh.subMeshCount - 1));
        // Stamping accepts a band as narrow as 0.5 texels, whereas the exposure width calculation
        // floors the same setting at 1.
        float band = Mathf.Max(0.5f, crestBandTexels);
        for (int b = 0; b < tbl.bands.Length; b++)
        {
            var bb = tbl.bands[b];
            // Only bands on this submesh whose deviation reaches the noise floor are stamped, and
            // the deviation is written directly as a crest value in degrees.
            if (bb.submesh != subMesh || bb.deviation < noiseFloorDegrees) continue;
            StampSegment(crest, res, bb.uvA, bb.uvB, band, bb.deviation);
        }
    }

    /// <summary>
    /// Converts the UV endpoints to texel space and samples the segment every half texel, so a
    /// segment 3 texels long gives 6 steps and 7 samples. Each sample writes its value, by max,
    /// into every texel whose center lies within bandTexels of it, and pad sets the square of
    /// candidate texels checked around the sample.
    /// </summary>
    private static void StampSegment(float[] field, int res, Vector2 uvA, Vector2 uvB, float bandTexels, float value)
    {
        Vector2 a = uvA * res;
        Vector2 b = uvB * res;
        int pad = Mathf.CeilToInt(bandTexels) + 1;
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) * 2f));
        for (int s = 0; s <= steps; s++)
        {
            Vector2 c = Vector2.Lerp(a, b, s / (float)steps);
            // Texel centers sit at index+0.5, so subtracting 0.5 before rounding picks the texel
            // whose center is nearest the sample.
            int icx = Mathf.RoundToInt(c.x - 0.5f);
            int icy = Mathf.RoundToInt(c.y - 0.5f);
            // Round footprint of radius bandTexels around each sample point.
            for (int dy = -pad; dy <= pad; dy++)
            {
                int y = icy + dy;
                if (y < 0 || y >= res) continue;
                for (int dx = -pad; dx <= pad; dx++)
                {
                    int x = icx + dx;
                    if (x < 0 || x >= res) continue;
                    if (Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c) > bandTexels) continue;
                    int idx = y * res + x;
                    if (value > field[idx]) field[idx] = value;
                }
            }
        }
    }

    /// <summary>
    /// Looks first on this object, then anywhere in the scene, and only then adds a new cache wired
    /// to this component's paint engine.
    /// </summary>
    private void EnsureConvexEdgeCache()
    {
        if (convexEdgeCache != null) return;
        convexEdgeCache = GetComponent<ConvexEdgeCache>();
        if (convexEdgeCache == null) convexEdgeCache = FindObjectOfType<ConvexEdgeCache>();
        if (convexEdgeCache == null)
        {
            convexEdgeCache = gameObject.AddComponent<ConvexEdgeCache>();
            convexEdgeCache.paintEngine = paintEngine;
        }
    }

    /// <summary>
    /// Uses the same lookup order as the edge cache: this object, then the scene, then a newly
    /// added component.
    /// </summary>
    private void EnsureSeamDilator()
    {
        if (seamDilator != null) return;
        seamDilator = GetComponent<AOSeamDilator>();
        if (seamDilator == null) seamDilator = FindObjectOfType<AOSeamDilator>();
        if (seamDilator == null) seamDilator = gameObject.AddComponent<AOSeamDilator>();
    }
}
