/*
 * Bakes and caches a crevice map for each shown paint part, then uses the maps to paint dirt into
 * each part's active layer. Each run of BakeNextPendingCavityRoutine picks the first stale part.
 * It rasterizes the part's texels, traces occlusion rays through BakeRayBatch and shapes the
 * result into a texture. The colliders set up by the first trace stay in place until
 * EndCavityBatch. BakeDirtAll then combines each cached map with optional normal-map crevices,
 * grunge noise and a triplanar stamp. Cache entries are keyed by PaintManager and go stale when
 * the mesh, resolution, reach or angle limit change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Dirt: a crevice map per paint part, and the settings the Dirt brush and Dirt All share.
/// The crevice map is built in two passes, one part at a time: a trace (hemisphere rays from every
/// texel within reachFraction of the model's size; the share of rays that hit is the occlusion)
/// and a reshape (edges bending outward by more than convexAngleLimit get none). The map is
/// redone when the mesh, the reach or the edge cutoff change. Also the grunge noise the mask
/// generators use: four octaves of smooth 3D value noise, in 0..1.
/// </summary>
public class DirtBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;
    public MaskGenColliders colliders;
    public BakeRayBatch rayBatch;
    public DirtNormalCrevices normalCrevices;

    [Range(0f, 1f)] public float amount = 0.8f;
    [Tooltip("Dig: the crevice value is raised to this power, so higher keeps only the deepest seams.")]
    public float tightness = 1.6f;
    [Tooltip("How far into a crevice the dirt reaches, as a share of the model's size.")]
    [Range(0f, 1f)] public float reachFraction = 0.15f;
    [Tooltip("Edges whose outside angle is above this (180 is flat) take no dirt.")]
    public float convexAngleLimit = 185f;
    public Color dirtColor = new Color(0.23f, 0.18f, 0.12f, 1f);
    [Tooltip("Patchiness: 0 is even dirt, 1 is all patches.")]
    [Range(0f, 1f)] public float grunge = 0.5f;
    [Tooltip("Blob size: 0 is fine grain, 1 is large blobs.")]
    [Range(0f, 1f)] public float grainScale = 0.5f;
    public float triplanarBlendSharpness = 4f;

    public bool stampFillOn;
    public Texture stampFillTexture;
    public Color stampFillTint = Color.white;
    public float stampFillTileSize = 1f;
    public Vector2 stampFillOffset;
    public float stampFillAngle;

    /// <summary>
    /// Values below 16 are raised to 16 when tracing; the crevice map is square at that size.
    /// </summary>
    public int cavityResolution = 512;
    public int raysPerTexel = 24;

    /// <summary>
    /// One cache entry per part: per-texel mapped flag, world position and normal from
    /// rasterization, the traced occlusion, and the reach and angle limit they were made with (-1
    /// until set), which NeedsTrace and NeedsShape compare against.
    /// </summary>
    private class Cavity
    {
        public Mesh mesh;
        public int res;
        public bool[] mapped;
        public Vector3[] pos;
        public Vector3[] nrm;
        public float[] occlusion;
        public float tracedReach = -1f;
        public float shapedLimit = -1f;
        public Texture2D tex;
    }

    private readonly Dictionary<PaintManager, Cavity> cavities = new Dictionary<PaintManager, Cavity>();
    /// <summary>
    /// True while the colliders from the first trace of a batch are in place; EndCavityBatch resets
    /// it.
    /// </summary>
    private bool collidersUp;

    /// <summary>Noise lattice periods per unit for the current grain scale: 48 at the finest, 3 at the largest.</summary>
    public float GrainFrequency()
    {
        // grainScale 0.5 gives 25.5; BakeDirtAll divides this by the model size, so a model 2
        // units across gets 12.75 periods per unit.
        return Mathf.Lerp(48f, 3f, Mathf.Clamp01(grainScale));
    }

    /// <summary>The part's crevice map (R = crevice 0..1, A = mapped), or null before it is computed.</summary>
    public Texture2D GetCavityTexture(PaintManager pm)
    {
        return pm != null && cavities.TryGetValue(pm, out Cavity c) ? c.tex : null;
    }

    public int PendingCavityCount()
    {
        int n = 0;
        // A part counts once even when it needs both a trace and a reshape.
        foreach (PaintManager pm in Parts()) if (NeedsTrace(pm) || NeedsShape(pm)) n++;
        return n;
    }

    public int PendingTraceCount()
    {
        int n = 0;
        foreach (PaintManager pm in Parts()) if (NeedsTrace(pm)) n++;
        return n;
    }

    /// <summary>Ends a run of cavity bakes: the colliders added for tracing are removed.</summary>
    public void EndCavityBatch()
    {
        if (colliders != null) colliders.Cleanup();
        collidersUp = false;
    }

    /// <summary>
    /// Works on the first part that needs it: a trace (with progress 0..1, stopping when canceled
    /// says so) and then a reshape. didWork reports whether anything was done.
    /// </summary>
    public IEnumerator BakeNextPendingCavityRoutine(Action<float> progress, Func<bool> canceled, Action<bool> didWork)
    {
        PaintManager target = null;
        foreach (PaintManager pm in Parts())
        {
            // Parts are taken in paint manager order, with hidden ones already skipped by Parts.
            if (NeedsTrace(pm) || NeedsShape(pm)) { target = pm; break; }
        }
        if (target == null || !EnsureHelpers())
        {
            if (didWork != null) didWork(false);
            yield break;
        }
        if (NeedsTrace(target))
        {
            bool traced = false;
            yield return Trace(target, progress, canceled, ok => traced = ok);
            // A canceled or failed trace leaves the old cache entry in place and reports no work,
            // so the part stays pending.
            if (!traced)
            {
                if (didWork != null) didWork(false);
                yield break;
            }
        }
        // Also reached when only the angle limit changed; the cached occlusion is then reshaped
        // without retracing.
        Shape(target);
        if (didWork != null) didWork(true);
    }

    /// <summary>Dirt over every crevice of every shown part, into each part's active layer.</summary>
    public bool BakeDirtAll()
    {
        if (paintEngine == null || layerManager == null) return false;
        Texture2D stamp = stampFillOn ? stampFillTexture as Texture2D : null;
        Color[] stampPx = null;
        if (stamp != null)
        {
            // GetPixels throws on textures that are not readable, and in that case plain dirtColor
            // is used.
            try { stampPx = stamp.GetPixels(); } catch (UnityException) { stampPx = null; }
        }
        float freq = GrainFrequency() / Mathf.Max(1e-4f, ModelSize());
        bool any = false;
        foreach (PaintManager pm in Parts())
        {
            // Parts whose crevice map has not been baked yet are skipped.
            if (!cavities.TryGetValue(pm, out Cavity c) || c.tex == null) continue;
            RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
            if (rt == null) continue;
            Color[] crev = normalCrevices != null ? normalCrevices.ReadCrevices(pm, c.res) : null;
            Color[] px = EdgeAngleBaker.ReadLayer(rt);
            int w = rt.width, h = rt.height;
            Color[] cav = c.tex.GetPixels();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each layer texel maps down to a crevice texel: a 2048-wide layer over a 512
                    // map sends x = 1000 to 250.
                    int cx = Mathf.Min(c.res - 1, x * c.res / w), cy = Mathf.Min(c.res - 1, y * c.res / h);
                    int k = cy * c.res + cx;
                    if (!c.mapped[k]) continue;
                    float v = cav[k].r;
                    // Crevices read from the normal map at the same resolution can only deepen the
                    // traced value.
                    if (crev != null) v = Mathf.Max(v, crev[k].r);
                    float noise = GrungeNoise(c.pos[k] * freq);
                    // Worked example: amount 0.8, crevice 0.5 and tightness 1.6 give 0.8 × 0.33 =
                    // 0.264; noise 0.6 maps to 0.85, and grunge 0.5 blends that to 0.925, so alpha
                    // is about 0.244. Tightness is held at least 0.05.
                    float a = Mathf.Clamp01(amount * Mathf.Pow(v, Mathf.Max(0.05f, tightness)) * Mathf.Lerp(1f, Mathf.Clamp01(noise * 2f - 0.35f), grunge));
                    if (a <= 0f) continue;
                    Color col = stampPx != null ? StampAt(stamp, stampPx, c.pos[k], c.nrm[k]) : dirtColor;
                    // The stamp colour's own alpha scales the blend as well.
                    EdgeAngleBaker.Blend(ref px[y * w + x], col, a * col.a);
                }
            }
            EdgeAngleBaker.WriteLayer(rt, px);
            any = true;
        }
        // Layers are re-rendered only when at least one was written.
        if (any) layerManager.RenderAll();
        return any;
    }

    public static float GrungeNoise(Vector3 p)
    {
        // Octave amplitudes 1, 0.5, 0.25 and 0.125 sum to 1.875; dividing by that keeps the result
        // in the 0..1 range of a single octave.
        float sum = 0f, norm = 0f, amp = 1f;
        for (int o = 0; o < 4; o++)
        {
            sum += ValueNoise(p) * amp;
            norm += amp;
            amp *= 0.5f;
            // Each octave about doubles the frequency and shifts the lattice, so the octaves do
            // not line up at the origin.
            p = p * 2.03f + new Vector3(17.1f, 9.7f, 3.3f);
        }
        return sum / norm;
    }

    private IEnumerable<PaintManager> Parts()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (paintEngine == null) yield break;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || pm.ObjectForPainting == null) continue;
            // Hidden parts are looked up by i, the position among active paint managers.
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            yield return pm;
        }
    }

    private bool NeedsTrace(PaintManager pm)
    {
        if (!cavities.TryGetValue(pm, out Cavity c)) return true;
        // Reach depends on the size of all shown parts, so showing or hiding a part can also force
        // a retrace.
        return c.mesh != PaintEngine.GetPaintManagerMesh(pm) || c.res != Mathf.Max(16, cavityResolution)
            || !Mathf.Approximately(c.tracedReach, Reach());
    }

    private bool NeedsShape(PaintManager pm)
    {
        return !cavities.TryGetValue(pm, out Cavity c) || c.tex == null || !Mathf.Approximately(c.shapedLimit, convexAngleLimit);
    }

    private bool EnsureHelpers()
    {
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>();
        // Missing helpers are taken from this GameObject, or added to it.
        if (rasterizer == null) rasterizer = GetComponent<MeshBakeRasterizer>() ?? gameObject.AddComponent<MeshBakeRasterizer>();
        if (colliders == null) colliders = GetComponent<MaskGenColliders>() ?? gameObject.AddComponent<MaskGenColliders>();
        if (rayBatch == null) rayBatch = GetComponent<BakeRayBatch>() ?? gameObject.AddComponent<BakeRayBatch>();
        return paintEngine != null;
    }

    private float ModelSize()
    {
        bool any = false;
        Bounds b = new Bounds();
        foreach (PaintManager pm in Parts())
        {
            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r == null) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        // Uses the diagonal of the combined renderer bounds; with no renderers the size is 1.
        return any ? Mathf.Max(1e-4f, b.size.magnitude) : 1f;
    }

    private float Reach()
    {
        return Mathf.Max(1e-5f, reachFraction * ModelSize());
    }

    private IEnumerator Trace(PaintManager pm, Action<float> progress, Func<bool> canceled, Action<bool> done)
    {
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        int res = Mathf.Max(16, cavityResolution);
        rasterizer.resolution = res;
        if (mesh == null || !rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, pm.SubMesh))
        {
            // When the mesh cannot be rasterized, an all-unmapped entry is stored with the current
            // reach, so the part stops needing a trace and Shape produces a blank map.
            cavities[pm] = new Cavity { mesh = mesh, res = res, mapped = new bool[res * res], pos = new Vector3[res * res], nrm = new Vector3[res * res],
                occlusion = new float[res * res], tracedReach = Reach() };
            done(true);
            yield break;
        }
        if (!collidersUp)
        {
            // Colliders are set up once per batch from the root of the first traced part's
            // hierarchy.
            Transform root = pm.ObjectForPainting.transform.root;
            colliders.Setup(root.gameObject);
            collidersUp = true;
        }
        // The rasterizer's arrays are cloned so the cache keeps its own copies whatever the
        // rasterizer does next.
        Cavity c = new Cavity
        {
            mesh = mesh,
            res = res,
            mapped = (bool[])rasterizer.texelMapped.Clone(),
            pos = (Vector3[])rasterizer.texelWorldPos.Clone(),
            nrm = (Vector3[])rasterizer.texelWorldNormal.Clone(),
            occlusion = new float[res * res],
            tracedReach = Reach(),
        };
        List<int> texels = new List<int>();
        for (int i = 0; i < c.mapped.Length; i++) if (c.mapped[i]) texels.Add(i);
        // The ray count per texel is held to 4..256.
        int samples = Mathf.Clamp(raysPerTexel, 4, 256);
        Vector3[] dirs = HemisphereTracer.GenerateHemisphereSamples(samples);
        // Ray origins are lifted along the normal by 0.2% of the reach (0.0006 for a reach of
        // 0.3), so rays do not start inside their own surface.
        float reach = c.tracedReach, bias = reach * 0.002f;
        Quaternion[] frames = new Quaternion[texels.Count];
        // Rotates the up-facing hemisphere samples onto each texel's normal; this is computed once
        // per texel rather than once per ray.
        for (int i = 0; i < texels.Count; i++) frames[i] = Quaternion.FromToRotation(Vector3.up, c.nrm[texels[i]]);
        int[] hits = new int[texels.Count];
        bool stopped = false;
        yield return rayBatch.TraceRoutine((long)texels.Count * samples, reach, false, false,
            (int r, out Vector3 o, out Vector3 d) =>
            {
                // Rays are numbered texel-major: with 24 samples, ray 50 is texel 2, direction 2.
                int t = r / samples;
                Vector3 n = c.nrm[texels[t]];
                o = c.pos[texels[t]] + n * bias;
                d = frames[t] * dirs[r % samples];
            },
            (r, hit, dist) => { if (hit) hits[r / samples]++; },
            progress,
            () => stopped = canceled != null && canceled());
        // On cancel the new entry is dropped and the old one, with its texture, is kept.
        if (stopped)
        {
            done(false);
            yield break;
        }
        // Occlusion is the share of rays that hit within reach; 6 hits out of 24 gives 0.25.
        for (int i = 0; i < texels.Count; i++) c.occlusion[texels[i]] = hits[i] / (float)samples;
        // The replaced entry's texture is destroyed here; the new entry gets its texture in Shape.
        if (cavities.TryGetValue(pm, out Cavity old) && old.tex != null) Destroy(old.tex);
        cavities[pm] = c;
        done(true);
    }

    /// <summary>The crevice map from the occlusion, zeroed where neighbouring normals bend outward past the limit.</summary>
    private void Shape(PaintManager pm)
    {
        Cavity c = cavities[pm];
        int res = c.res;
        // Only the excess over 180 degrees matters: 185 gives cos 5°, about 0.996.
        float cosLimit = Mathf.Cos(Mathf.Clamp(convexAngleLimit - 180f, 0f, 180f) * Mathf.Deg2Rad);
        Color[] px = new Color[res * res];
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                int k = y * res + x;
                if (!c.mapped[k]) continue;
                float v = c.occlusion[k];
                // Outward ridges get no dirt even when rays found occlusion nearby.
                if (Convex(c, x, y, cosLimit)) v = 0f;
                px[k] = new Color(v, v, v, 1f);
            }
        }
        if (c.tex == null)
        {
            // Created linear, since the map holds data rather than colour.
            c.tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            c.tex.name = "DirtCavity";
            c.tex.wrapMode = TextureWrapMode.Clamp;
        }
        c.tex.SetPixels(px);
        c.tex.Apply(false);
        c.shapedLimit = convexAngleLimit;
    }

    /// <summary>True when a neighbour's normal turns away from this one, outward, by more than the limit.</summary>
    private static bool Convex(Cavity c, int x, int y, float cosLimit)
    {
        int res = c.res, k = y * res + x;
        Vector3 n = c.nrm[k], p = c.pos[k];
        for (int i = 0; i < 4; i++)
        {
            // Checks the four neighbours in turn: right, left, up and down.
            int nx = x + (i == 0 ? 1 : i == 1 ? -1 : 0), ny = y + (i == 2 ? 1 : i == 3 ? -1 : 0);
            if (nx < 0 || ny < 0 || nx >= res || ny >= res) continue;
            int j = ny * res + nx;
            if (!c.mapped[j]) continue;
            Vector3 dn = c.nrm[j] - n, dp = c.pos[j] - p;
            // A texel counts as convex when two things hold. The normals differ by more than the
            // limit, and they spread apart along the step to the neighbour (the change in normal
            // and the change in position have a positive dot product). This separates an outward
            // ridge from an inward crease.
            if (Vector3.Dot(n, c.nrm[j]) < cosLimit && Vector3.Dot(dn, dp) > 0f) return true;
        }
        return false;
    }

    private Color StampAt(Texture2D stamp, Color[] px, Vector3 p, Vector3 n)
    {
        float scale = 1f / Mathf.Max(1e-4f, stampFillTileSize);
        float s = Mathf.Sin(stampFillAngle * Mathf.Deg2Rad), co = Mathf.Cos(stampFillAngle * Mathf.Deg2Rad);
        // Triplanar weights: a normal of (0, 1, 0) puts all the weight on the XZ projection.
        Vector3 w = new Vector3(Mathf.Pow(Mathf.Abs(n.x), triplanarBlendSharpness), Mathf.Pow(Mathf.Abs(n.y), triplanarBlendSharpness),
            Mathf.Pow(Mathf.Abs(n.z), triplanarBlendSharpness));
        float sum = Mathf.Max(1e-5f, w.x + w.y + w.z);
        Color a = Sample(stamp, px, new Vector2(p.z, p.y), scale, s, co);
        Color b = Sample(stamp, px, new Vector2(p.x, p.z), scale, s, co);
        Color d = Sample(stamp, px, new Vector2(p.x, p.y), scale, s, co);
        Color col = (a * w.x + b * w.y + d * w.z) / sum;
        return col * stampFillTint;
    }

    private Color Sample(Texture2D t, Color[] px, Vector2 uv, float scale, float s, float c)
    {
        // Rotates the projected coordinates by stampFillAngle, scales them by one over the tile
        // size, then adds the offset.
        Vector2 r = new Vector2(uv.x * c - uv.y * s, uv.x * s + uv.y * c) * scale + stampFillOffset;
        // Takes the fractional part times the width, then a double modulo, so the index stays in
        // 0..width-1 even when rounding reaches the width.
        int x = ((Mathf.FloorToInt((r.x - Mathf.Floor(r.x)) * t.width) % t.width) + t.width) % t.width;
        int y = ((Mathf.FloorToInt((r.y - Mathf.Floor(r.y)) * t.height) % t.height) + t.height) % t.height;
        return px[y * t.width + x];
    }

    private void OnDestroy()
    {
        // The cached textures are created here, so they are destroyed with the component.
        foreach (Cavity c in cavities.Values) if (c.tex != null) Destroy(c.tex);
        cavities.Clear();
    }

    private static float ValueNoise(Vector3 p)
    {
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
        // Smoothed cell fractions: 0.25 becomes 0.15625.
        float fx = Smooth(p.x - x), fy = Smooth(p.y - y), fz = Smooth(p.z - z);
        float c00 = Mathf.Lerp(Lattice(x, y, z), Lattice(x + 1, y, z), fx);
        float c10 = Mathf.Lerp(Lattice(x, y + 1, z), Lattice(x + 1, y + 1, z), fx);
        float c01 = Mathf.Lerp(Lattice(x, y, z + 1), Lattice(x + 1, y, z + 1), fx);
        float c11 = Mathf.Lerp(Lattice(x, y + 1, z + 1), Lattice(x + 1, y + 1, z + 1), fx);
        return Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
    }

    private static float Smooth(float t)
    {
        // Smoothstep has zero slope at 0 and 1, so neighbouring cells join without creases.
        return t * t * (3f - 2f * t);
    }

    private static float Lattice(int x, int y, int z)
    {
        unchecked
        {
            // unchecked lets the multiplications wrap instead of throwing, so any integer cell
            // gets a hash.
            uint h = (uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u;
            h ^= h >> 13;
            h *= 0x5bd1e995u;
            h ^= h >> 15;
            // The low 24 bits are scaled to 0..1 inclusive.
            return (h & 0xFFFFFF) / 16777215f;
        }
    }
}
