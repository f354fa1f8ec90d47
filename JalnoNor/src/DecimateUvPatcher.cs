/*
 * Repaints rectangles of a mesh's paint layers so existing paint follows triangles whose UVs were
 * repacked. For each patch the writer finds the initialized paint manager for that object's
 * sub-mesh, turns the patch's per-texel source UVs into a remap texture, and blits every albedo
 * layer, and optionally every channel layer, through the remap material. Each written layer leaves
 * before and after rect copies in a DecimateUvPatchUndo, which ApplyUndo copies back later.
 * Touched managers and channels are collected as keys and recomposited once, after all writes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// One UV patch: a rectangle of canvas texels of one sub-mesh, repainted through a UV
/// remap so the paint follows its triangles through a repack.
/// </summary>
public class DecimateUvPatch
{
    public int sub;
    public int canvasW, canvasH;
    /// <summary>rect in PIXELS of the canvas texture</summary>
    public int x, y, w, h;
    /// <summary>source UV per rect texel; NaN = uncovered</summary>
    public float[] srcU, srcV;

    // diagnostics
    public int charts;
    public int faces;
    public int texels;
    public float scale;
}

/// <summary>
/// Rect before/after images for undo and redo of the layers written by a batch of UV patches.
/// </summary>
public class DecimateUvPatchUndo
{
    /// <summary>
    /// One written layer rect; before and after are separate render textures owned by the entry,
    /// holding only the rect, not the whole layer.
    /// </summary>
    public class Entry
    {
        public RenderTexture target;
        public RenderTexture before;
        public RenderTexture after;
        public int x, y, w, h;
        /// <summary>index of the paint manager in PaintEngine.activePaintManagers</summary>
        public int positional;
        /// <summary>true = paint manager layer; false = <see cref="channel"/> stack</summary>
        public bool albedo;
        public JalnoNor.PBR.PaintChannel channel;
    }

    public List<Entry> entries = new List<Entry>();

    /// <summary>
    /// Counts 8 bytes per texel per entry, the size of a four-channel half-float texel, over the
    /// rect only.
    /// </summary>
    public long Bytes()
    {
        long b = 0;
        for (int i = 0; i < entries.Count; i++)
            b += (long)entries[i].w * entries[i].h * 8; // RGBAHalf rects
        return b;
    }
}

/// <summary>
/// Paints a batch of <see cref="DecimateUvPatch"/>es into a mesh's paint layers:
/// per patch, copy each layer aside and render it back through a remap shader; the
/// touched paint managers and channels are recomposited afterwards.
/// </summary>
public class DecimateUvPatchWriter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;
    /// <summary>also repaint the channel layer stacks.</summary>
    public bool writeChannels = true;
    /// <summary>extra undo rect margin in texels around the patch rect.</summary>
    public int undoMarginPx = 1;

    /// <summary>diagnostics: last skip reason</summary>
    public string lastSkip = "";
    public int lastPatches, lastLayersWritten, lastTexels;
    public float lastMs;
    public long lastUndoBytes;

    Material material;

    /// <summary>
    /// The size comes from the first albedo layer when one exists; otherwise the engine's channel
    /// canvas size is used, and false means neither gave a positive size.
    /// </summary>
    public bool CanvasSize(MeshFilter mf, int sub, out int w, out int h)
    {
        w = 0; h = 0;
        var pm = ManagerFor(mf, sub);
        if (pm == null) return false;
        var rt = FirstLayer(pm);
        if (rt != null) { w = rt.width; h = rt.height; return true; }
        var cs = paintEngine.GetChannelCanvasSize(pm);
        w = cs.x; h = cs.y;
        return w > 0 && h > 0;
    }

    /// <summary>
    /// Returns null when nothing was written, so an empty batch never becomes an undo step. Patches
    /// whose sub-mesh has no paint manager are skipped, and lastSkip keeps only the latest reason.
    /// </summary>
    public DecimateUvPatchUndo Write(MeshFilter mf, List<DecimateUvPatch> patches)
    {
        lastPatches = 0; lastLayersWritten = 0; lastTexels = 0; lastMs = 0; lastUndoBytes = 0;
        lastSkip = "";
        if (mf == null || patches == null || patches.Count == 0) return null;
        if (!EnsureMaterial()) { lastSkip = "Hidden/SMP/DecimateUvRemap missing"; return null; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var undo = new DecimateUvPatchUndo();
        // Keys pack the manager's list index above the low byte; 255 in the low byte marks the
        // manager's own layers, and any other value is a channel, so each target is recomposited
        // once however many patches touch it.
        var recompose = new HashSet<long>();
        for (int p = 0; p < patches.Count; p++)
        {
            var patch = patches[p];
            var pm = ManagerFor(mf, patch.sub);
            if (pm == null) { lastSkip = "no paint on submesh " + patch.sub; continue; }
            int positional = paintEngine.activePaintManagers.IndexOf(pm);
            var remap = MakeRemap(patch);
            // The patch rect in normalized canvas units; for example x 256, w 128 on a 1024 canvas
            // gives 0.25 and 0.125, which WriteLayer rescales to each layer's own resolution.
            var rect = new Vector4(
                (float)patch.x / patch.canvasW, (float)patch.y / patch.canvasH,
                (float)patch.w / patch.canvasW, (float)patch.h / patch.canvasH);
            // The shared material is set once per patch; every WriteLayer call below relies on
            // these two values staying in place until the next patch.
            material.SetTexture("_Remap", remap);
            material.SetVector("_Rect", rect);
            var lc = pm.LayersController;
            var layers = lc != null ? lc.Layers : null;
            if (layers != null)
                for (int li = 0; li < layers.Count; li++)
                    if (WriteLayer(layers[li].RenderTexture, rect, undo, positional, albedo: true,
                        JalnoNor.PBR.PaintChannel.Albedo))
                        recompose.Add(((long)positional << 8) | 255);
            if (writeChannels && channelLayers != null)
                for (int ci = 0; ci < ChannelLayerManager.AllChannels.Length; ci++)
                {
                    var ch = ChannelLayerManager.AllChannels[ci];
                    if (!channelLayers.HasStack(positional, ch)) continue;
                    int n = channelLayers.GetLayerCount(positional, ch);
                    for (int li = 0; li < n; li++)
                        if (WriteLayer(channelLayers.GetLayerRenderTexture(positional, ch, li), rect, undo,
                            positional, albedo: false, ch))
                            recompose.Add(((long)positional << 8) | (int)ch);
                }
            // The remap is only needed for this patch's blits, so it is destroyed before the next
            // patch builds its own.
            UnityEngine.Object.Destroy(remap);
            ++lastPatches;
            lastTexels += patch.texels;
        }
        Recomposite(recompose);
        lastLayersWritten = undo.entries.Count;
        lastUndoBytes = undo.Bytes();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        return undo.entries.Count > 0 ? undo : null;
    }

    /// <summary>Rect restore + recomposite.</summary>
    public void ApplyUndo(DecimateUvPatchUndo undo, bool after)
    {
        if (undo == null) return;
        var recompose = new HashSet<long>();
        for (int i = 0; i < undo.entries.Count; i++)
        {
            // Undo walks the entries backwards so that, where rects of several patches overlap,
            // the earliest before image lands last and the layer returns to its state before the
            // whole batch; redo walks forwards for the same reason.
            var e = undo.entries[after ? i : undo.entries.Count - 1 - i];
            var src = after ? e.after : e.before;
            if (e.target == null || src == null || !e.target.IsCreated()) continue;
            Graphics.CopyTexture(src, 0, 0, 0, 0, e.w, e.h, e.target, 0, 0, e.x, e.y);
            recompose.Add(((long)e.positional << 8) | (e.albedo ? 255 : (int)e.channel));
        }
        Recomposite(recompose);
    }

    bool WriteLayer(RenderTexture rt, Vector4 rect, DecimateUvPatchUndo undo, int positional, bool albedo, JalnoNor.PBR.PaintChannel ch)
    {
        if (rt == null || !rt.IsCreated()) return false;
        // The undo rect is the patch rect widened by undoMarginPx and clamped to the texture,
        // floor on the low edge and ceiling on the high edge; with x 0.25 on a 1024-wide layer and
        // a margin of 1 it starts at texel 255.
        int rx = Mathf.Max(0, Mathf.FloorToInt(rect.x * rt.width) - undoMarginPx);
        int ry = Mathf.Max(0, Mathf.FloorToInt(rect.y * rt.height) - undoMarginPx);
        int rx2 = Mathf.Min(rt.width, Mathf.CeilToInt((rect.x + rect.z) * rt.width) + undoMarginPx);
        int ry2 = Mathf.Min(rt.height, Mathf.CeilToInt((rect.y + rect.w) * rt.height) + undoMarginPx);
        int rw = rx2 - rx, rh = ry2 - ry;
        if (rw <= 0 || rh <= 0) return false;
        var e = new DecimateUvPatchUndo.Entry { target = rt, x = rx, y = ry, w = rw, h = rh, positional = positional,
            albedo = albedo, channel = ch };
        e.before = RectCopy(rt, rx, ry, rw, rh);
        // The layer is copied to a temporary first, because the blit reads the old contents
        // through the remap while writing the same layer.
        var src = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.CopyTexture(rt, src);
        Graphics.Blit(src, rt, material);
        RenderTexture.ReleaseTemporary(src);
        e.after = RectCopy(rt, rx, ry, rw, rh);
        undo.entries.Add(e);
        return true;
    }

    /// <summary>
    /// Makes a single-mip texture of just the rect with the layer's format, so Graphics.CopyTexture
    /// can copy between them region to region.
    /// </summary>
    static RenderTexture RectCopy(RenderTexture rt, int x, int y, int w, int h)
    {
        var desc = rt.descriptor;
        desc.width = w; desc.height = h; desc.mipCount = 1; desc.useMipMap = false; desc.autoGenerateMips = false;
        var rc = new RenderTexture(desc) { name = "PolyShaveKeepTexture_undo" };
        rc.Create();
        Graphics.CopyTexture(rt, 0, 0, x, y, w, h, rc, 0, 0, 0, 0);
        return rc;
    }

    static Texture2D MakeRemap(DecimateUvPatch p)
    {
        // The last argument makes the texture linear, so the stored UVs are not colour-converted;
        // point filtering keeps neighbouring source UVs from being blended.
        var tex = new Texture2D(p.w, p.h, TextureFormat.RGBAHalf, false, true);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        var pix = new Color[p.w * p.h];
        for (int i = 0; i < pix.Length; i++)
        {
            float u = p.srcU[i];
            // Uncovered texels get alpha 0, while covered ones carry the source UV in red and
            // green with alpha 1, the flag that separates them.
            pix[i] = float.IsNaN(u) ? new Color(0, 0, 0, 0) : new Color(u, p.srcV[i], 1, 1);
        }
        tex.SetPixels(pix);
        tex.Apply(false);
        return tex;
    }

    void Recomposite(HashSet<long> which)
    {
        foreach (long key in which)
        {
            int pos = (int)(key >> 8);
            int ch = (int)(key & 255);
            // Keys whose manager index is no longer inside the active list are dropped rather than
            // recomposited.
            if (pos < 0 || pos >= paintEngine.activePaintManagers.Count) continue;
            if (ch == 255)
            {
                var pm = paintEngine.activePaintManagers[pos];
                if (pm != null && pm.Initialized) pm.Render();
            }
            else if (channelLayers != null)
                channelLayers.Recomposite(pos, (JalnoNor.PBR.PaintChannel)ch);
        }
    }

    PaintManager ManagerFor(MeshFilter mf, int sub)
    {
        if (paintEngine == null || mf == null) return null;
        var go = mf.gameObject;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            // A manager matches only when it paints this exact game object and sub-mesh, and the
            // first initialized match wins.
            if (pm.ObjectForPainting == go && pm.SubMesh == sub) return pm;
        }
        return null;
    }

    static RenderTexture FirstLayer(PaintManager pm)
    {
        var lc = pm.LayersController;
        return lc != null && lc.Layers != null && lc.Layers.Count > 0 ? lc.Layers[0].RenderTexture : null;
    }

    bool EnsureMaterial()
    {
        if (material != null) return true;
        // The shader is looked up in Resources first and then by name; the material is hidden and
        // never saved, and OnDestroy releases it.
        Shader sh = Resources.Load<Shader>("DecimateUvRemap");
        if (sh == null) sh = Shader.Find("Hidden/SMP/DecimateUvRemap");
        if (sh == null) return false;
        material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
