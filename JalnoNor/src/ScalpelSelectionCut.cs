using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// The read side of Cut Selected: read the baked selection once per part,
/// at the part's own resolution, and mark the triangles of a mesh edit
/// whose UVs fall inside the covered region of their part.
///
/// A part says where it is through PaintManager (ObjectForPainting +
/// SubMesh). A part is skipped when it is not initialized, its paint is
/// blocked, or its layer hides it.
/// </summary>
public class ScalpelSelectionCut : MonoBehaviour
{
    public SelectionMask mask;
    public int lastPartsRead;
    public int lastPartsWithCoverage;
    public int lastMarked;
    public int lastSampled;
    public float lastReadMs;

    /// <summary>
    /// Finds a SelectionMask once, including inactive objects, and keeps it; later calls reuse the
    /// cached one.
    /// </summary>
    public bool Resolve()
    {
        if (mask == null) mask = FindObjectOfType<SelectionMask>(true);
        return mask != null;
    }

    public bool HasSelection()
    {
        return Resolve() && mask.HasSelection;
    }

    // Per-part coverage, in paint manager order. Built by Read(), consumed
    // by CoveredObjects/MarkFor.
    readonly List<byte[]> coverage = new List<byte[]>();
    /// <summary>
    /// Pixel width per part, parallel to coverage and pms; 0 where the part was not read.
    /// </summary>
    readonly List<int> sizes = new List<int>();
    /// <summary>
    /// One entry per active paint manager, even skipped ones, so index i lines up with insideRTs[i]
    /// and with the positional layer index.
    /// </summary>
    readonly List<PaintManager> pms = new List<PaintManager>();

    /// <summary>
    /// The objects whose parts were covered by the last Read(), in paint
    /// order, each listed once.
    /// </summary>
    public List<GameObject> CoveredObjects()
    {
        var list = new List<GameObject>();
        for (int i = 0; i < pms.Count; i++)
        {
            // A null map means the part was skipped, failed to read, or had no covered texel at
            // all.
            if (coverage[i] == null || pms[i] == null) continue;
            GameObject go = pms[i].ObjectForPainting;
            if (go != null && !list.Contains(go)) list.Add(go);
        }
        return list;
    }

    /// <summary>
    /// Read the selection: one map per part, at each part's own pixel size.
    /// why explains a false.
    /// </summary>
    public bool Read(out string why)
    {
        // All per-read state is cleared before any early return, so a failed Read never leaves the
        // last read's coverage behind.
        why = "";
        float t0 = Time.realtimeSinceStartup;
        coverage.Clear();
        sizes.Clear();
        pms.Clear();
        lastPartsRead = 0;
        lastPartsWithCoverage = 0;
        if (!Resolve())
        {
            why = "the selection system is not wired in this build";
            return false;
        }
        if (!mask.HasSelection)
        {
            why = "there is no selection - make one with a Select tool first";
            return false;
        }
        PaintEngine engine = mask.paintEngine;
        if (engine == null) engine = FindObjectOfType<PaintEngine>(true);
        if (engine == null || engine.activePaintManagers == null
            || engine.activePaintManagers.Count == 0)
        {
            why = "no model is ready";
            return false;
        }
        // Rebakes only when the mask changed or was never baked; the bake can still fail, which
        // the next check catches.
        if (mask.dirty || !mask.baked) mask.Bake();
        if (!mask.baked || mask.insideRTs.Count == 0)
        {
            why = "the selection could not be read right now - try again in a moment";
            return false;
        }
        LayerManager lm = mask.layerManager;
        for (int pi = 0; pi < engine.activePaintManagers.Count; pi++)
        {
            PaintManager pm = engine.activePaintManagers[pi];
            pms.Add(pm);
            byte[] cov = null;
            int sz = 0;
            // A part beyond the baked render textures gets no map but still takes its slot in the
            // lists.
            RenderTexture rt = pi < mask.insideRTs.Count ? mask.insideRTs[pi] : null;
            // A part its layer hides is left out, not read.
            if (pm != null && pm.Initialized && rt != null
                && !engine.IsSubmeshPaintBlocked(pm)
                && (lm == null || !lm.IsPositionalSubmeshHidden(pi)))
            {
                // Synchronous grab: a selection read happens once per cut.
                AsyncGPUReadbackRequest req =
                    AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, null);
                // Blocks until the GPU copy lands, so the data can be read in the same frame.
                req.WaitForCompletion();
                if (!req.hasError)
                {
                    NativeArray<Color32> data = req.GetData<Color32>(0);
                    // Width alone is stored: Inside treats the map as square, size by size.
                    sz = rt.width;
                    cov = new byte[data.Length];
                    bool any = false;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Only alpha carries coverage; colour channels are ignored.
                        cov[i] = data[i].a;
                        if (cov[i] != 0) any = true;
                    }
                    lastPartsRead++;
                    if (any) lastPartsWithCoverage++;
                    else cov = null;
                }
            }
            // Added for every part, read or not, to keep the lists in step with pms.
            coverage.Add(cov);
            sizes.Add(sz);
        }
        lastReadMs = (Time.realtimeSinceStartup - t0) * 1000f;
        if (lastPartsWithCoverage == 0)
        {
            why = "the selection does not cover any part you can see and edit"
                + " (hidden and locked parts are left alone)";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Minimum alpha, as a fraction of full, for a texel to count as covered.
    /// </summary>
    public float insideCutoff = 0.5f;

    /// <summary>
    /// How many of the four probes (centroid plus one toward each vertex)
    /// must land on covered texels for a triangle to be marked.
    /// </summary>
    public int minInsideSamples = 2;
    public string lastReport = "";

    public List<int> MarkFor(DecimateMeshEdit edit, GameObject go)
    {
        lastMarked = 0;
        lastSampled = 0;
        if (edit == null || edit.uv == null || go == null) return null;
        // One coverage map per sub-mesh of the edit.
        int nsub = Mathf.Max(1, edit.subCount);
        byte[][] subs = new byte[nsub][];
        int[] subSizes = new int[nsub];
        bool any = false;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || coverage[i] == null || pm.ObjectForPainting != go)
                continue;
            int ps = pm.SubMesh;
            // A part whose SubMesh falls outside the edit's sub-mesh range is ignored; if two
            // parts share a SubMesh on this object, the later one wins.
            if (ps < 0 || ps >= nsub) continue;
            subs[ps] = coverage[i];
            subSizes[ps] = sizes[i];
            any = true;
        }
        if (!any) return null;
        var marked = new List<int>();
        for (int i = 0; i < edit.triCount; i++)
        {
            if (edit.dead[i]) continue;
            int ti = edit.triSub != null ? edit.triSub[i] : 0;
            if (ti < 0 || ti >= nsub || subs[ti] == null) continue;
            int a = edit.triCorner[i * 3];
            int b = edit.triCorner[i * 3 + 1];
            int c = edit.triCorner[i * 3 + 2];
            // Triangles whose corners lie past the UV array are skipped rather than marked.
            if (a >= edit.uv.Length || b >= edit.uv.Length || c >= edit.uv.Length) continue;
            Vector2 ua = edit.uv[a], ub = edit.uv[b], uc = edit.uv[c];
            Vector2 ctr = (ua + ub + uc) / 3f;
            byte[] cov = subs[ti];
            int size = subSizes[ti];
            int hits = 0;
            if (Inside(cov, size, ctr)) hits++;
            // Four-sample grade: the centroid, and one probe two thirds of
            // the way from it toward each vertex.
            if (Inside(cov, size, Vector2.Lerp(ctr, ua, 0.667f))) hits++;
            if (Inside(cov, size, Vector2.Lerp(ctr, ub, 0.667f))) hits++;
            if (Inside(cov, size, Vector2.Lerp(ctr, uc, 0.667f))) hits++;
            lastSampled++;
            if (hits >= minInsideSamples)
                marked.Add(i);
        }
        lastMarked = marked.Count;
        lastReport = "[ScalpelSelection] obj=" + go.name + " sampled=" + lastSampled
            + " marked=" + lastMarked + " partsRead=" + lastPartsRead
            + " partsCovered=" + lastPartsWithCoverage
            + " readMs=" + lastReadMs.ToString("F0");
        Debug.Log(lastReport);
        // Null, not an empty list, when nothing is marked, matching the other refusals above.
        return marked.Count > 0 ? marked : null;
    }

    bool Inside(byte[] cov, int size, Vector2 uv)
    {
        if (cov == null || size <= 0) return false;
        // UVs wrap: only the fractional part is used, so 1.25 and -0.75 both sample at 0.25.
        float seg = uv.x - Mathf.Floor(uv.x);
        float st = uv.y - Mathf.Floor(uv.y);
        // Example: u=0.999 at size 512 gives 511; the clamp keeps u exactly at the edge in range.
        int x = Mathf.Clamp((int)(seg * size), 0, size - 1);
        int y = Mathf.Clamp((int)(st * size), 0, size - 1);
        int ix = y * size + x;
        if (ix < 0 || ix >= cov.Length) return false;
        // With the default cutoff 0.5, the threshold is 127, so alpha 127 or more counts as
        // covered.
        return cov[ix] >= (byte)(insideCutoff * 255f);
    }

    public void Release()
    {
        coverage.Clear();
        sizes.Clear();
        pms.Clear();
    }
}
