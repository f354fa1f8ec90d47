using UnityEngine;
using XDPaint;

/// <summary>
/// Lets the user mark individual meshes of the loaded model as transparent, cutout or opaque.
/// A transparent mesh (glass, visor, lens) gets its material switched to the
/// Surface Transparent path and renders after the opaque meshes, so the body
/// plus its paint decals show through the glass. The mesh keeps its own PaintManager,
/// so the decals painted on it stay put while the mesh is see-through.
/// </summary>
public class ModelOpacityController : MonoBehaviour
{
    public event System.Action OnChanged;
    /// <summary>
    /// Copying the event into a local is not needed, since handlers are removed only in OnDestroy
    /// on the main thread.
    /// </summary>
    private void RaiseChanged() { if (OnChanged != null) OnChanged(); }

    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int BlendId = Shader.PropertyToID("_Blend");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    // Alpha-test cutout state. The _ALPHATEST_ON keyword and the 2450 render queue are
    // written together with AlphaClip + Cutoff so the material is configured directly.
    private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
    private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
    // Shared cutoff for the Cutout mode.
    public float cutoutThreshold = 0.15f;

    public ModelImporter modelImporter;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    private readonly System.Collections.Generic.HashSet<int> transparentSubmeshes = new System.Collections.Generic.HashSet<int>();
    // Submeshes that use alpha-test cutout rendering instead of plain opaque rendering.
    private readonly System.Collections.Generic.HashSet<int> cutoutSubmeshes = new System.Collections.Generic.HashSet<int>();

    // Set once a saved cutout set has been restored for the current model.
    public bool cutoutDecided;
    public int CutoutCount { get { return cutoutSubmeshes.Count; } }

    public void Initialize()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded += OnModelLoaded;
        }
        if (appManager != null)
        {
            appManager.OnStateChanged += OnAppStateChanged;
        }
        // When the PBR display reassigns the part materials, reapply the stored intent.
        if (paintEngine != null)
        {
            paintEngine.OnSmpPbrDisplayChanged += ReapplyAll;
        }
    }

    private void OnDestroy()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= OnModelLoaded;
        }
        if (appManager != null)
        {
            appManager.OnStateChanged -= OnAppStateChanged;
        }
        if (paintEngine != null)
        {
            paintEngine.OnSmpPbrDisplayChanged -= ReapplyAll;
        }
    }

    private void OnModelLoaded(GameObject model)
    {
        // New model: drop any leftover transparency choices.
        transparentSubmeshes.Clear();
        // Keeping the previous model's cutout choices would cut away parts of the new geometry.
        cutoutSubmeshes.Clear();
        cutoutDecided = false;
        RaiseChanged();
    }

    private void OnAppStateChanged(AppManager.AppState state)
    {
        // Defaults (no custom transparency, no cutout) need nothing reapplied.
        if (transparentSubmeshes.Count == 0 && cutoutSubmeshes.Count == 0) return;
        // Reapply when entering the paint or view state, since material swaps
        // can rebuild the renderer materials.
        if (state == AppManager.AppState.Painting || state == AppManager.AppState.Viewing)
        {
            ReapplyAll();
        }
    }

    public bool IsSubmeshTransparent(int submeshIndex)
    {
        return transparentSubmeshes.Contains(submeshIndex);
    }

    public void ToggleSubmesh(int submeshIndex)
    {
        SetSubmeshTransparent(submeshIndex, !IsSubmeshTransparent(submeshIndex));
    }

    public bool IsSubmeshCutout(int submeshIndex)
    {
        return cutoutSubmeshes.Contains(submeshIndex);
    }

    public System.Collections.Generic.List<int> CutoutIndices()
    {
        return new System.Collections.Generic.List<int>(cutoutSubmeshes);
    }

    /// <summary>
    /// Silent cutout toggle for undo/redo (mirrors SetSubmeshTransparentQuiet).
    /// </summary>
    public void SetSubmeshCutoutQuiet(int submeshIndex, bool cutout)
    {
        // Negative indices are ignored here, while SetSubmeshTransparent and ToggleSubmesh accept
        // them unchecked.
        if (submeshIndex < 0) return;
        if (cutout) cutoutSubmeshes.Add(submeshIndex);
        else cutoutSubmeshes.Remove(submeshIndex);
        ApplySurface(submeshIndex);
        RaiseChanged();
    }

    /// <summary>
    /// Replace the cutout set with a project's saved one. Submeshes in the set become
    /// cutouts; submeshes that left the set are reapplied without the cutout.
    /// </summary>
    public void RestoreCutoutSet(System.Collections.Generic.List<int> indices)
    {
        // A null list leaves the set and cutoutDecided untouched; an empty list clears every
        // cutout and still marks it decided.
        if (indices == null) return;
        cutoutDecided = true;
        var next = new System.Collections.Generic.HashSet<int>(indices);
        var changed = new System.Collections.Generic.List<int>();
        // The symmetric difference is taken before the set is replaced, so only submeshes whose
        // state actually flips get their material rewritten.
        foreach (var index in cutoutSubmeshes)
        {
            if (!next.Contains(index)) changed.Add(index);
        }
        foreach (var index in next)
        {
            if (!cutoutSubmeshes.Contains(index)) changed.Add(index);
        }
        cutoutSubmeshes.Clear();
        foreach (var index in next) cutoutSubmeshes.Add(index);
        for (int i = 0; i < changed.Count; i++)
        {
            ApplySurface(changed[i]);
        }
        // Also catches materials whose clip state drifted without a set change, such as an
        // importer-applied alpha clip.
        SyncClipState();
        // OnChanged fires only when membership changed, even though SyncClipState may have
        // rewritten materials.
        if (changed.Count > 0)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Cycle one mesh through Opaque -> Cutout -> Transparent -> Opaque. Transparent is for
    /// glass/visors (alpha blending, sorted after the opaque pass); Cutout is for
    /// all-or-nothing texels (hair, lashes, whiskers) clipped by alpha test.
    /// </summary>
    public void CycleSubmesh(int submeshIndex)
    {
        if (submeshIndex < 0) return;
        string status;
        // Transparent is checked first, so a submesh in both sets goes to Opaque and leaves both
        // sets.
        if (transparentSubmeshes.Contains(submeshIndex))
        {
            transparentSubmeshes.Remove(submeshIndex);
            cutoutSubmeshes.Remove(submeshIndex);
            // The message is 1-based: submesh 0 is reported as "Mesh 1".
            status = "Mesh " + (submeshIndex + 1) + " set to Opaque.";
        }
        else if (cutoutSubmeshes.Contains(submeshIndex))
        {
            cutoutSubmeshes.Remove(submeshIndex);
            transparentSubmeshes.Add(submeshIndex);
            status = "Mesh " + (submeshIndex + 1) + " set to Transparent - paint decals on the glass.";
        }
        else
        {
            cutoutSubmeshes.Add(submeshIndex);
            status = "Mesh " + (submeshIndex + 1) + " set to Cutout - see-through texels are cut away (hair, lashes, whiskers).";
        }
        ApplySurface(submeshIndex);
        if (statusBar != null)
        {
            statusBar.SetStatus(status);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Apply the stored surface intent - transparent wins over cutout wins over opaque - to
    /// one paint manager's material.
    /// </summary>
    public void ApplySurface(int submeshIndex)
    {
        // Passing only the transparent flag is enough because ApplyToSubmesh derives cutout
        // itself, giving transparent precedence over cutout over opaque.
        ApplyToSubmesh(submeshIndex, transparentSubmeshes.Contains(submeshIndex));
    }

    /// <summary>
    /// Make the clip state of every non-transparent submesh's material match the cutout set.
    /// </summary>
    public void SyncClipState()
    {
        if (paintEngine == null) return;
        // Submesh indices here are positions in activePaintManagers, the same index space the
        // transparent and cutout sets use.
        int count = paintEngine.activePaintManagers.Count;
        for (int i = 0; i < count; i++)
        {
            if (transparentSubmeshes.Contains(i)) continue;
            Material mat = GetSubmeshMaterial(i);
            // Queue 3000 or above means the material is already on the transparent path, so its
            // clip state is left to SetMaterialSurface.
            if (mat == null || mat.renderQueue >= 3000) continue; // transparent owns these
            bool clipped = mat.HasProperty(SurfaceId) && mat.GetFloat(SurfaceId) > 0.5f
                || mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT");
            if (clipped) continue; // transparent surface, left alone
            bool wantCutout = cutoutSubmeshes.Contains(i);
            bool hasCutout = (mat.HasProperty(AlphaClipId) && mat.GetFloat(AlphaClipId) > 0.5f)
                || mat.IsKeywordEnabled("_ALPHATEST_ON");
            // Only mismatched materials are rewritten, so calling this repeatedly costs nothing
            // once the clip state matches the set.
            if (wantCutout != hasCutout) ApplyToSubmesh(i, false);
        }
    }

    /// <summary>
    /// Turn off an alpha clip the importer applied to a material.
    /// </summary>
    public static void ClearImporterClip(Material mat)
    {
        if (mat == null) return;
        if (mat.HasProperty(AlphaClipId)) mat.SetFloat(AlphaClipId, 0f);
        mat.DisableKeyword("_ALPHATEST_ON");
        // Resetting to -1 only when the queue is exactly 2450 leaves any other custom queue the
        // importer chose untouched.
        if (mat.renderQueue == 2450) mat.renderQueue = -1;
    }

    /// <summary>
    /// The source material the paint manager's material was created from.
    /// </summary>
    private Material GetSubmeshSourceMaterial(int submeshIndex)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
        if (pm == null || pm.Material == null) return null;
        return pm.Material.SourceMaterial;
    }

    /// <summary>
    /// The submeshes currently marked transparent.
    /// </summary>
    public System.Collections.Generic.List<int> TransparentIndices()
    {
        return new System.Collections.Generic.List<int>(transparentSubmeshes);
    }

    /// <summary>
    /// Replace the transparency set with a project's saved one. Listed submeshes become
    /// transparent, every other one is restored to opaque. Silent, like the cutout restore.
    /// </summary>
    public void RestoreTransparentSet(System.Collections.Generic.List<int> indices)
    {
        if (indices == null) return;
        var next = new System.Collections.Generic.HashSet<int>(indices);
        var changed = new System.Collections.Generic.List<int>();
        foreach (var index in transparentSubmeshes)
        {
            if (!next.Contains(index)) changed.Add(index);
        }
        foreach (var index in next)
        {
            if (!transparentSubmeshes.Contains(index)) changed.Add(index);
        }
        // Unlike the cutout restore, an unchanged set returns early and skips both the material
        // writes and OnChanged.
        if (changed.Count == 0) return;
        transparentSubmeshes.Clear();
        foreach (var index in next) transparentSubmeshes.Add(index);
        for (int i = 0; i < changed.Count; i++)
        {
            // Each flipped submesh is applied with its new membership; ApplyToSubmesh also
            // reapplies its cutout state.
            ApplyToSubmesh(changed[i], next.Contains(changed[i]));
        }
        RaiseChanged();
    }

    /// <summary>
    /// Set one mesh's surface without a status message. Identical to
    /// <see cref="SetSubmeshTransparent"/> otherwise, but does nothing when the state
    /// is already the requested one.
    /// </summary>
    public void SetSubmeshTransparentQuiet(int submeshIndex, bool transparent)
    {
        // The early return keeps undo/redo from raising OnChanged for a no-op.
        if (IsSubmeshTransparent(submeshIndex) == transparent) return;
        if (transparent) transparentSubmeshes.Add(submeshIndex); else transparentSubmeshes.Remove(submeshIndex);
        ApplyToSubmesh(submeshIndex, transparent);
        RaiseChanged();
    }

    public void SetSubmeshTransparent(int submeshIndex, bool transparent)
    {
        if (transparent) transparentSubmeshes.Add(submeshIndex); else transparentSubmeshes.Remove(submeshIndex);
        ApplyToSubmesh(submeshIndex, transparent);
        if (statusBar != null)
        {
            statusBar.SetStatus(transparent
                ? "Mesh " + (submeshIndex + 1) + " set to Transparent - paint decals on the glass."
                : "Mesh " + (submeshIndex + 1) + " set to Opaque.");
        }
        RaiseChanged();
    }

    /// <summary>
    /// Re-apply stored surface intent after the model's materials are rebuilt.
    /// </summary>
    public void ReapplyAll()
    {
        foreach (int index in transparentSubmeshes)
        {
            ApplySurface(index);
        }

        // Transparent ones were already applied in the first loop and would only be rewritten
        // again.
        foreach (int index in cutoutSubmeshes)
        {
            if (!transparentSubmeshes.Contains(index))
            {
                ApplySurface(index);
            }
        }
    }

    public void ApplyToSubmesh(int submeshIndex, bool transparent)
    {
        Material mat = GetSubmeshMaterial(submeshIndex);
        if (mat == null) return;
        SetMaterialSurface(mat, transparent);
        // Cutout only applies to opaque meshes - transparency wins if both are somehow set.
        bool cutout = !transparent && cutoutSubmeshes.Contains(submeshIndex);
        SetMaterialCutout(mat, cutout);
        // A plain opaque mesh carries no clip; make sure any leftover importer clip
        // on its source material is off too.
        if (!transparent && !cutout)
        {
            // Skipped when the source is the same object as the live material.
            Material authored = GetSubmeshSourceMaterial(submeshIndex);
            // If the source and live material are one object, clearing the importer clip would
            // undo the cutout state just written above.
            if (authored != mat) ClearImporterClip(authored);
        }
    }

    private Material GetSubmeshMaterial(int submeshIndex)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer ren = pm.ObjectForPainting.GetComponent<Renderer>();
        if (ren == null) return null;
        // sharedMaterials is edited in place, so every renderer slot holding the same material
        // instance changes with it.
        Material[] mats = ren.sharedMaterials;
        int mi = pm.SubMesh;
        // SubMesh selects a slot in sharedMaterials; an out-of-range slot yields no material, and
        // every caller then skips the write.
        if (mi < 0 || mi >= mats.Length) return null;
        return mats[mi];
    }

    // Writes the surface properties (_Surface, _Blend, _SrcBlend, _DstBlend, _ZWrite) and
    // co-writes the _SURFACE_TYPE_TRANSPARENT keyword + matching render queue so the
    // material is configured directly.
    private void SetMaterialSurface(Material mat, bool transparent)
    {
        if (transparent)
        {
            mat.SetOverrideTag("RenderType", "Transparent");
            if (mat.HasProperty(SurfaceId)) mat.SetFloat(SurfaceId, 1f);
            if (mat.HasProperty(BlendId)) mat.SetFloat(BlendId, 0f);
            if (mat.HasProperty(SrcBlendId)) mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty(DstBlendId)) mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty(ZWriteId)) mat.SetFloat(ZWriteId, 0f);
            // Plain alpha blending: no alpha test and no premultiplied alpha.
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = 3000; // Transparent; drawn after the opaque meshes
            // Base alpha is forced to 1 so blending follows texture alpha and painted decal alpha
            // rather than a leftover tint alpha.
            SetBaseAlpha(mat, 1f);
        }
        else
        {
            mat.SetOverrideTag("RenderType", "Opaque");
            if (mat.HasProperty(SurfaceId)) mat.SetFloat(SurfaceId, 0f);
            if (mat.HasProperty(SrcBlendId)) mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty(DstBlendId)) mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.Zero);
            if (mat.HasProperty(ZWriteId)) mat.SetFloat(ZWriteId, 1f);
            mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // -1 hands the queue back to the shader, which clears a 2450 or 3000 set earlier.
            mat.renderQueue = -1; // shader default
            SetBaseAlpha(mat, 1f);
        }
    }

    // Writes the alpha-test state: _AlphaClip and _Cutoff, plus the _ALPHATEST_ON keyword and
    // the AlphaTest render queue (2450) so the material is configured directly.
    private void SetMaterialCutout(Material mat, bool cutout)
    {
        if (cutout)
        {
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            // Properties are written only when the shader has them, but the keyword and queue are
            // always set, so shaders without _AlphaClip still switch to alpha test.
            if (mat.HasProperty(AlphaClipId)) mat.SetFloat(AlphaClipId, 1f);
            // Clamp01 keeps a threshold set outside 0..1 from discarding every texel or none; for
            // example 1.4 becomes 1.
            if (mat.HasProperty(CutoffId)) mat.SetFloat(CutoffId, Mathf.Clamp01(cutoutThreshold));
            mat.EnableKeyword("_ALPHATEST_ON");
            // Setting the queue last overrides the -1 that SetMaterialSurface wrote just before in
            // the opaque branch.
            mat.renderQueue = 2450; // AlphaTest; drawn after the opaque mesh and before transparent
        }
        else
        {
            // The render queue and RenderType tag are left as SetMaterialSurface set them, so
            // turning cutout off must follow a surface write to drop the 2450 queue.
            if (mat.HasProperty(AlphaClipId)) mat.SetFloat(AlphaClipId, 0f);
            mat.DisableKeyword("_ALPHATEST_ON");
        }
    }

    private void SetBaseAlpha(Material mat, float alpha)
    {
        if (mat.HasProperty(BaseColorId))
        {
            Color c = mat.GetColor(BaseColorId);
            c.a = alpha;
            mat.SetColor(BaseColorId, c);
        }
        if (mat.HasProperty(ColorId))
        {
            Color c = mat.GetColor(ColorId);
            c.a = alpha;
            mat.SetColor(ColorId, c);
        }
    }
}
