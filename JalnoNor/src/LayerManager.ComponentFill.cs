/*
 * Draws procedural fills into paint-layer and mask render textures. Each draw binds a target as
 * RenderTexture.active, sets a pass on a lazily created material and draws a mesh immediately.
 * Component fills loop over per-submesh triangle lists, resolve each submesh's PaintManager and
 * draw a footprint mesh built from those triangles. Screen-region fills instead walk every active
 * PaintManager by index and draw its posed mesh through a region material configured once, with an
 * optional occlusion depth map built before the loop and released after. Layer writes are
 * bracketed by FillWrite().Touch before and Commit after, and successful layer fills end with
 * RaiseChanged.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Renders the procedural fill modes (solid / gradient / triplanar / stencil) onto
/// component-UV footprints of the parts' active paint layers, and the screen-space
/// polygon region fills onto every visible paintable mesh.
/// </summary>
public partial class LayerManager : MonoBehaviour
{
    #region Per-component fill entry points (compose-tool targets)

    // These fill the component currently resolved by a compose tool: `rend` is that
    // component's renderer, `mesh`/`triIndicesPerSubmesh` its mesh and per-submesh
    // triangles, and the target layer is the active layer of the PaintManager that owns
    // each submesh.

    /// <summary>
    /// Fills the component's UV footprint with a solid color on each owning part's active
    /// layer. Transparent parts get the transparent alpha, unless the fill is routed to
    /// the mask. Returns the number of submeshes filled.
    /// </summary>
    public int FillComponentSolid(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh, Color rgb,
        ModelOpacityController opacity, float transparentAlpha, bool seamFix)
    {
        // Returns before BeginMaskFill when an input is missing, so the BeginMaskFill/EndMaskFill
        // pair below is only opened when it will also be closed.
        if (paintEngine == null || rend == null || mesh == null || triIndicesPerSubmesh == null) return 0;
        // The solid material is created on first use; if it cannot be made, nothing is drawn and 0
        // is returned.
        if (!EnsureSolidColorFillMaterial()) return 0;
        // Clamped so the alpha given to transparent parts stays in [0,1]: 1.4 becomes 1 and -0.2
        // becomes 0.
        float alpha = Mathf.Clamp01(transparentAlpha);
        // One matrix serves every submesh, since all of them belong to the same renderer.
        Matrix4x4 matrix = rend.transform.localToWorldMatrix;
        int filled = 0;
        // Every skip inside the loop uses continue rather than return, so EndMaskFill after the
        // loop is always reached once this has run.
        BeginMaskFill();
        // The index s is both the slot in triIndicesPerSubmesh and the submesh number passed to
        // FindComponentPaintManager, so the array must be ordered by submesh.
        for (int s = 0; s < triIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = triIndicesPerSubmesh[s];
            // Fewer than three indices cannot form a triangle; skipped submeshes are not counted
            // in the returned total.
            if (tris == null || tris.Count < 3) continue;
            PaintManager pm = FindComponentPaintManager(rend, s);
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            ILayer layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;
            // pmIndex is -1 when pm is not in activePaintManagers; the checks below then treat the
            // part as opaque and never query the opacity controller with that index.
            int pmIndex = paintEngine.activePaintManagers.IndexOf(pm);
            bool transparent = opacity != null && pmIndex >= 0 && opacity.IsSubmeshTransparent(pmIndex);
            bool toMask = FillRoutesToMask(pmIndex, transparent, alpha);
            // Example: rgb (1,0,0) on a transparent part not routed to the mask, with
            // transparentAlpha 0.4, gives (1,0,0,0.4); an opaque or mask-routed part gets alpha 1
            // instead.
            Color color = new Color(rgb.r, rgb.g, rgb.b, transparent && !toMask ? alpha : 1f);
            // The footprint holds only this submesh's triangles, so the draw covers just the
            // component's UV area on this part.
            Mesh footprint = GetComponentMaskMesh(mesh, tris);
            solidColorFillMaterial.SetColor("_Color", color);
            // Touch before the draw and Commit after it, with the same pm, bracket every layer
            // write in this file.
            FillWrite().Touch(pm, layer.RenderTexture);
            // The previous active target is saved and restored, so the caller's render target is
            // unchanged after the draw.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = layer.RenderTexture;
            // SetPass follows SetColor so the pass picks up this submesh's color; DrawMeshNow
            // draws with the pass currently set.
            solidColorFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(footprint, matrix, 0);
            RenderTexture.active = previous;
            FillWrite().Commit(pm, seamFix);
            // The mask write comes after Commit and gets the same footprint, matrix and clamped
            // alpha that were used for the layer.
            if (toMask) WriteSolidFillToMask(pmIndex, footprint, matrix, alpha, seamFix);
            filled++;
        }
        EndMaskFill();
        // The change event is raised once for the whole call, and only when at least one submesh
        // was drawn.
        if (filled > 0) RaiseChanged();
        return filled;
    }

    /// <summary>
    /// Fills the component's UV footprint with white into the mask RTs (the parts' own
    /// masks, or the supplied index-aligned targets). Returns the number of submeshes filled.
    /// </summary>
    public int FillComponentMask(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh,
        IList<RenderTexture> targets = null)
    {
        // Also requires paintMask, because without supplied targets the mask RTs come from it.
        if (paintEngine == null || paintMask == null || rend == null || mesh == null
            || triIndicesPerSubmesh == null) return 0;
        if (!EnsureSolidColorFillMaterial()) return 0;
        // Masks are ensured before the loop so that GetMaskRT below has render textures to return.
        paintMask.EnsureMasks();
        Matrix4x4 matrix = rend.transform.localToWorldMatrix;
        // Every submesh gets the same opaque white, so the color is set once; mask writes here use
        // neither Touch/Commit nor RaiseChanged.
        solidColorFillMaterial.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
        int filled = 0;
        for (int s = 0; s < triIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = triIndicesPerSubmesh[s];
            if (tris == null || tris.Count < 3) continue;
            PaintManager pm = FindComponentPaintManager(rend, s);
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            int pmIndex = paintEngine.activePaintManagers.IndexOf(pm);
            // The hidden check runs only when pm was found in activePaintManagers.
            if (pmIndex >= 0 && IsPositionalSubmeshHidden(pmIndex)) continue;
            // With targets supplied, a pmIndex outside the list gives null: pmIndex 2 with
            // targets.Count 2, or pmIndex -1, skips the submesh. Without targets, the part's own
            // mask RT is used.
            RenderTexture target = targets != null
                ? (pmIndex >= 0 && pmIndex < targets.Count ? targets[pmIndex] : null)
                : paintMask.GetMaskRT(pm);
            if (target == null) continue;
            Mesh footprint = GetComponentMaskMesh(mesh, tris);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            solidColorFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(footprint, matrix, 0);
            RenderTexture.active = previous;
            filled++;
        }
        // Counts only submeshes that were actually drawn into a non-null target.
        return filled;
    }

    /// <summary>
    /// Fills the component's UV footprint with a screen-space linear (mode 0) or radial
    /// (mode 1) gradient between p0 and p1. Returns the number of submeshes filled.
    /// </summary>
    public int FillComponentGradient(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh,
        Color startColor, Color endColor, int mode, Matrix4x4 camVP, Rect viewportRect,
        Vector2 p0, Vector2 p1, float radiusPx, ModelOpacityController opacity, float transparentAlpha, bool seamFix)
    {
        // Same early exit as the solid fill, returning before BeginMaskFill.
        if (paintEngine == null || rend == null || mesh == null || triIndicesPerSubmesh == null) return 0;
        if (!EnsureGradientFillMaterial()) return 0;
        float alpha = Mathf.Clamp01(transparentAlpha);
        Matrix4x4 matrix = rend.transform.localToWorldMatrix;
        // Camera, viewport, colors, mode and endpoints are the same for every submesh, so they are
        // set once; only alpha and blend state change inside the loop.
        gradientFillMaterial.SetMatrix("_CamVP", camVP);
        gradientFillMaterial.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        gradientFillMaterial.SetVector("_GradA", new Vector4(startColor.r, startColor.g, startColor.b, startColor.a));
        gradientFillMaterial.SetVector("_GradB", new Vector4(endColor.r, endColor.g, endColor.b, endColor.a));
        // Any mode other than 1 is treated as linear, e.g. 2 or -1 give 0.
        gradientFillMaterial.SetFloat("_GradMode", mode == 1 ? 1f : 0f);
        gradientFillMaterial.SetVector("_GradP0", new Vector4(p0.x, p0.y, 0f, 0f));
        // The radius rides in the z of _GradP1 and is floored at 0.0001, so a radiusPx of 0 or
        // below reaches the shader as 0.0001 rather than zero.
        gradientFillMaterial.SetVector("_GradP1", new Vector4(p1.x, p1.y, Mathf.Max(0.0001f, radiusPx), 0f));
        int filled = 0;
        BeginMaskFill();
        for (int s = 0; s < triIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = triIndicesPerSubmesh[s];
            if (tris == null || tris.Count < 3) continue;
            PaintManager pm = FindComponentPaintManager(rend, s);
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            ILayer layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;
            int pmIndex = paintEngine.activePaintManagers.IndexOf(pm);
            // Routing is decided from the part's transparency before the draw's alpha is chosen.
            bool toMask = FillRoutesToMask(pmIndex,
                opacity != null && pmIndex >= 0 && opacity.IsSubmeshTransparent(pmIndex), alpha);
            // transparent is false whenever the fill is routed to the mask. A mask-routed
            // transparent part is therefore drawn like an opaque one, with _GradAlpha 1 and alpha
            // blending, and the mask write carries the transparency.
            bool transparent = !toMask && opacity != null && pmIndex >= 0 && opacity.IsSubmeshTransparent(pmIndex);
            gradientFillMaterial.SetFloat("_GradAlpha", transparent ? alpha : 1f);
            if (transparent)
            {
                // Transparent parts: replace the layer texels outright.
                gradientFillMaterial.SetFloat("_SrcBlend", (float)BlendMode.One);
                gradientFillMaterial.SetFloat("_DstBlend", (float)BlendMode.Zero);
                gradientFillMaterial.SetFloat("_SrcBlendA", (float)BlendMode.One);
                gradientFillMaterial.SetFloat("_DstBlendA", (float)BlendMode.Zero);
            }
            else
            {
                // Opaque parts blend over the existing texels: color = src*srcA + dst*(1-srcA),
                // and alpha = srcA + dstA*(1-srcA).
                gradientFillMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                gradientFillMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                gradientFillMaterial.SetFloat("_SrcBlendA", (float)BlendMode.One);
                gradientFillMaterial.SetFloat("_DstBlendA", (float)BlendMode.OneMinusSrcAlpha);
            }
            Mesh footprint = GetComponentMaskMesh(mesh, tris);
            FillWrite().Touch(pm, layer.RenderTexture);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = layer.RenderTexture;
            // SetPass comes after the per-submesh blend and alpha floats so this draw uses them.
            gradientFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(footprint, matrix, 0);
            RenderTexture.active = previous;
            FillWrite().Commit(pm, seamFix);
            // As in the solid fill, the mask write follows Commit and reuses the footprint and
            // matrix.
            if (toMask) WriteGradientFillToMask(pmIndex, footprint, matrix, alpha, seamFix);
            filled++;
        }
        EndMaskFill();
        if (filled > 0) RaiseChanged();
        return filled;
    }

    /// <summary>
    /// Fills the component's UV footprint with a tiled pattern texture projected in world
    /// space. Returns the number of submeshes filled.
    /// </summary>
    public int FillComponentTriplanar(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh,
        Texture pattern, Color tint, float tileSize, LayerManager.TextureFillMode mode, Vector3 axis,
        Vector2 tileOffset, float opacity, bool seamFix)
    {
        // A pattern texture is required; without one nothing is configured or drawn.
        if (paintEngine == null || rend == null || mesh == null || triIndicesPerSubmesh == null
            || pattern == null) return 0;
        if (!EnsureTriplanarFillMaterial()) return 0;
        // The material is configured once for all submeshes. The opacity argument goes only into
        // the material, since this fill has no transparency routing and no mask fill.
        ConfigureTriplanarFillMaterial(pattern, tint, tileSize, mode, axis, tileOffset, opacity);
        Matrix4x4 matrix = rend.transform.localToWorldMatrix;
        int filled = 0;
        for (int s = 0; s < triIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = triIndicesPerSubmesh[s];
            if (tris == null || tris.Count < 3) continue;
            PaintManager pm = FindComponentPaintManager(rend, s);
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            ILayer layer = GetActiveLayer(pm);
            // Submeshes whose active layer has no render texture are skipped and not counted.
            if (layer == null || layer.RenderTexture == null) continue;
            Mesh footprint = GetComponentMaskMesh(mesh, tris);
            FillWrite().Touch(pm, layer.RenderTexture);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = layer.RenderTexture;
            triplanarFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(footprint, matrix, 0);
            RenderTexture.active = previous;
            FillWrite().Commit(pm, seamFix);
            filled++;
        }
        // The change event is raised only when at least one submesh was drawn.
        if (filled > 0) RaiseChanged();
        return filled;
    }

    /// <summary>
    /// Draws the given stencil texture (shaders/MaterialStencilFill.shader) at the
    /// component's UV footprint onto the part's active layer. Returns whether it drew.
    /// </summary>
    public bool FillComponentStencil(PaintManager pm, Renderer rend, Mesh mesh, List<int> tris,
        Texture stencil, float alpha, bool seamFix)
    {
        // A single part is filled here, so the caller chooses pm instead of the method resolving
        // it per submesh.
        if (paintEngine == null || pm == null || rend == null || mesh == null) return false;
        if (tris == null || tris.Count < 3 || stencil == null) return false;
        // The stencil material is created on first use; if its shader is missing, nothing is
        // drawn.
        if (!EnsureMaterialStencilFillMaterial()) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        ILayer layer = GetActiveLayer(pm);
        if (layer == null || layer.RenderTexture == null) return false;
        materialStencilFillMaterial.SetTexture("_Stencil", stencil);
        // Alpha is clamped to [0,1] before reaching the shader.
        materialStencilFillMaterial.SetFloat("_Alpha", Mathf.Clamp01(alpha));
        Mesh footprint = GetComponentMaskMesh(mesh, tris);
        Matrix4x4 matrix = rend.transform.localToWorldMatrix;
        FillWrite().Touch(pm, layer.RenderTexture);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = layer.RenderTexture;
        materialStencilFillMaterial.SetPass(0);
        Graphics.DrawMeshNow(footprint, matrix, 0);
        RenderTexture.active = previous;
        FillWrite().Commit(pm, seamFix);
        // Raised on every successful draw, since this method draws at most once.
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Fills the component's UV footprint on one part's active layer with the given color.
    /// Returns whether it drew.
    /// </summary>
    public bool FillComponentSolidOn(PaintManager pm, Renderer rend, Mesh mesh, List<int> tris,
        Color fill, bool seamFix)
    {
        if (paintEngine == null || pm == null || rend == null || mesh == null) return false;
        if (tris == null || tris.Count < 3) return false;
        if (!EnsureSolidColorFillMaterial()) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        ILayer layer = GetActiveLayer(pm);
        if (layer == null || layer.RenderTexture == null) return false;
        Mesh footprint = GetComponentMaskMesh(mesh, tris);
        // The fill color is used as given, alpha included, with no clamping and no transparency or
        // mask routing.
        solidColorFillMaterial.SetColor("_Color", fill);
        FillWrite().Touch(pm, layer.RenderTexture);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = layer.RenderTexture;
        solidColorFillMaterial.SetPass(0);
        // Uses the renderer's current local-to-world matrix, the same as the other component
        // fills.
        Graphics.DrawMeshNow(footprint, rend.transform.localToWorldMatrix, 0);
        RenderTexture.active = previous;
        FillWrite().Commit(pm, seamFix);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Public wrapper exposing FindComponentPaintManager, so callers can pick the part to pass to
    /// the single-part fills.
    /// </summary>
    public PaintManager FindPaintManagerFor(Renderer rend, int submesh)
    {
        return FindComponentPaintManager(rend, submesh);
    }

    #endregion

    #region Screen-space stencil fill

    /// <summary>
    /// Prepares the screen-space stencil fill: uploads the camera, cull and optional mask
    /// settings and builds the occlusion depth map. Follow with ScreenStencilFillOne per
    /// part and finish with EndScreenStencilFill.
    /// </summary>
    public bool BeginScreenStencilFill(Texture mask, Matrix4x4 camVP, Rect viewportRect, Vector3 camForward,
        float maxAngleCos, Vector3 cullRefDir, float maskThreshold, bool maskFlipY, bool occlude)
    {
        if (paintEngine == null) return false;
        if (!EnsureRegionMaskStencilMaterial()) return false;
        // A cullRefDir with squared length at or below 1e-8 falls back to -camForward; for example
        // (0,0,0) with camForward (0,0,1) gives (0,0,-1).
        Vector3 cullDir = cullRefDir.sqrMagnitude > 1e-08f ? cullRefDir.normalized : -camForward;
        regionMaskStencilMaterial.SetFloat("_UseMask", mask != null ? 1f : 0f);
        // The mask texture is bound only when present, and _UseMask tells the shader whether to
        // sample it.
        if (mask != null) regionMaskStencilMaterial.SetTexture("_MaskTex", mask);
        regionMaskStencilMaterial.SetFloat("_MaxAngleCos", maxAngleCos);
        regionMaskStencilMaterial.SetVector("_CullRefDir", new Vector4(cullDir.x, cullDir.y, cullDir.z, 0f));
        regionMaskStencilMaterial.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        regionMaskStencilMaterial.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        regionMaskStencilMaterial.SetMatrix("_CamVP", camVP);
        regionMaskStencilMaterial.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionMaskStencilMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        // usedDepth is false when occlude is off or the depth map could not be built, and
        // BindRegionOcclusion is told which case applies.
        bool usedDepth = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(regionMaskStencilMaterial, usedDepth);
        // Still returns true when occlusion was requested but no depth map was built; the fill
        // then proceeds without occlusion.
        return true;
    }

    /// <summary>Draws the stencil over one part's posed mesh into its active layer.</summary>
    public bool ScreenStencilFillOne(PaintManager pm, int pmIndex, Texture stencil, float alpha, bool seamFix)
    {
        if (paintEngine == null || pm == null || stencil == null) return false;
        // In this file only BeginScreenStencilFill creates this material, so a null material means
        // Begin has not yet succeeded.
        if (regionMaskStencilMaterial == null) return false;
        if (!pm.Initialized || pm.LayersController == null) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        // A negative pmIndex skips the hidden check instead of failing.
        if (pmIndex >= 0 && IsPositionalSubmeshHidden(pmIndex)) return false;
        ILayer layer = GetActiveLayer(pm);
        if (layer == null || layer.RenderTexture == null) return false;
        // The posed mesh is drawn, matching the depth map and camera data uploaded by Begin.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return false;
        regionMaskStencilMaterial.SetTexture("_Stencil", stencil);
        regionMaskStencilMaterial.SetFloat("_Alpha", Mathf.Clamp01(alpha));
        RenderTexture target = layer.RenderTexture;
        // Keeps the submesh index valid: SubMesh 5 on a 3-submesh mesh draws submesh 2, and a mesh
        // reporting 0 submeshes uses 0.
        int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Matrix4x4 matrix = pm.gameObject.transform.localToWorldMatrix;
        FillWrite().Touch(pm, target);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = target;
        regionMaskStencilMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, matrix, submesh);
        RenderTexture.active = previous;
        FillWrite().Commit(pm, seamFix);
        // Raised once per part drawn, so a run over several parts raises it several times.
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Releases the depth map that Begin may have built; call it after the last
    /// ScreenStencilFillOne.
    /// </summary>
    public void EndScreenStencilFill()
    {
        ReleaseRegionDepthMap();
    }

    #endregion

    #region Material stencil fill - helpers

    /// <summary>
    /// Creates the stencil material once and caches it, preferring the assigned shader field over a
    /// Shader.Find lookup by name.
    /// </summary>
    private bool EnsureMaterialStencilFillMaterial()
    {
        if (materialStencilFillMaterial != null) return true;
        Shader shader = materialStencilFillShader != null ? materialStencilFillShader
            : Shader.Find("Hidden/SMP/MaterialStencilFill");
        if (shader == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/MaterialStencilFill' not found.");
            return false;
        }
        materialStencilFillMaterial = new Material(shader);
        // HideAndDontSave keeps this runtime material out of the hierarchy and out of saved
        // scenes.
        materialStencilFillMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    #endregion

    #region Viewport region fill (screen-space polygon -> every visible mesh)

    /// <summary>
    /// Screen-space region fill: fills every visible part surface inside the drawn polygon
    /// with a solid color on the part's active layer, as one undo group. Transparent parts
    /// get the transparent alpha; all are scaled by opacityScale.
    /// Returns the number of parts drawn.
    /// </summary>
    public int FillScreenRegion(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
        Vector3 camForward, float maxAngleCos, Vector3 cullRefDir, Color rgb, ModelOpacityController opacity,
        float transparentAlpha, bool seamFix, float featherPx, bool invert, bool occlude, float opacityScale = 1f)
    {
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3) return 0;
        if (!EnsureRegionFillMaterial()) return 0;
        // Polygons longer than RegionMaxPolyPoints are truncated, and the extra points are
        // ignored.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        // Slots past n keep values from earlier calls; _PolyCount tells the shader how many
        // entries to read.
        for (int i = 0; i < n; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Vector3 cullDir = cullRefDir.sqrMagnitude > 1e-08f ? cullRefDir.normalized : -camForward;
        regionFillMaterial.SetMatrix("_CamVP", camVP);
        regionFillMaterial.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionFillMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        regionFillMaterial.SetVector("_CullRefDir", new Vector4(cullDir.x, cullDir.y, cullDir.z, 0f));
        regionFillMaterial.SetFloat("_MaxAngleCos", maxAngleCos);
        regionFillMaterial.SetInt("_PolyCount", n);
        // The whole buffer is uploaded every time, whatever n is.
        regionFillMaterial.SetVectorArray("_Poly", regionPolyBuffer);
        // Feather is floored at 0, so a negative width behaves as no feather.
        regionFillMaterial.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        regionFillMaterial.SetFloat("_Invert", invert ? 1f : 0f);
        // The depth map is built before any part is drawn and released after the undo group
        // closes.
        bool usedDepth = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(regionFillMaterial, usedDepth);
        float alpha = Mathf.Clamp01(transparentAlpha);
        // The opacity scale is clamped to [0,1] and multiplies the alpha of every part.
        float scale = Mathf.Clamp01(opacityScale);

        int drawn = 0;
        // All part writes fall inside one undo group. The loop only uses continue, so EndUndoGroup
        // is always reached.
        paintEngine.BeginUndoGroup(true);
        // The index i is used for the hidden check, the opacity query and the parts' order in
        // activePaintManagers.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null
                || paintEngine.IsSubmeshPaintBlocked(pm) || IsPositionalSubmeshHidden(i)) continue;
            ILayer layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            bool transparent = opacity != null && opacity.IsSubmeshTransparent(i);
            // Example: rgb (0,1,0), transparentAlpha 0.5 and opacityScale 0.8 give alpha 0.4 on a
            // transparent part and 0.8 on an opaque one.
            Color color = new Color(rgb.r, rgb.g, rgb.b, (transparent ? alpha : 1f) * scale);
            regionFillMaterial.SetColor("_Color", color);
            RenderTexture target = layer.RenderTexture;
            // Clamped the same way as in ScreenStencilFillOne, so an out-of-range SubMesh still
            // draws a valid submesh.
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            regionFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = previous;
            // CommitLayer receives the layer explicitly, a dilation mesh from MeshGhoster only
            // when seamFix is on (otherwise null), and the seam fix size from UserPreferences.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null,
                UserPreferences.GetSeamFixSize());
            drawn++;
        }
        paintEngine.EndUndoGroup(true);

        // Released after the undo group closes, even when no part was drawn.
        ReleaseRegionDepthMap();
        if (drawn > 0) RaiseChanged();
        return drawn;
    }

    #endregion

    #region Public entry points (one per fill surface)

    /// <summary>
    /// The user-mask selection fill: writes white into the mask RT of every visible part
    /// surface inside the drawn polygon (or into the supplied index-aligned targets).
    /// allFacing disables the front-facing cull. Returns the number of parts drawn
    /// (0 when nothing was inside).
    /// </summary>
    public int FillScreenRegionMask(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
        Vector3 camForward, float featherPx, bool invert, bool occlude,
        IList<RenderTexture> targets = null, bool allFacing = false)
    {
        // Requires paintMask as well, because the default targets are its mask RTs.
        if (paintEngine == null || paintMask == null || polyScreen == null
            || polyScreen.Count < 3 || !EnsureRegionFillMaterial()) return 0;
        // Masks are ensured before GetMaskRTByIndex is used in the loop.
        paintMask.EnsureMasks();
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < n; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        regionFillMaterial.SetMatrix("_CamVP", camVP);
        regionFillMaterial.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionFillMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        // The cull reference is fixed to the direction opposite the camera, unlike
        // FillScreenRegion, which accepts a caller direction.
        regionFillMaterial.SetVector("_CullRefDir", new Vector4(-camForward.x, -camForward.y, -camForward.z, 0f));
        // allFacing: -2 is below any cosine, so no surface is culled by facing.
        regionFillMaterial.SetFloat("_MaxAngleCos", allFacing ? -2f : 0f);
        regionFillMaterial.SetInt("_PolyCount", n);
        regionFillMaterial.SetVectorArray("_Poly", regionPolyBuffer);
        regionFillMaterial.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        regionFillMaterial.SetFloat("_Invert", invert ? 1f : 0f);
        // Every part gets opaque white, so the color is set once before the loop.
        regionFillMaterial.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
        bool usedDepth = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(regionFillMaterial, usedDepth);

        int drawn = 0;
        // Unlike FillScreenRegion, mask writes here use no undo group, no Touch/Commit and no
        // RaiseChanged.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null
                || paintEngine.IsSubmeshPaintBlocked(pm) || IsPositionalSubmeshHidden(i)) continue;
            // Optional redirect: write into the supplied mask RTs instead of the pm's own mask.
            RenderTexture target = targets != null ? (i < targets.Count ? targets[i] : null)
                                                   : paintMask.GetMaskRTByIndex(i);
            // When the supplied targets list is shorter than activePaintManagers, parts past its
            // end have no target and are skipped.
            if (target == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            // The same submesh clamp as the layer fills, so an out-of-range SubMesh still draws.
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 matrix = pm.gameObject.transform.localToWorldMatrix;
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            regionFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = previous;
            drawn++;
        }

        // The depth map is released before returning, whether or not any part was drawn.
        ReleaseRegionDepthMap();
        return drawn;
    }

    #endregion
}
