using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Lets a Track see through the model.
/// Every part a see-through region reaches gets an alpha render target (opaque white by default).
/// Each region multiplies its opacity into that target's alpha
/// (Blend DstColor Zero, ColorMask A). TransparencyMaskApplier is handed this component
/// and reads the targets through AlphaFor.
///
/// No region, no target: alpha stays 255 and the model is exactly as before.
/// </summary>
public class RibbonPathTrackAlpha : MonoBehaviour
{
    public RibbonPathTool tool;
    public RibbonPathStore store;
    public RibbonBrushLibrary library;
    public RibbonPathBaker baker;
    public RibbonPathFillRenderer fill;
    public RibbonPathFillOwners fillOwners;
    public PaintEngine paintEngine;
    public TransparencyMask transparencyMask;
    public ModelOpacityController modelOpacity;
    public StatusBarController statusBar;
    public TransparencyMaskApplier applier;

    public bool enableTrackAlpha = true;
    public bool autoFlipTransparent;
    public AutoTransparentPaint autoTransparent;

    /// <summary>The live auto-transparent toggle when present, otherwise the local setting.</summary>
    public bool AutoFlipOn()
    {
        return autoTransparent != null ? autoTransparent.enableAutoTransparent : autoFlipTransparent;
    }
    public bool lastAutoFlip = false;

    public bool coverFromLayersAbove = true;
    public int lastCoverLayers;

    public bool anyAlpha = false;

    /// <summary>
    /// Parts the auto flip switched to transparent. Kept so they can be put back
    /// when their region goes or the auto flip is turned off.
    /// </summary>
    public List<int> flippedParts = new List<int>();

    Material coverMat;
    public int lastSkippedCover;
    private static readonly int CoverOpacityId = Shader.PropertyToID("_Opacity");

    public List<RenderTexture> rts = new List<RenderTexture>();
    public List<bool> partHasAlpha = new List<bool>();

    /// <summary>Which toolpaths drew into each part's alpha last build.</summary>
    public List<List<RibbonPathData>> partRegions = new List<List<RibbonPathData>>();

    public int lastStoreRevision = -1;
    public int lastPartCount = -1;
    public int lastVisibility;
    public string lastProblem = "";
    public int lastRegions;
    public int lastStamps;

    /// <summary>
    /// Layers the part's own regions draw into are not counted as cover above them.
    /// </summary>
    public bool skipRegionLayersAsCover = true;
    public List<int> regionLayers = new List<int>();
    public int rebuilds;

    Material mulMat;

    public RenderTexture AlphaFor(int index)
    {
        // Both lists are checked because ReleaseAll or Rebuild can leave them at different lengths
        // for a moment; past either end the part has no alpha.
        if (index < 0 || index >= rts.Count || index >= partHasAlpha.Count) return null;
        if (!partHasAlpha[index]) return null;
        return rts[index];
    }

    /// <summary>
    /// The render targets and both materials are created at runtime with HideAndDontSave, so
    /// nothing else frees them.
    /// </summary>
    void OnDestroy()
    {
        ReleaseAll();
        if (mulMat != null) Destroy(mulMat);
        if (coverMat != null) Destroy(coverMat);
    }

    float nextWireTry;
    float nextAutoTry;

    void LateUpdate()
    {
        if (store == null || paintEngine == null) return;
        WireLate();
        // A change in the number of active paint managers forces a rebuild, because each part
        // index maps to one target.
        int n = paintEngine.activePaintManagers.Count;
        int vis = VisibilitySignature();
        bool auto = AutoFlipOn();
        // Rebuilds only when the store revision, part count, hidden-layer signature or auto flip
        // setting differs from the last build; anything else reuses the existing targets.
        if (store.revision == lastStoreRevision && n == lastPartCount && vis == lastVisibility
            && auto == lastAutoFlip) return;
        lastAutoFlip = auto;
        lastStoreRevision = store.revision;
        lastPartCount = n;
        lastVisibility = vis;
        Rebuild();
    }

    /// <summary>
    /// A hash of which see-through regions have their paint layer hidden, so toggling
    /// a layer's visibility triggers a rebuild.
    /// </summary>
    public int VisibilitySignature()
    {
        if (store == null || baker == null) return 0;
        // Each see-through region adds 1 or 2, so hiding or showing any one layer changes the
        // hash. With two regions, both shown gives (17*31+2)*31+2 = 16401.
        int h = 17;
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            if (d == null || !RibbonPathFillRenderer.WantsSeeThrough(d)) continue;
            h = h * 31 + (LayerHidden(d) ? 1 : 2);
        }
        return h;
    }

    /// <summary>The paint layer this toolpath draws into is switched off.</summary>
    public bool LayerHidden(RibbonPathData d)
    {
        if (d == null || baker == null || baker.layerManager == null) return false;
        // A negative index means no colour layer was resolved, and that counts as not hidden.
        int li = baker.ResolveColorLayer(d, false);
        return li >= 0 && !baker.layerManager.IsLayerVisible(li);
    }

    public void Rebuild()
    {
        rebuilds++;
        lastProblem = "";
        int n = paintEngine != null ? paintEngine.activePaintManagers.Count : 0;
        // A change in part count drops every target, since old indices may now refer to different
        // parts.
        if (rts.Count != n) ReleaseAll();
        while (rts.Count < n) { rts.Add(null); partHasAlpha.Add(false); }

        // Kept so parts that lost their alpha this build are still re-rendered at the end and show
        // opaque again.
        bool[] prevHadAlpha = partHasAlpha.ToArray();
        for (int i = 0; i < partHasAlpha.Count; i++) partHasAlpha[i] = false;
        while (partRegions.Count < n) partRegions.Add(new List<RibbonPathData>());
        for (int i = 0; i < partRegions.Count; i++) partRegions[i].Clear();
        var tris = new List<RibbonPathData>();
        var stamps = new List<RibbonPathData>();
        if (enableTrackAlpha && store != null)
            for (int i = 0; i < store.items.Count; i++)
            {
                RibbonPathData d = store.items[i];
                // A region needs at least two dots; filled regions need three, checked below,
                // while stamp-driven ones are drawn from two.
                if (d == null || d.Count < 2 || !RibbonPathFillRenderer.WantsSeeThrough(d)) continue;
                // A region with no Opacity - or a layer switched off - changes nothing.
                RibbonBrush br = library != null ? library.Find(d.brushName) : null;
                // A brush with neither PBR controls nor stamp driving has no opacity to write.
                if (br == null || (!br.pbrControls && !br.chipDriven)) continue;
                if (LayerHidden(d)) continue;
                if (br.chipDriven) stamps.Add(d);
                else if (d.Count >= 3) tris.Add(d);
            }
        lastRegions = tris.Count;
        lastStamps = stamps.Count;
        Transform root = tool != null ? tool.ModelRoot() : null;
        // EnsureMaterial comes last, so the shader is only looked up when there is something to
        // draw.
        if (tris.Count > 0 && root != null && fill != null && EnsureMaterial())
        {
            for (int ri = 0; ri < tris.Count; ri++)
            {
                RibbonPathData d = tris[ri];
                RibbonPathCurve curve = tool.GetCurve(d);
                if (curve == null || !curve.Usable) continue;
                RibbonPathCurve mirror = baker != null ? baker.MirrorCurve(d, root) : null;
                Bounds box;
                if (!fill.Prepare(d, curve, mirror,
                    RibbonPathBaker.WidthWorld(d, curve), RibbonPathBaker.DepthWorld(d, curve), out box)) continue;

                // Which parts own the filled area.
                if (fillOwners != null) fillOwners.Compute(fill, paintEngine, baker != null ? baker.layerManager : null);

                for (int p = 0; p < n; p++)
                {
                    PaintManager pm = paintEngine.activePaintManagers[p];
                    if (pm == null || !pm.Initialized || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                    if (!RibbonPathBaker.PartReaches(pm, box)) continue;
                    if (fillOwners != null && !fillOwners.Owns(p)) continue;
                    Mesh m = PaintEngine.GetPaintManagerPosedMesh(pm);
                    if (m == null) continue;
                    RenderTexture rt = EnsureRT(p, pm);
                    if (rt == null) continue;

                    // Cleared to white only on a part's first region this build, so later regions
                    // multiply into what earlier ones left; clearing every time would keep only
                    // the last region.
                    if (!partHasAlpha[p]) { ClearWhite(rt); partHasAlpha[p] = true; }
                    if (!partRegions[p].Contains(d)) partRegions[p].Add(d);

                    Matrix4x4 partM = pm.gameObject.transform.localToWorldMatrix;
                    // The submesh is clamped into the mesh's range, and to 0 when the mesh reports
                    // no submeshes.
                    int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, m.subMeshCount - 1));
                    RenderTexture rendered = fill.DrawOpacityScratch(d, m, partM, sub,
                        rt.width, rt.height, d.facingMin);
                    if (rendered != null)
                    {
                        // rt = rt * rendered   (Blend DstColor Zero + ColorMask A => alpha only)
                        Graphics.Blit(rendered, rt, mulMat);
                        // The scratch texture is temporary and is handed back right after the
                        // multiply.
                        RenderTexture.ReleaseTemporary(rendered);
                    }
                }
            }
            // Blit leaves the last target active; it is reset so later rendering does not draw
            // into an alpha target.
            RenderTexture.active = null;
        }

        // Stamp-driven brushes draw their opacity through the baker.
        if (stamps.Count > 0 && root != null && baker != null && EnsureMaterial())
        {
            for (int si = 0; si < stamps.Count; si++)
            {
                RibbonPathData d = stamps[si];
                RibbonBrush br = library.Find(d.brushName);
                RibbonPathCurve curve = tool.GetCurve(d);
                Bounds box;
                if (br == null || curve == null || !curve.Usable
                    || !baker.PrepareStampOpacity(d, br, curve, root, out box)) continue;
                for (int p = 0; p < n; p++)
                {
                    PaintManager pm = paintEngine.activePaintManagers[p];
                    if (pm == null || !pm.Initialized || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                    if (!RibbonPathBaker.PartReaches(pm, box)) continue;
                    RenderTexture rt = EnsureRT(p, pm);
                    if (rt == null) continue;
                    // Same first-touch clear as the filled regions. A part reached by both kinds
                    // multiplies both into one target.
                    if (!partHasAlpha[p]) { ClearWhite(rt); partHasAlpha[p] = true; }
                    if (!partRegions[p].Contains(d)) partRegions[p].Add(d);
                    RenderTexture rendered = baker.DrawStampOpacityScratch(d, br, pm, rt.width, rt.height);
                    if (rendered != null)
                    {
                        Graphics.Blit(rendered, rt, mulMat);
                        RenderTexture.ReleaseTemporary(rendered);
                    }
                }
            }
            RenderTexture.active = null;
        }

        // Recomputed from scratch, so it is false when no part drew anything this build.
        anyAlpha = false;
        for (int p = 0; p < partHasAlpha.Count; p++) if (partHasAlpha[p]) anyAlpha = true;

        // Auto flip: a part that gained alpha is made transparent, and a part it flipped
        // goes back once its region is gone or the auto flip is off.
        var newlyFlipped = new List<int>();
        bool auto = AutoFlipOn();
        for (int p = 0; p < n; p++)
        {
            // Without an opacity controller nothing can be flipped or put back.
            if (modelOpacity == null) break;
            // Only parts that are not already transparent are flipped and tracked, so a part the
            // user made transparent is never put back opaque by this code.
            if (auto && partHasAlpha[p] && !modelOpacity.IsSubmeshTransparent(p))
            {
                modelOpacity.SetSubmeshTransparentQuiet(p, true);
                if (!flippedParts.Contains(p)) flippedParts.Add(p);
                newlyFlipped.Add(p);
            }
            else if (!partHasAlpha[p] || !auto)
            {
                // Switching Auto back off still puts an untouched part back opaque.
                if (flippedParts.Contains(p))
                {
                    // A loaded transparency mask with transparency keeps the part transparent.
                    bool keepMask = transparencyMask != null && transparencyMask.hasTransparency;
                    // The part is dropped from the list even when the mask keeps it transparent,
                    // so it is not put back later.
                    if (!keepMask) modelOpacity.SetSubmeshTransparentQuiet(p, false);
                    flippedParts.Remove(p);
                }
            }
        }
        // Numbers are shown one-based; with parts 2, 5 and 7 newly flipped it reads "mesh 3 (and 2
        // more)".
        if (newlyFlipped.Count > 0 && statusBar != null)
            statusBar.SetStatus("Track: mesh " + (newlyFlipped[0] + 1)
                + (newlyFlipped.Count > 1 ? " (and " + (newlyFlipped.Count - 1) + " more)" : "")
                + " set to Transparent so the region's Opacity shows. The frame (Width) stays solid.");

        for (int p = 0; p < n; p++)
        {
            // Parts that had alpha before or have it now are re-rendered; a part that never had
            // alpha is left alone.
            if ((p < prevHadAlpha.Length && prevHadAlpha[p]) || partHasAlpha[p])
            {
                PaintManager pm = paintEngine.activePaintManagers[p];
                if (pm != null && pm.Initialized) pm.Render();
            }
        }
    }

    /// <summary>
    /// Finds the auto-transparent toggle, the applier, the mask and the opacity controller,
    /// trying at most once a second while any of them is missing.
    /// </summary>
    void WireLate()
    {
        // The toggle is searched for on its own timer, because it is optional and the other
        // references may already be set.
        if (autoTransparent == null && Time.unscaledTime >= nextAutoTry)
        {
            nextAutoTry = Time.unscaledTime + 1f;
            autoTransparent = Object.FindObjectOfType<AutoTransparentPaint>(true);
        }
        if (applier != null && transparencyMask != null && modelOpacity != null) return;
        if (Time.unscaledTime < nextWireTry) return;
        nextWireTry = Time.unscaledTime + 1f;

        if (applier == null) applier = Object.FindObjectOfType<TransparencyMaskApplier>(true);
        // The applier reads the targets from this component, so it is pointed back here whenever
        // it is found.
        if (applier != null && applier.trackAlpha != this) applier.trackAlpha = this;
        if (transparencyMask == null) transparencyMask = Object.FindObjectOfType<TransparencyMask>(true);
        if (modelOpacity == null)
            modelOpacity = (transparencyMask != null && transparencyMask.opacityController != null)
                ? transparencyMask.opacityController
                : Object.FindObjectOfType<ModelOpacityController>(true);

        // A region drawn before the applier was found has never been handed to it,
        // and LateUpdate only rebuilds when something changes. Force a rebuild.
        if (applier != null && modelOpacity != null) lastStoreRevision = -1;
    }

    RenderTexture EnsureRT(int p, PaintManager pm)
    {
        RenderTexture res = pm.GetResultRenderTexture();
        // Sized to the part's result texture so alpha lines up with the paint texels; 1024 is used
        // when there is none.
        int width = res != null ? res.width : 1024;
        int height = res != null ? res.height : 1024;
        RenderTexture rt = rts[p];
        // A target is reused only while its size still matches; otherwise it is freed and made
        // again.
        if (rt != null && rt.width == width && rt.height == height) return rt;
        if (rt != null) { rt.Release(); Destroy(rt); }
        rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
        rt.name = "SMP_TrackAlpha_" + p;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.filterMode = FilterMode.Bilinear;
        rt.Create();
        rts[p] = rt;
        return rt;
    }

    static void ClearWhite(RenderTexture rt)
    {
        // The previous active target is restored so a caller in the middle of rendering is not
        // disturbed.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, Color.white);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// This part's alpha with the enabled layers above the regions' lowest layer blended in
    /// as cover, in a temporary texture. Null when there is nothing to cover.
    /// </summary>
    public RenderTexture CoveredAlphaFor(int index, PaintManager pm)
    {
        lastCoverLayers = 0; lastSkippedCover = 0;
        if (!coverFromLayersAbove || pm == null || pm.LayersController == null
            || baker == null) return null;
        RenderTexture a = AlphaFor(index);
        if (a == null || index >= partRegions.Count) return null;

        // Cover starts above the lowest layer any of the part's regions draws into; a region
        // without a resolved layer is ignored.
        int lowest = int.MaxValue;
        var list = partRegions[index];
        regionLayers.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            int li = baker.ResolveColorLayer(list[i], false);
            if (li >= 0 && li < lowest) lowest = li;
            if (li >= 0 && !regionLayers.Contains(li)) regionLayers.Add(li);
        }
        if (lowest == int.MaxValue) return null;

        System.Collections.ObjectModel.ReadOnlyCollection<XDPaint.Core.Layers.ILayer> layers
            = pm.LayersController.Layers;
        // With no layer above the lowest region layer there is nothing to cover.
        if (layers == null || lowest + 1 >= layers.Count) return null;

        if (coverMat == null)
        {
            Shader sh = Resources.Load<Shader>("Shaders/TrackCoverAbove");
            if (sh == null) sh = Shader.Find("Hidden/SMP/TrackCoverAbove");
            if (sh == null) { lastProblem = "cover shader missing"; return null; }
            coverMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        RenderTexture acc = null;
        for (int li = lowest + 1; li < layers.Count; li++)
        {
            XDPaint.Core.Layers.ILayer l = layers[li];
            if (l == null || !l.Enabled || l.RenderTexture == null || l.Opacity <= 0f) continue;
            // The regions' own layers do not count as cover.
            if (skipRegionLayersAsCover && regionLayers.Contains(li)) { lastSkippedCover++; continue; }
            // The copy of the alpha is made only when the first cover layer is found, so null
            // comes back when every layer is skipped. The caller owns the temporary texture.
            if (acc == null)
            {
                acc = RenderTexture.GetTemporary(a.descriptor);
                Graphics.Blit(a, acc);
            }
            // Each cover layer blends in at its own opacity, clamped to 0..1.
            coverMat.SetFloat(CoverOpacityId, Mathf.Clamp01(l.Opacity));
            Graphics.Blit(l.RenderTexture, acc, coverMat);
            lastCoverLayers++;
        }
        return acc;
    }

    bool EnsureMaterial()
    {
        if (mulMat != null) return true;
        Shader sh = Resources.Load<Shader>("Shaders/RibbonTrackAlphaMul");
        if (sh == null) sh = Shader.Find("Hidden/SMP/RibbonTrackAlphaMul");
        if (sh == null)
        {
            lastProblem = "alpha multiply shader missing";
            Debug.LogError("[RibbonPath] Shader Hidden/SMP/RibbonTrackAlphaMul not found "
                + "(Assets/Resources/Shaders/RibbonTrackAlphaMul.shader).");
            return false;
        }
        mulMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    public void ReleaseAll()
    {
        for (int i = 0; i < rts.Count; i++)
            if (rts[i] != null) { rts[i].Release(); Destroy(rts[i]); }
        // Both lists are emptied together so indices stay paired with the part list.
        rts.Clear();
        partHasAlpha.Clear();
        anyAlpha = false;
    }
}
