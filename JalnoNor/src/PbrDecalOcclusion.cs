using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Depth gate for reusable PBR stamps: stamps may not bleed through holes or cross onto
/// parts of the model that fold back near each other. For each stamp the paintable parts
/// are rendered from the decal's ortho basis into a half-float depth map; the PBR bake
/// shader then compares each fragment's own depth against it - within tolerance the
/// fragment is the nearest surface and is painted, otherwise it is hidden.
/// Maps are rebuilt whenever the placement changes and are dropped when not used in a frame.
/// </summary>
public class PbrDecalOcclusion : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    /// <summary>True = depth gating on.</summary>
    public bool occlusionOn = true;
    /// <summary>Shorter side of the depth map, pixels, clamped 64..4096.</summary>
    public int resolution = 1024;
    /// <summary>Tolerance = at least this many pixels of the map (covers baker/depth rounding).</summary>
    public float tolerancePixels = 3f;
    /// <summary>Tolerance additionally scales with depth extent times this fraction.</summary>
    public float toleranceBandFraction = 0.02f;
    /// <summary>Number of depth maps alive (UI readout).</summary>
    public int cached;

    private class Entry
    {
        public RenderTexture rt;
        /// <summary>
        /// Compared against Time.frameCount, so a map is reused only within the frame it was built
        /// in.
        /// </summary>
        public int frame;                 // Time.frameCount when filled
        public Vector3 origin, right, up, forward;
        public float halfW, halfH, depth;
    }

    /// <summary>
    /// One entry per decal data. A new placement of the same decal replaces its map instead of
    /// adding a second one.
    /// </summary>
    private readonly Dictionary<PbrDecalData, Entry> cache = new Dictionary<PbrDecalData, Entry>();
    private readonly List<PbrDecalData> drop = new List<PbrDecalData>();
    private Material depthMat;

    private bool EnsureMaterial()
    {
        if (depthMat != null) return true;
        Shader sh = Resources.Load<Shader>("Shaders/PbrDecalOccDepth");
        if (sh == null) sh = Shader.Find("Hidden/SMP/PbrDecalOccDepth");
        if (sh == null)
        {
            Debug.LogError("[PbrDecal] Shader Hidden/SMP/PbrDecalOccDepth not found (Assets/Resources/Shaders/PbrDecalOccDepth.shader).");
            return false;
        }
        depthMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>The depth map for this frame's placement: fills (or reuses) the stamp's
    /// map; null when disabled or unavailable. Valid until LateUpdate, so the bake that samples
    /// it must run in the same frame.</summary>
    public RenderTexture MapFor(PbrDecalBaker.Frame f)
    {
        if (!occlusionOn || f == null || f.data == null) return null;
        // The lookups run only while the references are null, so a found component is cached after
        // the first call.
        if (paintEngine == null) paintEngine = Object.FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = Object.FindObjectOfType<LayerManager>(true);
        if (paintEngine == null || !EnsureMaterial()) return null;

        Entry e;
        // Exact float equality is intended: any movement at all must rebuild the map.
        if (cache.TryGetValue(f.data, out e) && e.rt != null && e.frame == Time.frameCount
            && e.origin == f.origin && e.right == f.right && e.up == f.up && e.forward == f.forward
            && e.halfW == f.halfW && e.halfH == f.halfH && e.depth == f.depth)
            return e.rt;                  // same frame, same placement: reuse

        // The old temporary texture is released before a new one is requested, so each decal holds
        // at most one.
        if (e != null && e.rt != null) RenderTexture.ReleaseTemporary(e.rt);
        int shorter = Mathf.Clamp(resolution, 64, 4096);
        float ratio = f.halfW / Mathf.Max(1e-7f, f.halfH);
        // The shorter side gets the resolution and the longer side follows the aspect. For
        // example, 1024 at halfW/halfH = 2 gives 1024x512. The 64 floor protects extreme ratios.
        int w = ratio >= 1f ? shorter : Mathf.Max(64, Mathf.RoundToInt(shorter * ratio));
        int h = ratio >= 1f ? Mathf.Max(64, Mathf.RoundToInt(shorter / ratio)) : shorter;
        RenderTexture rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf, 0)
        {
            sRGB = false, useMipMap = false, autoGenerateMips = false, msaaSamples = 1
        });
        // Point filtering keeps depth samples unblended, so an edge texel never averages a near
        // surface with the far clear value.
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;

        depthMat.SetVector("_Origin", f.origin);
        depthMat.SetVector("_Right", f.right);
        depthMat.SetVector("_Up", f.up);
        depthMat.SetVector("_Forward", f.forward);
        depthMat.SetVector("_HalfSize", new Vector4(f.halfW, f.halfH, 0f, 0f));
        depthMat.SetFloat("_Depth", f.depth);

        // The previous target is saved and restored so the active render target survives this
        // call.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Only the colour buffer is cleared, and the depth texture has no depth buffer (the
        // descriptor asks for 0 bits). Overlap resolution is left to the shader.
        GL.Clear(false, true, Color.white);   // far plane: 1 = nothing
        int drawn = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager p = paintEngine.activePaintManagers[i];
            if (p == null) continue;
            // Hidden-state lookups use the manager's list index, so that list and the layer
            // manager's submesh order must line up.
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            Renderer r = p.gameObject.GetComponent<Renderer>();
            if (r != null && (!r.enabled || !r.bounds.Intersects(f.bounds))) continue; // off or far from stamp
            Mesh bm = PaintEngine.GetPaintManagerPosedMesh(p);
            if (bm == null) continue;
            // The submesh index is clamped into the posed mesh's range; with zero submeshes it
            // becomes 0.
            int sub = Mathf.Clamp(p.SubMesh, 0, Mathf.Max(0, bm.subMeshCount - 1));
            depthMat.SetPass(0);
            Graphics.DrawMeshNow(bm, p.gameObject.transform.localToWorldMatrix, sub);
            drawn++;
        }
        RenderTexture.active = prev;
        lastPartsDrawn = drawn;
        mapsBuilt++;

        if (e == null)
        {
            e = new Entry();
            cache[f.data] = e;
        }
        e.rt = rt;
        e.frame = Time.frameCount;
        e.origin = f.origin;
        e.right = f.right;
        e.up = f.up;
        e.forward = f.forward;
        e.halfW = f.halfW;
        e.halfH = f.halfH;
        e.depth = f.depth;
        cached = cache.Count;
        return rt;
    }

    /// <summary>Number of depth maps built so far.</summary>
    public int mapsBuilt;
    /// <summary>Number of parts drawn into the last depth map.</summary>
    public int lastPartsDrawn;

    /// <summary>Sets _OccOn/_OccTex/_OccInfo on a bake material (this frame's render only).</summary>
    public void Apply(Material bakeMat, PbrDecalBaker.Frame f)
    {
        if (bakeMat == null) return;
        RenderTexture rt = MapFor(f);
        bakeMat.SetFloat("_OccOn", rt != null ? 1f : 0f);
        bakeMat.SetTexture("_OccTex", rt != null ? (Texture)rt : Texture2D.whiteTexture);
        if (rt == null) return;
        // One texel in map units (extent / map resolution, worst axis).
        float texel = Mathf.Max(2f * f.halfW / rt.width, 2f * f.halfH / rt.height);
        bakeMat.SetVector("_OccInfo", new Vector4(
            texel * Mathf.Max(0f, tolerancePixels),
            Mathf.Max(0f, toleranceBandFraction) * 2f * f.depth, 0f, 0f));
    }

    private void LateUpdate()
    {
        // Runs after all bakes in the frame, so maps served by MapFor earlier in this frame
        // survive it.
        if (cache.Count == 0) return;
        drop.Clear();
        foreach (KeyValuePair<PbrDecalData, Entry> kv in cache)
        {
            // Entries not refreshed this frame are stale.
            if (kv.Value == null || kv.Value.frame != Time.frameCount) drop.Add(kv.Key);
        }
        // Removal happens in a second pass because the dictionary cannot change while it is being
        // enumerated.
        for (int i = 0; i < drop.Count; i++)
        {
            Entry e;
            if (cache.TryGetValue(drop[i], out e))
            {
                if (e != null && e.rt != null) RenderTexture.ReleaseTemporary(e.rt);
                cache.Remove(drop[i]);
            }
        }
        cached = cache.Count;
    }

    private void OnDestroy()
    {
        // Temporary textures are released here; otherwise they would stay in Unity's temporary
        // pool after the component is gone.
        foreach (KeyValuePair<PbrDecalData, Entry> kv in cache)
        {
            if (kv.Value != null && kv.Value.rt != null) RenderTexture.ReleaseTemporary(kv.Value.rt);
        }
        cache.Clear();
        if (depthMat != null) Object.Destroy(depthMat);
    }
}
