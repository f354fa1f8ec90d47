/*
 * Fills the visible, unlocked, initialized parts of the loaded model with one gradient wash laid
 * in a single shared projection. FillWholeModel gathers the eligible parts and their combined
 * world bounds. It then bakes either a linear strip or a radial square texture from the
 * GradientManager, and works out a projection length and anchor so the gradient spans the whole
 * model. It sets the LayerManager's tile anchor override to that anchor, fills each part's submesh
 * inside one undo group, and restores the override in a finally block. Results land in the last*
 * fields, and the most recent baked texture is destroyed when replaced or when this component is
 * destroyed.
 */
using UnityEngine;
using System.Collections.Generic;
using XDPaint;

public class GradientModelFill : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public GradientManager gradientManager;
    public SubmeshVisibilityController submeshVisibility;
    public DecalSettings decalSettings;

    [Tooltip("Linear mode lays the gradient along this camera's screen right. " +
             "Falls back to Camera.main, which is this app's View camera.")]
    public Camera viewCamera;
    public int linearTextureWidth = 256;
    public int radialTextureSize = 512;

    /// <summary>
    /// Outcome of the latest FillWholeModel call: lastPartsFilled is the summed return of
    /// FillComponentTriplanar, and lastPartsWaiting counts parts skipped because they were not yet
    /// initialized.
    /// </summary>
    public int lastPartsFilled;
    public int lastPartsWaiting;
    public Texture2D lastTexture;
    public string lastRefusal = "";

    // ------------------------------------------------------------------

    // One mesh, end to end: a gradient from one end of the model to the other.
    public int FillWholeModel()
    {
        // Cleared first so that a refusal or count from an earlier call is never read as this
        // call's result.
        lastRefusal = "";
        lastPartsFilled = 0;
        lastPartsWaiting = 0;

        if (paintEngine == null || layerManager == null || gradientManager == null)
        {
            lastRefusal = "Fill Model is not wired.";
            return 0;
        }

        // Camera.main is stored back into the field, so later calls reuse it without looking it up
        // again.
        if (viewCamera == null) viewCamera = Camera.main;

        if (viewCamera == null)
        {
            lastRefusal = "There is no camera to lay the gradient out from.";
            return 0;
        }

        int count = paintEngine.activePaintManagers.Count;
        if (count == 0)
        {
            lastRefusal = "Load a model first.";
            return 0;
        }

        // ------------------------------------------------------------------
        // Which parts take the wash. A part is skipped while it is hidden or
        // locked. A part that has not been made paintable yet is skipped and
        // counted as waiting.
        // ------------------------------------------------------------------

        var parts = new List<PaintManager>();
        var partRenderers = new List<Renderer>();
        var partMeshes = new List<Mesh>();
        // A default Bounds sits at the origin with zero size. The first renderer's bounds
        // therefore seed the box, so Encapsulate does not also stretch it to the world origin.
        Bounds overall = new Bounds();
        bool anyBounds = false;

        for (int i = 0; i < count; i++)
        {
            // Hidden and locked state are looked up by the same index i that picks the paint
            // manager, so the controller's numbering is read in activePaintManagers order.
            if (submeshVisibility != null && (submeshVisibility.IsSubmeshHidden(i) || submeshVisibility.IsSubmeshLocked(i)))
                continue;

            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;

            if (!pm.Initialized)
            {
                lastPartsWaiting++;
                continue;
            }

            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;

            Renderer rend = pm.gameObject.GetComponent<Renderer>();
            Mesh mesh = MeshOf(pm.gameObject, rend);

            // GetTriangles below needs a readable mesh, and a part with no renderer has nothing to
            // pass to the fill.
            if (rend == null || mesh == null || !mesh.isReadable) continue;

            int sub = pm.SubMesh;
            // An out-of-range SubMesh would make GetTriangles throw, so such a part is dropped
            // here.
            if (sub < 0 || sub >= mesh.subMeshCount) continue;

            parts.Add(pm);
            partRenderers.Add(rend);
            partMeshes.Add(mesh);

            if (!anyBounds) { overall = rend.bounds; anyBounds = true; }
            else overall.Encapsulate(rend.bounds);
        }

        if (parts.Count == 0)
        {
            // Any waiting part selects the hint about making parts paintable; otherwise the
            // hidden-or-locked message is shown.
            lastRefusal = lastPartsWaiting > 0
                ? "No part is ready to paint yet. Rest the pointer on a part to make it paintable."
                : "Every part is hidden or locked.";
            return 0;
        }

        // ------------------------------------------------------------------
        // The gradient texture, and the projection laid over every part.
        // ------------------------------------------------------------------

        bool isRadial = gradientManager.fillMode == GradientManager.FillMode.Radial;

        // Margin at each end of the strip, held at the end colour.
        float margin  = 2f / Mathf.Max(8, isRadial ? radialTextureSize : linearTextureWidth);
        // Example: with linearTextureWidth 256, margin is 2/256 = 0.0078125 and usable01 is
        // 0.984375, so about two texels at each end hold the end colours.
        float usable01 = 1f - 2f * margin;

        Vector3 pos  = overall.center;
        Vector3 size = overall.extents;

        // The origin of the gradient, worked out once. Every part is painted in this one projection.
        Vector3 centre;
        float axisLen;
        LayerManager.TextureFillMode mode;
        Vector3 axisOverride;
        Texture2D bake;

        if (isRadial)
        {
            // Square outward from the middle of the model, reaching past its bounds in every direction.
            float halfDiagonal = Mathf.Max(0.0001f, size.magnitude);
            // Dividing by usable01 widens the square so that its margins fall outside the model.
            // rimUv (usable01 × 0.5) times axisLen works out to exactly halfDiagonal. Example:
            // halfDiagonal 1 with usable01 0.9921875 gives an axisLen of about 2.0157.
            axisLen   = 2f * halfDiagonal / usable01;
            // Shifting back by half of axisLen on every axis puts the middle of the square at the
            // bounds centre.
            centre    = pos - Vector3.one * (axisLen * 0.5f);

            mode = LayerManager.TextureFillMode.Triplanar;
            axisOverride = Vector3.right;

            bake = BakeRadial(usable01 * 0.5f);
        }
        else
        {
            // A line across the screen.
            Vector3 axis = viewCamera.transform.right;
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
            axis.Normalize();

            // How far the model reaches across that line, measured along it.
            float reach = Mathf.Abs(size.x * axis.x) + Mathf.Abs(size.y * axis.y) + Mathf.Abs(size.z * axis.z);
            reach = Mathf.Max(0.0001f, reach);

            // As in the radial case, the strip is stretched by 1/usable01 so its margins lie past
            // both sides of the model. Its start is placed half of axisLen behind the bounds
            // centre along the axis.
            axisLen = 2f * reach / usable01;
            centre  = pos - axis * (axisLen * 0.5f);

            // One strip along that line, and the whole model across it.
            mode = LayerManager.TextureFillMode.Directional;
            axisOverride = axis;

            bake = BakeLinear(margin);
        }

        // Each bake makes a new texture, so the previous one is destroyed here to avoid leaking
        // it.
        if (lastTexture != null && lastTexture != bake)
            Destroy(lastTexture);
        lastTexture = bake;

        // ------------------------------------------------------------------
        // Opacity and whether this fill seals the seams it opens.
        // ------------------------------------------------------------------

        float opacity = decalSettings != null ? Mathf.Clamp01(decalSettings.targetAlpha) : 1f;
        bool sealSeams = UserPreferences.GetAutoSeamFix(true);

        int totalFilled = 0;

        // The caller's override is saved so that the finally block can put it back, even if a fill
        // throws.
        bool previousOverrideOn = layerManager.tileAnchorOverrideOn;
        Vector3 previousOverride = layerManager.tileAnchorOverride;

        // All the parts are filled inside one undo group, which the finally block closes.
        paintEngine.BeginUndoGroup(true);
        try
        {
            layerManager.tileAnchorOverrideOn = true;
            layerManager.tileAnchorOverride   = centre;

            for (int k = 0; k < parts.Count; k++)
            {
                Mesh mesh = partMeshes[k];
                int sub = parts[k].SubMesh;

                int[] sel = mesh.GetTriangles(sub);
                // Fewer than three indices make no triangle, so that part is skipped.
                if (sel == null || sel.Length < 3) continue;

                // Only this part's submesh.
                var subs = new List<int>[mesh.subMeshCount];
                for (int s = 0; s < subs.Length; s++) subs[s] = new List<int>();
                subs[sub].AddRange(sel);

                // Each call's return value is added up, and that total becomes lastPartsFilled.
                totalFilled += layerManager.FillComponentTriplanar(
                    partRenderers[k], mesh, subs, bake,
                    Color.white, axisLen, mode, axisOverride, Vector2.zero, opacity, sealSeams);
            }
        }
        finally
        {
            layerManager.tileAnchorOverrideOn = previousOverrideOn;
            layerManager.tileAnchorOverride   = previousOverride;
            paintEngine.EndUndoGroup(true);
        }

        lastPartsFilled = totalFilled;

        if (totalFilled == 0)
            lastRefusal = "Nothing filled - the parts may be locked or the layer hidden.";

        return totalFilled;
    }

    // ------------------------------------------------------------------

    private static Mesh MeshOf(GameObject go, Renderer rend)
    {
        // The MeshFilter's mesh is preferred, then a SkinnedMeshRenderer's. With neither, null is
        // returned and the caller skips the part.
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
        return smr != null ? smr.sharedMesh : null;
    }

    // One colour per column, repeated down the 4 rows.
    private Texture2D BakeLinear(float margin)
    {
        int w = Mathf.Max(8, linearTextureWidth);
        int h = 4;

        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
        t.name = "GradientModelFill_Linear";
        t.filterMode = FilterMode.Bilinear;

        Color[] px = new Color[w * h];
        float usable01 = 1f - 2f * margin;

        for (int x = 0; x < w; x++)
        {
            // u is the centre of texel x. g01 maps the range [margin, 1 − margin] onto [0, 1] and
            // clamps outside it. Example with w 256: texel 0 gives 0, and texel 2 gives (0.00977 −
            // 0.00781) / 0.984 ≈ 0.002.
            float u = (x + 0.5f) / w;
            float g01 = Mathf.Clamp01((u - margin) / usable01);

            Color c = gradientManager.Evaluate(g01);

            for (int y = 0; y < h; y++)
                px[y * w + x] = c;
        }

        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    // The gradient runs outward from the middle of the square to rimUv, read through a 256-entry table.
    private Texture2D BakeRadial(float rimUv)
    {
        int s = Mathf.Max(8, radialTextureSize);

        Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false, false);
        t.name = "GradientModelFill_Radial";
        t.filterMode = FilterMode.Bilinear;

        const int look = 256;
        Color[] lut = new Color[look];
        for (int i = 0; i < look; i++)
        {
            // The 256-entry table means Evaluate runs 256 times rather than once per pixel.
            lut[i] = gradientManager.Evaluate(i / (look - 1f));
        }

        Color[] px = new Color[s * s];

        float safeRim = Mathf.Max(0.0001f, rimUv);

        for (int y = 0; y < s; y++)
        {
            // u and v are texel centres shifted into −0.5…0.5, measured from the middle of the
            // square.
            float v = (y + 0.5f) / s - 0.5f;

            for (int x = 0; x < s; x++)
            {
                float u = (x + 0.5f) / s - 0.5f;

                // Example: with rimUv 0.496, a corner texel about 0.707 from the middle divides to
                // more than 1 and is clamped to 1.
                float d01 = Mathf.Sqrt(u * u + v * v) / safeRim;
                d01 = Mathf.Clamp01(d01);

                // Past the rim it holds the end colour.
                px[y * s + x] = lut[Mathf.RoundToInt(d01 * (look - 1f))];
            }
        }

        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    private void OnDestroy()
    {
        // Destroys the last baked texture, since nothing else holds it.
        if (lastTexture != null) Destroy(lastTexture);
    }
}
