/*
 * Six fills share one pattern. Each sets camera projection, viewport, facing cull and a screen
 * mask or polygon on one shared region material, and may build a depth map for occlusion. It then
 * walks the active paint managers by index and draws each eligible posed submesh into a render
 * texture. Five of them paint the active layer inside one undo group, bracket each draw with
 * FillWrite Touch and CommitLayer, and raise a change only when something was painted. The
 * coverage fill stamps white into separate targets with no undo or commit. Every fill releases the
 * region depth map when its loop ends.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Region and mask fills. Each fill draws the posed mesh of every paintable submesh into its active
/// layer's render texture (or into a coverage render texture), using a region material that clips
/// the paint to a screen mask or screen polygon. It culls faces turned away past
/// <c>maxAngleCos</c> and can skip what is hidden from the camera.
/// </summary>
public partial class LayerManager
{
    // ---------------------------------------------------------------------
    // Flat colour
    // ---------------------------------------------------------------------

    /// <param name="maxAngleCos">Facing threshold passed to the shader as <c>_MaxAngleCos</c>.</param>
    /// <param name="cullRefDir">Reference direction for face culling; a zero vector falls back to
    /// <c>-camForward</c>.</param>
    /// <param name="opacity">Optional transparency controller; transparent submeshes paint with
    /// <paramref name="transparentAlpha"/> as alpha.</param>
    /// <param name="maskThreshold">Mask threshold, clamped to 0..1.</param>
    /// <param name="occlude">Paint only what is visible from the camera, using a depth map built for
    /// this fill.</param>
    public int FillScreenMask(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                              Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                              Color rgb, ModelOpacityController opacity, float transparentAlpha,
                              bool seamFix, float maskThreshold, bool maskFlipY, bool occlude)
    {
        // Returns before any material is touched, so no undo group is opened and nothing is
        // counted.
        if (paintEngine == null) return 0;
        // Creating or fetching the material can fail; the fill then returns 0 as if no submesh
        // were eligible.
        if (!EnsureRegionMaskMaterial()) return 0;

        // A near-zero reference (squared length at most 1e-8, so length at most 1e-4) falls back
        // to the camera's reverse forward. For example, (0,0,0) gives -camForward, and (0,0,2)
        // gives (0,0,1).
        var refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        // The material is shared, so a mask from an earlier fill stays set when mask is null. This
        // flag, not the texture slot, is what records whether a mask is in use for this fill.
        regionMaskMaterial.SetFloat("_UseMask", mask != null ? 1f : 0f);
        if (mask != null) regionMaskMaterial.SetTexture("_MaskTex", mask);
        regionMaskMaterial.SetFloat("_MaxAngleCos", maxAngleCos);
        regionMaskMaterial.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        // Clamped here so values outside 0..1 never reach the shader; 1.3 becomes 1 and -0.2
        // becomes 0.
        regionMaskMaterial.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        regionMaskMaterial.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        // The projection and viewport rect together let the shader place each drawn fragment in
        // the same screen space as the mask.
        regionMaskMaterial.SetMatrix("_CamVP", camVP);
        regionMaskMaterial.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionMaskMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        // The && short-circuits, so the depth map is built only when occlusion is asked for. If
        // building fails, the fill still paints, just without occlusion.
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        // Called in both cases, so the material's occlusion state always matches this fill rather
        // than an earlier one.
        BindRegionOcclusion(regionMaskMaterial, hasOcclusion);

        // Clamped once outside the loop; for example, 1.4 becomes 1 and 0.3 stays 0.3.
        float transAlpha = Mathf.Clamp01(transparentAlpha);

        int painted = 0;
        // One undo group spans every submesh, so a single undo reverts the whole fill. It is
        // closed by the matching EndUndoGroup after the loop.
        paintEngine.BeginUndoGroup(true);
        // The loop index i also keys the hidden-submesh check and the transparency lookup. Those
        // are therefore positional on the order of activePaintManagers.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // Blocked and hidden submeshes are skipped before any drawing and are not counted.
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            // Paint goes only to the active layer; a submesh whose active layer has no render
            // texture is skipped.
            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            // The posed mesh is drawn, so the paint follows the current pose that the camera
            // matrix and mask were made from.
            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            // Transparent submeshes paint at a reduced alpha.
            bool isTransparent = opacity != null && opacity.IsSubmeshTransparent(i);
            // The alpha in rgb is discarded. Alpha is 1 on opaque submeshes and the clamped
            // transparentAlpha on transparent ones.
            var color = new Color(rgb.r, rgb.g, rgb.b, isTransparent ? transAlpha : 1f);
            // Set per submesh and before SetPass, because the shared material's values are fixed
            // for the draw when SetPass runs.
            regionMaskMaterial.SetColor("_Color", color);

            var target = layer.RenderTexture;
            // Keeps the index inside the mesh. SubMesh 5 with 3 submeshes draws submesh 2, and a
            // mesh reporting 0 submeshes uses index 0 through Max(0, -1).
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            // Touch runs on the target before any pixel changes, and CommitLayer runs after the
            // draw, so the pair brackets exactly this one draw.
            FillWrite().Touch(pm, target);
            // The caller's active render target is saved and restored around the draw, so the fill
            // leaves global GPU state as it found it.
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            // SetPass must come after every property change for this submesh; later changes would
            // not affect this DrawMeshNow.
            regionMaskMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // With seam fix on, a dilated mesh from MeshGhoster and the user's seam size go to
            // CommitLayer. With it off, null is passed instead.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            // Counts only submeshes that were actually drawn; this count is the return value.
            painted++;
        }
        paintEngine.EndUndoGroup(true);
        // Released whether or not a depth map was built this time.
        ReleaseRegionDepthMap();
        // Listeners are notified only when at least one layer changed; a fill that paints nothing
        // raises no change.
        if (painted > 0) RaiseChanged();
        return painted;
    }

    // ---------------------------------------------------------------------
    // Local-space triplanar image
    // ---------------------------------------------------------------------

    /// <summary>The triplanar twin of <see cref="FillScreenMask"/>: the pattern is configured on the
    /// triplanar material and tinted with <paramref name="tint"/>; the tint's alpha is the clamped
    /// <paramref name="opacity"/>, capped at <paramref name="transparentAlpha"/> on transparent
    /// submeshes.</summary>
    public int FillScreenMaskTriplanar(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                                       Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                       Texture pattern, Color tint, float tileSize, TextureFillMode mode,
                                       Vector3 axis, Vector2 tileOffset, float opacity,
                                       ModelOpacityController opacityController,
                                       float transparentAlpha, bool seamFix, float maskThreshold,
                                       bool maskFlipY, bool occlude)
    {
        // Without a pattern there is nothing to sample, so the fill returns 0 before opening an
        // undo group.
        if (paintEngine == null || pattern == null) return 0;
        if (!EnsureRegionMaskTriplanarMaterial()) return 0;

        var mat = regionMaskTriplanarMaterial;
        // Pattern, tiling, axis and opacity are set first. The mask, cull and camera properties
        // below then go on the same material.
        ConfigureTriplanarMaterial(mat, pattern, tint, tileSize, mode, axis, tileOffset, opacity);

        var refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        mat.SetFloat("_UseMask", mask != null ? 1f : 0f);
        if (mask != null) mat.SetTexture("_MaskTex", mask);
        mat.SetFloat("_MaxAngleCos", maxAngleCos);
        mat.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        mat.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        mat.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusion);

        // Clamped once, so opaque submeshes use a tint alpha in 0..1.
        float op = Mathf.Clamp01(opacity);
        float transAlpha = Mathf.Clamp01(transparentAlpha);
        int painted = 0;
        paintEngine.BeginUndoGroup(true);
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            bool isTransparent = opacityController != null && opacityController.IsSubmeshTransparent(i);
            // On transparent submeshes the alpha is the smaller of the two values. For example,
            // opacity 0.8 with transparentAlpha 0.5 gives 0.5, and opacity 0.3 stays 0.3. Opaque
            // submeshes get 0.8.
            var color = new Color(tint.r, tint.g, tint.b, isTransparent ? Mathf.Min(op, transAlpha) : op);
            // Set per submesh, ahead of SetPass, because the material is shared across the loop.
            mat.SetColor("_Tint", color);

            var target = layer.RenderTexture;
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            painted++;
        }
        paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        if (painted > 0) RaiseChanged();
        return painted;
    }

    // ---------------------------------------------------------------------
    // Coverage stroke
    // ---------------------------------------------------------------------

    /// <summary>Rasters the masked region in white straight into per-submesh coverage render textures,
    /// with the same culled, masked draw as <see cref="FillScreenMask"/> but without touching the layers
    /// or the undo history. <paramref name="targets"/> routes each submesh to its own render texture;
    /// passing <c>null</c> falls back to the <see cref="PaintMask"/> render textures.</summary>
    public int FillScreenMaskCoverage(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                                      Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                      float maskThreshold, bool maskFlipY, bool occlude,
                                      IList<RenderTexture> targets = null)
    {
        // paintMask is required even when targets are supplied, because EnsureMasks runs on it
        // unconditionally.
        if (paintEngine == null || paintMask == null) return 0;
        if (!EnsureRegionMaskMaterial()) return 0;
        // Makes sure the mask render textures exist before GetMaskRTByIndex reads them in the
        // loop.
        paintMask.EnsureMasks();

        var refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        regionMaskMaterial.SetFloat("_UseMask", mask != null ? 1f : 0f);
        if (mask != null) regionMaskMaterial.SetTexture("_MaskTex", mask);
        regionMaskMaterial.SetFloat("_MaxAngleCos", maxAngleCos);
        regionMaskMaterial.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        regionMaskMaterial.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        regionMaskMaterial.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        regionMaskMaterial.SetMatrix("_CamVP", camVP);
        regionMaskMaterial.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionMaskMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        // Opaque white is fixed for every submesh, so coverage carries no colour and no
        // per-submesh transparency.
        regionMaskMaterial.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(regionMaskMaterial, hasOcclusion);

        // No undo group, Touch, CommitLayer or change event here; coverage writes go straight to
        // the targets.
        int stamped = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            // The same eligibility checks as the layer fills, so coverage lands on the same
            // submeshes a layer fill would paint.
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            // With targets, submesh i uses targets[i], and indices past the list get null and are
            // skipped. For example, with 2 targets, submesh 3 is not stamped. Without targets, the
            // paint mask's render texture for index i is used.
            var rt = targets != null
                ? (i < targets.Count ? targets[i] : null)
                : paintMask.GetMaskRTByIndex(i);
            if (rt == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            regionMaskMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // Counts submeshes drawn into a target; this is the return value.
            stamped++;
        }
        // Released here too, because this fill may also have built a depth map.
        ReleaseRegionDepthMap();
        return stamped;
    }

    // ---------------------------------------------------------------------
    // Masked gradient
    // ---------------------------------------------------------------------

    /// <summary>Gradient twin of <see cref="FillScreenMask"/>: the colour runs along a screen line
    /// (mode 0) or across a screen radius (mode 1), masked and culled like the other mask fills.</summary>
    public int FillScreenMaskGradient(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                                      Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                      Color startColor, Color endColor, int mode,
                                      Vector2 p0, Vector2 p1, float radiusPx,
                                      ModelOpacityController opacity, float transparentAlpha, bool seamFix, float maskThreshold, bool maskFlipY, bool occlude)
    {
        // Only the engine is required; mask may be null, in which case _UseMask turns the mask
        // off.
        if (paintEngine == null) return 0;
        if (!EnsureRegionMaskGradientMaterial()) return 0;

        var refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        Material mat = regionMaskGradientMaterial;
        mat.SetFloat("_UseMask", mask != null ? 1f : 0f);
        if (mask != null) mat.SetTexture("_MaskTex", mask);
        mat.SetFloat("_MaxAngleCos", maxAngleCos);
        mat.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        mat.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        mat.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        // Both gradient ends are passed with their own alpha, and transparency is applied
        // separately through _GradAlpha.
        mat.SetVector("_GradA", new Vector4(startColor.r, startColor.g, startColor.b, startColor.a));
        mat.SetVector("_GradB", new Vector4(endColor.r, endColor.g, endColor.b, endColor.a));
        // Any mode other than 1 selects mode 0; for example, mode 2 or -1 behaves as mode 0.
        mat.SetFloat("_GradMode", mode == 1 ? 1f : 0f);
        mat.SetVector("_GradP0", new Vector4(p0.x, p0.y, 0f, 0f));
        // The radius travels in z of _GradP1 and is floored at 1e-4, so a zero or negative radius
        // never reaches the shader as is.
        mat.SetVector("_GradP1", new Vector4(p1.x, p1.y, Mathf.Max(1e-4f, radiusPx), 0f));
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusion);

        float transAlpha = Mathf.Clamp01(transparentAlpha);
        int painted = 0;
        paintEngine.BeginUndoGroup(true);
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            bool isTransparent = opacity != null && opacity.IsSubmeshTransparent(i);
            // The only per-submesh value: 1 on opaque submeshes, the clamped transparentAlpha on
            // transparent ones.
            mat.SetFloat("_GradAlpha", isTransparent ? transAlpha : 1f);

            var target = layer.RenderTexture;
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // Same commit as the flat fill, with the dilated mesh only when seam fix is on.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            painted++;
        }
        paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        if (painted > 0) RaiseChanged();
        return painted;
    }

    // ---------------------------------------------------------------------
    // Region overlay (image)
    // ---------------------------------------------------------------------

    /// <summary>Screen-space image fill clipped to a screen polygon; returns the number of submeshes
    /// painted.</summary>
    public int FillScreenRegionOverlay(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                       Vector3 camForward, float maxAngleCos,
                                       Texture image, Vector2 imageCenter, Vector2 imageSize,
                                       float imageRotRad, bool tiled,
                                       float opacity, bool detailMode, float detailThreshold,
                                       bool seamFix, float featherPx, bool invert, bool occlude)
    {
        // A polygon needs at least 3 points to enclose an area, so shorter lists paint nothing.
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3 || image == null) return 0;
        if (!EnsureRegionFillOverlayMaterial()) return 0;

        // Points past RegionMaxPolyPoints are dropped, so a longer polygon is cut to its first n
        // points.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        // regionPolyBuffer is shared; only the first n slots are rewritten, and _PolyCount carries
        // n so the rest can be told apart.
        for (int i = 0; i < n; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Material mat = regionFillOverlayMaterial;
        mat.SetTexture("_MainTex", image);
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_ImageCenter", new Vector4(imageCenter.x, imageCenter.y, 0f, 0f));
        // Each image dimension is floored at 1, so a zero or negative size becomes 1 on that axis.
        mat.SetVector("_ImageSize", new Vector4(Mathf.Max(1f, imageSize.x), Mathf.Max(1f, imageSize.y), 0f, 0f));
        mat.SetFloat("_ImageRot", imageRotRad);
        mat.SetFloat("_Tiled", tiled ? 1f : 0f);
        // Opacity is a single material value here, with no per-submesh transparency adjustment in
        // the loop.
        mat.SetFloat("_Opacity", Mathf.Clamp01(opacity));
        mat.SetFloat("_DetailMode", detailMode ? 1f : 0f);
        mat.SetFloat("_DetailThreshold", Mathf.Clamp01(detailThreshold));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        mat.SetFloat("_MaxAngleCos", maxAngleCos);
        mat.SetInt("_PolyCount", n);
        mat.SetVectorArray("_Poly", regionPolyBuffer);
        // Negative feather becomes 0; invert is sent as a 0/1 flag next to it.
        mat.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        mat.SetFloat("_Invert", invert ? 1f : 0f);
        // Built the same way as in the mask fills and released after the loop.
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusion);

        int painted = 0;
        // All submeshes again share one undo group.
        paintEngine.BeginUndoGroup(true);
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            // Nothing per submesh goes on the material in this loop, so every submesh draws with
            // the same settings.
            var target = layer.RenderTexture;
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // Same Touch, draw and CommitLayer bracket as the other layer fills.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            painted++;
        }
        paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        // Raises the change only if at least one submesh was painted.
        if (painted > 0) RaiseChanged();
        return painted;
    }

    // ---------------------------------------------------------------------
    // Local-space triplanar region
    // ---------------------------------------------------------------------

    /// <summary>Triplanar image fill clipped to a screen polygon; returns the number of submeshes
    /// painted.</summary>
    public int FillScreenRegionTriplanar(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                         Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                         Texture pattern, Color tint, float tileSize,
                                         TextureFillMode mode, Vector3 axis, Vector2 tileOffset,
                                         float opacity,
                                         bool seamFix, float featherPx, bool invert, bool occlude)
    {
        // Needs an engine, at least 3 points and a pattern; otherwise nothing is painted.
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3 || pattern == null) return 0;
        if (!EnsureRegionFillTriplanarMaterial()) return 0;

        // The polygon is truncated to RegionMaxPolyPoints and copied into the shared buffer, as in
        // the overlay fill.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < n; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Material mat = regionFillTriplanarMaterial;
        // Pattern settings come first, then cull, camera and polygon properties on the same
        // material.
        ConfigureTriplanarMaterial(mat, pattern, tint, tileSize, mode, axis, tileOffset, opacity);
        // Falls back to -camForward when the reference is shorter than about 1e-4.
        Vector3 refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        mat.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        mat.SetFloat("_MaxAngleCos", maxAngleCos);
        mat.SetInt("_PolyCount", n);
        mat.SetVectorArray("_Poly", regionPolyBuffer);
        mat.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        // Sent as a 0/1 flag next to the feather width, which is floored at 0.
        mat.SetFloat("_Invert", invert ? 1f : 0f);
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusion);

        int painted = 0;
        // One undo group covers every submesh painted by this fill.
        paintEngine.BeginUndoGroup(true);
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            // Like the overlay fill, the tint alpha is not adjusted per submesh here.
            var target = layer.RenderTexture;
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // Commits with the dilated mesh only when seam fix is on.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            painted++;
        }
        paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        if (painted > 0) RaiseChanged();
        return painted;
    }

    // ---------------------------------------------------------------------
    // Region gradient
    // ---------------------------------------------------------------------

    /// <summary>Screen-space gradient clipped to a screen polygon; returns the number of submeshes
    /// painted.</summary>
    public int FillScreenRegionGradient(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                        Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                        Color startColor, Color endColor, int mode,
                                        Vector2 p0, Vector2 p1, float radiusPx,
                                        ModelOpacityController opacity, float transparentAlpha,
                                        bool seamFix, float featherPx, bool invert, bool occlude)
    {
        // No image is needed; the two colours are passed in directly.
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3) return 0;
        if (!EnsureRegionFillGradientMaterial()) return 0;

        // Truncates the polygon to RegionMaxPolyPoints points in the shared buffer.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < n; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Vector3 refDir = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        Material mat = regionFillGradientMaterial;
        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        mat.SetVector("_CullRefDir", new Vector4(refDir.x, refDir.y, refDir.z, 0f));
        mat.SetFloat("_MaxAngleCos", maxAngleCos);
        mat.SetInt("_PolyCount", n);
        mat.SetVectorArray("_Poly", regionPolyBuffer);
        mat.SetVector("_GradA", new Vector4(startColor.r, startColor.g, startColor.b, startColor.a));
        mat.SetVector("_GradB", new Vector4(endColor.r, endColor.g, endColor.b, endColor.a));
        // Any mode other than 1 selects mode 0.
        mat.SetFloat("_GradMode", mode == 1 ? 1f : 0f);
        mat.SetVector("_GradP0", new Vector4(p0.x, p0.y, 0f, 0f));
        // Radius rides in z and is floored at 1e-4.
        mat.SetVector("_GradP1", new Vector4(p1.x, p1.y, Mathf.Max(1e-4f, radiusPx), 0f));
        mat.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        mat.SetFloat("_Invert", invert ? 1f : 0f);
        bool hasOcclusion = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusion);

        // Clamped once before the loop and used only on transparent submeshes.
        float transAlpha = Mathf.Clamp01(transparentAlpha);
        int painted = 0;
        paintEngine.BeginUndoGroup(true);
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (IsPositionalSubmeshHidden(i)) continue;

            var layer = GetActiveLayer(pm);
            if (layer == null || layer.RenderTexture == null) continue;

            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            bool isTransparent = opacity != null && opacity.IsSubmeshTransparent(i);
            // Set per submesh before SetPass; opaque submeshes get 1.
            mat.SetFloat("_GradAlpha", isTransparent ? transAlpha : 1f);

            var target = layer.RenderTexture;
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            var matrix = pm.gameObject.transform.localToWorldMatrix;
            FillWrite().Touch(pm, target);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, matrix, submesh);
            RenderTexture.active = prev;
            // Same commit path as the other layer fills.
            FillWrite().CommitLayer(pm, layer, seamFix ? MeshGhoster.DilateMeshFor(mesh) : null, UserPreferences.GetSeamFixSize());

            painted++;
        }
        paintEngine.EndUndoGroup(true);
        // The depth map is released after the undo group closes.
        ReleaseRegionDepthMap();
        if (painted > 0) RaiseChanged();
        return painted;
    }
}
