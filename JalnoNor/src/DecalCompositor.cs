using UnityEngine;

/// <summary>
/// Composites a stamped stroke bitmap into a layer's output RenderTexture using an alpha-OVER
/// GPU blend, then commits it through PaintManager so the result is an ordinary layer texture.
/// The composite happens in the layer's own UV space.
/// </summary>
public class DecalCompositor : MonoBehaviour
{
    [Tooltip("Alpha-over composite shader (Hidden/SMP/DecalAlphaOver).")]
    public Shader alphaOverShader;

    /// <summary>
    /// One material is shared by every composite mode; each mode sets its own flags before the blit
    /// and resets them afterwards, so the order of set, blit, reset must be kept.
    /// </summary>
    private Material alphaOverMaterial;

    // ───────────────────────── Per-stroke active region ─────────────────────────
    // While a region is armed, composites are confined to that UV rect instead of the whole layer.
    [Tooltip("When true, the composites are confined to the active region. " +
             "Set false to revert to full-layer composites.")]
    public bool regionActive;

    /// <summary>Active region in output UV space (0-1). Only meaningful while regionActive.</summary>
    public Rect regionUV;

    /// <summary>Number of region-confined composites performed.</summary>
    public long regionBlits;

    /// <summary>Material thickness tiering applied to stencil coverage during this composite.</summary>
    public MaterialStrokeCoverage materialCoverage;

    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    private static readonly int BaseTexId = Shader.PropertyToID("_BaseTex");
    private static readonly int PremultId = Shader.PropertyToID("_PremultOverlay");
    private static readonly int ReplaceModeId = Shader.PropertyToID("_ReplaceMode");
    private static readonly int TargetAlphaId = Shader.PropertyToID("_TargetAlpha");
    private static readonly int KeepBaseColorId = Shader.PropertyToID("_KeepBaseColor");
    private static readonly int HeightAccumId = Shader.PropertyToID("_HeightAccum");
    private static readonly int HeightDeltaId = Shader.PropertyToID("_HeightDelta");
    private static readonly int HeightNeutralId = Shader.PropertyToID("_HeightNeutral");
    private static readonly int SignedFromLumaId = Shader.PropertyToID("_SignedFromLuma");
    private static readonly int NormalAccumId = Shader.PropertyToID("_NormalAccum");
    private static readonly int NormalReliefId = Shader.PropertyToID("_NormalRelief");
    private static readonly int BumpProfileId = Shader.PropertyToID("_BumpProfile");
    private static readonly int CoverageTexId = Shader.PropertyToID("_CoverageTex");
    private static readonly int UseCoverageId = Shader.PropertyToID("_UseCoverage");
    private static readonly int StencilModeId = Shader.PropertyToID("_StencilMode");
    private static readonly int StencilTexId = Shader.PropertyToID("_StencilTex");
    private static readonly int StencilHardenId = Shader.PropertyToID("_StencilHarden");
    private static readonly int StencilCutId = Shader.PropertyToID("_StencilCut");
    private static readonly int StencilFeatherId = Shader.PropertyToID("_StencilFeather");
    private static readonly int StencilMaskAlphaId = Shader.PropertyToID("_StencilMaskAlpha");

    /// <summary>Arms the region used by subsequent composites.</summary>
    public void SetRegion(Rect uv)
    {
        regionActive = true;
        regionUV = uv;
    }

    public void ClearRegion()
    {
        regionActive = false;
    }

    /// <summary>
    /// Blits the overlay into <paramref name="dst"/>. Region OFF: a plain whole-target blit.
    /// Region ON: a GL quad covering only the active UV rect (clamped to 0-1), drawn in
    /// ortho space so each fragment maps its UV 1:1 to the overlay/base UV.
    /// </summary>
    private void CompositeBlit(Texture overlay, RenderTexture dst, Material m)
    {
        if (!regionActive)
        {
            Graphics.Blit(overlay, dst, m);
            PaintPerfProbe.CountFullPass(1);
            return;
        }

        float u0 = Mathf.Clamp01(regionUV.xMin);
        float u1 = Mathf.Clamp01(regionUV.xMax);
        float v0 = Mathf.Clamp01(regionUV.yMin);
        float v1 = Mathf.Clamp01(regionUV.yMax);
        // A rect that clamps to zero width or height draws nothing, so the composite is silently
        // skipped and regionBlits is not counted.
        if (u1 <= u0 || v1 <= v0) { return; }

        // Graphics.Blit binds _MainTex itself, but the GL path does not, so the overlay must be
        // bound by hand before SetPass.
        m.SetTexture(MainTexId, overlay);
        // The previous active target is saved and restored so the GL draw does not leave dst bound
        // for whatever renders next.
        RenderTexture oldActive = RenderTexture.active;
        RenderTexture.active = dst;
        GL.PushMatrix();
        // LoadOrtho maps 0-1 to the full target, so vertex position equals UV; for example a
        // region of 0.25-0.5 covers exactly that quarter-band of texels and leaves the rest of dst
        // untouched.
        GL.LoadOrtho();
        // SetPass must come after every SetFloat/SetTexture on the material, or the pass draws
        // with stale values.
        m.SetPass(0);
        GL.Begin(GL.QUADS);
        GL.TexCoord2(u0, v0); GL.Vertex3(u0, v0, 0f);
        GL.TexCoord2(u1, v0); GL.Vertex3(u1, v0, 0f);
        GL.TexCoord2(u1, v1); GL.Vertex3(u1, v1, 0f);
        GL.TexCoord2(u0, v1); GL.Vertex3(u0, v1, 0f);
        GL.End();
        GL.PopMatrix();
        RenderTexture.active = oldActive;
        regionBlits++;
    }

    public bool EnsureMaterial()
    {
        if (alphaOverMaterial != null) return true;
        if (alphaOverShader == null)
        {
            alphaOverShader = Shader.Find("Hidden/SMP/DecalAlphaOver");
        }
        if (alphaOverShader == null)
        {
            Debug.LogError("[DecalCompositor] Shader 'Hidden/SMP/DecalAlphaOver' not found. " +
                           "Ensure Assets/Shaders/DecalAlphaOver.shader exists and is included in the build.");
            return false;
        }
        alphaOverMaterial = new Material(alphaOverShader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// Composites <paramref name="overlay"/> OVER <paramref name="dst"/> (the layer's current
    /// content) in place. <paramref name="dst"/> is used as both source and destination, made
    /// safe by snapshotting it first.
    /// </summary>
    public void AlphaOver(Texture overlay, RenderTexture dst)
    {
        AlphaOverAtOpacity(overlay, dst, 1f);
    }

    /// <summary>
    /// Alpha-over composite with per-decal opacity, applied inside the shader.
    /// </summary>
    public void AlphaOverAtOpacity(Texture overlay, RenderTexture dst, float opacity)
    {
        CompositeStraightOver(overlay, dst, opacity, premultipliedOverlay: false, baseSource: null);
    }

    /// <summary>
    /// Straight-alpha composite of <paramref name="overlay"/>, reading from an explicit
    /// snapshot (<paramref name="baseSource"/>) instead of the output itself.
    /// </summary>
    public void AlphaOverAtOpacity(Texture overlay, RenderTexture dst, float opacity,
                                   Texture baseSource)
    {
        CompositeStraightOver(overlay, dst, opacity, premultipliedOverlay: false,
                              baseSource: baseSource);
    }

    /// <summary>
    /// Composite with a premultiplied-alpha overlay: out = ov.rgb + dst·(1-ov.a).
    /// </summary>
    public void AlphaOverPremultiplied(Texture overlayPremultiplied, RenderTexture dst)
    {
        CompositeStraightOver(overlayPremultiplied, dst, 1f, premultipliedOverlay: true,
                              baseSource: null);
    }

    /// <summary>
    /// Replace-mode brush composite: the shader runs its replace path with the given
    /// opacity, target alpha, premultiplied flag and keep-base-colour flag. The replace and
    /// keep-base-colour flags are reset afterwards so other composites use the plain path.
    /// </summary>
    public void AlphaReplaceAtOpacity(Texture overlay, RenderTexture dst, float opacity,
                                      float targetAlpha, bool premultipliedOverlay = false,
                                      bool keepBaseColor = false, Texture baseSource = null)
    {
        if (overlay == null || dst == null) return;
        if (!EnsureMaterial()) return;

        Texture prevBase = BaseFor(dst, baseSource);
        // Target alpha and opacity are clamped to 0-1 before they reach the shader.
        alphaOverMaterial.SetFloat(ReplaceModeId, 1f);
        alphaOverMaterial.SetFloat(TargetAlphaId, Mathf.Clamp01(targetAlpha));
        alphaOverMaterial.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        alphaOverMaterial.SetFloat(PremultId, premultipliedOverlay ? 1f : 0f);
        alphaOverMaterial.SetFloat(KeepBaseColorId, keepBaseColor ? 1f : 0f);
        alphaOverMaterial.SetTexture(BaseTexId, prevBase);
        CompositeBlit(overlay, dst, alphaOverMaterial);
        // Restore the default path for every other composite in this class.
        alphaOverMaterial.SetFloat(ReplaceModeId, 0f);
        alphaOverMaterial.SetFloat(KeepBaseColorId, 0f);
        ReleaseBase(prevBase);

        // Mips are rebuilt after a write so sampled lower levels do not show the old content.
        if (dst.useMipMap) dst.GenerateMips();
    }

    /// <summary>
    /// Stencil composite: coverage comes from the <paramref name="stencil"/> mask, optionally
    /// hardened by the material coverage tiering.
    /// </summary>
    public void StencilOverAtOpacity(Texture overlay, RenderTexture dst, float opacity,
                                     Texture stencil, bool hardenCoverage = true,
                                     bool maskByStencilAlpha = false, Texture baseSource = null)
    {
        if (overlay == null || dst == null || stencil == null) return;
        if (!EnsureMaterial()) return;

        Texture prevBase = BaseFor(dst, baseSource);
        alphaOverMaterial.SetFloat(StencilModeId, 1f);
        // Hardening is applied only when requested and a coverage tiering is present; otherwise
        // fixed cut 0.5 and feather 0.03 are used.
        alphaOverMaterial.SetFloat(StencilHardenId,
            hardenCoverage && materialCoverage != null ? materialCoverage.ShaderFlag() : 0f);
        alphaOverMaterial.SetFloat(StencilCutId,
            materialCoverage != null ? materialCoverage.CutValue() : 0.5f);
        alphaOverMaterial.SetFloat(StencilFeatherId,
            materialCoverage != null ? materialCoverage.FeatherValue() : 0.03f);
        alphaOverMaterial.SetFloat(StencilMaskAlphaId, maskByStencilAlpha ? 1f : 0f);
        alphaOverMaterial.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        alphaOverMaterial.SetTexture(StencilTexId, stencil);
        alphaOverMaterial.SetTexture(BaseTexId, prevBase);
        CompositeBlit(overlay, dst, alphaOverMaterial);
        // Stencil flags are reset so later composites ignore the stencil texture still bound.
        alphaOverMaterial.SetFloat(StencilModeId, 0f);
        alphaOverMaterial.SetFloat(StencilMaskAlphaId, 0f);
        ReleaseBase(prevBase);

        if (dst.useMipMap) dst.GenerateMips();
    }

    /// <summary>
    /// Height accumulation on a scalar channel. <paramref name="signedDelta"/> ∈ [-1,1] and
    /// <paramref name="neutral"/> ∈ [0,1] are passed to the shader together with the bump
    /// profile and opacity.
    /// </summary>
    public void AccumulateScalarAtOpacity(Texture overlay, RenderTexture dst, float opacity,
                                          float signedDelta, float neutral,
                                          bool signedFromLuma = false, int profile = 0,
                                          Texture baseSource = null)
    {
        if (overlay == null || dst == null) return;
        if (!EnsureMaterial()) return;

        Texture prevBase = BaseFor(dst, baseSource);
        alphaOverMaterial.SetFloat(BumpProfileId, profile);
        alphaOverMaterial.SetFloat(HeightAccumId, 1f);
        // The delta is clamped to -1..1 and the neutral level to 0..1 before it reaches the
        // shader.
        alphaOverMaterial.SetFloat(HeightDeltaId, Mathf.Clamp(signedDelta, -1f, 1f));
        alphaOverMaterial.SetFloat(HeightNeutralId, Mathf.Clamp01(neutral));
        alphaOverMaterial.SetFloat(SignedFromLumaId, signedFromLuma ? 1f : 0f);
        alphaOverMaterial.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        alphaOverMaterial.SetTexture(BaseTexId, prevBase);
        CompositeBlit(overlay, dst, alphaOverMaterial);
        alphaOverMaterial.SetFloat(HeightAccumId, 0f);
        alphaOverMaterial.SetFloat(SignedFromLumaId, 0f);
        alphaOverMaterial.SetFloat(BumpProfileId, 0f);
        ReleaseBase(prevBase);

        if (dst.useMipMap) dst.GenerateMips();
    }

    /// <summary>
    /// Normal-map accumulation. <paramref name="uvCoverage"/>, when given, is a UV-space
    /// coverage mask that limits where the normal is written; without it a white texture is
    /// bound and coverage is not used. Relief is clamped to [0,32].
    /// </summary>
    public void AccumulateNormalAtOpacity(Texture overlay, RenderTexture dst,
                                          float opacity,
                                          float signedDelta, float relief,
                                          bool signedFromLuma = false, int profile = 0,
                                          Texture uvCoverage = null,
                                          Texture baseSource = null)
    {
        if (overlay == null || dst == null) return;
        if (!EnsureMaterial()) return;

        Texture prevBase = BaseFor(dst, baseSource);
        alphaOverMaterial.SetFloat(BumpProfileId, profile);
        alphaOverMaterial.SetFloat(NormalAccumId, 1f);
        alphaOverMaterial.SetFloat(HeightDeltaId, Mathf.Clamp(signedDelta, -1f, 1f));
        alphaOverMaterial.SetFloat(NormalReliefId, Mathf.Clamp(relief, 0f, 32f));
        // A white texture stays bound even with coverage off, so the sampler never reads an
        // unbound slot.
        alphaOverMaterial.SetTexture(CoverageTexId, uvCoverage != null ? uvCoverage : Texture2D.whiteTexture);
        alphaOverMaterial.SetFloat(UseCoverageId, uvCoverage != null ? 1f : 0f);
        alphaOverMaterial.SetFloat(SignedFromLumaId, signedFromLuma ? 1f : 0f);
        alphaOverMaterial.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        alphaOverMaterial.SetTexture(BaseTexId, prevBase);
        CompositeBlit(overlay, dst, alphaOverMaterial);
        alphaOverMaterial.SetFloat(NormalAccumId, 0f);
        alphaOverMaterial.SetFloat(SignedFromLumaId, 0f);
        alphaOverMaterial.SetFloat(BumpProfileId, 0f);
        alphaOverMaterial.SetFloat(UseCoverageId, 0f);
        // The coverage slot is restored to white so a caller's mask is not held by the shared
        // material.
        alphaOverMaterial.SetTexture(CoverageTexId, Texture2D.whiteTexture);
        ReleaseBase(prevBase);

        if (dst.useMipMap) dst.GenerateMips();
    }

    /// <summary>
    /// Shared straight-alpha composite dispatch for AlphaOverAtOpacity / AlphaOverPremultiplied,
    /// with an optional <paramref name="baseSource"/> snapshot for base reads.
    /// </summary>
    private void CompositeStraightOver(Texture overlay, RenderTexture dst, float opacity,
                                       bool premultipliedOverlay, Texture baseSource)
    {
        if (overlay == null || dst == null) return;
        if (!EnsureMaterial()) return;

        Texture prevBase = BaseFor(dst, baseSource);
        // Replace mode is forced off here in case an earlier replace composite was interrupted.
        alphaOverMaterial.SetFloat(ReplaceModeId, 0f);
        alphaOverMaterial.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        alphaOverMaterial.SetFloat(PremultId, premultipliedOverlay ? 1f : 0f);
        alphaOverMaterial.SetTexture(BaseTexId, prevBase);
        CompositeBlit(overlay, dst, alphaOverMaterial);
        ReleaseBase(prevBase);

        if (dst.useMipMap) dst.GenerateMips();
    }

    /// <summary>
    /// Composites <paramref name="overlay"/> into the ACTIVE LAYER of PaintManager and commits
    /// it with a history state and a Render, so Undo and everything downstream pick it up.
    /// </summary>
    public bool CompositeWithUndo(XDPaint.PaintManager pm, Texture overlay)
    {
        if (pm == null || !pm.Initialized || overlay == null) return false;

        XDPaint.Core.Layers.ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return false;

        int idx = lc.ActiveLayerIndex;
        if (idx < 0 || idx >= lc.Layers.Count) return false;

        XDPaint.Core.Layers.ILayer layer = lc.Layers[idx];
        if (layer == null || layer.RenderTexture == null) return false;

        // This writes straight into the live layer texture; the history state is saved only after
        // the composite, then Render pushes it downstream.
        AlphaOver(overlay, layer.RenderTexture);

        // SaveState must follow the composite, or the history entry would hold the pre-decal
        // image.
        layer.SaveState();
        pm.Render();

        return true;
    }

    /// <summary>
    /// Confirms an ALREADY COMPOSITED result on the active layer: a history state + Render.
    /// Avoids the extra AlphaOver re-composite that <see cref="CompositeWithUndo"/> performs.
    /// </summary>
    public bool CommitUndo(XDPaint.PaintManager pm)
    {
        if (pm == null || !pm.Initialized) return false;

        XDPaint.Core.Layers.ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return false;

        int idx = lc.ActiveLayerIndex;
        if (idx < 0 || idx >= lc.Layers.Count) return false;

        XDPaint.Core.Layers.ILayer layer = lc.Layers[idx];
        if (layer == null) return false;

        layer.SaveState();
        pm.Render();

        return true;
    }

    // ───────────────────────── Pooled base snapshots ─────────────────────────

    /// <summary>Live pooled base snapshots not yet returned (ReleaseBase drains them).</summary>
    private readonly System.Collections.Generic.List<RenderTexture> tempBases = new System.Collections.Generic.List<RenderTexture>();

    /// <summary>
    /// The base texture a composite reads: an explicit snapshot or a POOLED copy of dst's
    /// CURRENT content.
    /// </summary>
    private Texture BaseFor(RenderTexture dst, Texture baseSource)
    {
        // A caller snapshot is used only if it is not dst itself; reading and writing the same
        // RenderTexture in one pass is undefined on the GPU, so that case falls through to a copy.
        if (baseSource != null && !ReferenceEquals(baseSource, dst)) return baseSource;
        // The copy shares dst's descriptor so size, format and mip settings match texel for texel.
        RenderTexture temp = RenderTexture.GetTemporary(dst.descriptor);
        Graphics.Blit(dst, temp);
        PaintPerfProbe.CountFullPass(1);
        // Only pooled copies are tracked, which lets ReleaseBase tell them apart from caller
        // textures.
        tempBases.Add(temp);
        return temp;
    }

    /// <summary>Returns the pooled base snapshot <see cref="BaseFor"/> handed out (no-op for caller textures).</summary>
    private void ReleaseBase(Texture baseTex)
    {
        // Remove succeeds only for textures BaseFor handed out, so a caller's baseSource is never
        // returned to the pool.
        if (baseTex is RenderTexture rt && rt != null && tempBases.Remove(rt)) RenderTexture.ReleaseTemporary(rt);
    }

    /// <summary>
    /// Stroke commit. <paramref name="preStroke"/> is the active RT as it was before this
    /// stroke was composited onto <paramref name="strokeTarget"/>; when both are given and the
    /// target is the active layer's RT, TileHistory records the entry. Otherwise a whole-image
    /// snapshot is saved. Returns whether the tiled entry was recorded.
    /// </summary>
    public bool CommitUndoTiled(XDPaint.PaintManager pm,
                                RenderTexture preStroke, RenderTexture strokeTarget)
    {
        if (pm == null || !pm.Initialized) return false;
        XDPaint.Core.Layers.ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return false;
        int idx = lc.ActiveLayerIndex;
        if (idx < 0 || idx >= lc.Layers.Count) return false;
        XDPaint.Core.Layers.ILayer layer = lc.Layers[idx];
        if (layer == null) return false;

        bool tiled = false;
        // The tiled path runs only when the stroke was drawn on the active layer's own
        // RenderTexture; any mismatch falls back to a whole-image snapshot.
        TileHistory h = TileHistory.Instance;
        if (h != null && preStroke != null && strokeTarget != null &&
            ReferenceEquals(layer.RenderTexture, strokeTarget))
        {
            tiled = h.CommitStroke(pm, layer, preStroke);
        }
        // A failed tiled commit still gets a full snapshot, so every stroke leaves an undo entry.
        if (!tiled)
        {
            layer.SaveState();
        }
        pm.Render();
        return tiled;
    }

    void OnDestroy()
    {
        // The material was created with HideAndDontSave, so it is not cleaned up with the scene
        // and must be destroyed here.
        if (alphaOverMaterial != null) Destroy(alphaOverMaterial);
    }
}
