using PaintCore;
using UnityEngine;

/// <summary>
/// Blends one vector layer's render texture over what lies below it, through
/// the resolve material. Temporaries are colour-only, point-filtered and
/// clamped, sized like the layer they serve.
/// </summary>
public static class VectorLayerBlend
{
    /// <summary>
    /// Temporaries copy the layer's size and format but never carry mips, MSAA or depth, so every
    /// blit into them is a plain colour copy.
    /// </summary>
    private static RenderTextureDescriptor Desc(RenderTexture like)
    {
        RenderTextureDescriptor d = like.descriptor;
        d.useMipMap               = false;
        d.autoGenerateMips        = false;
        d.msaaSamples             = 1;    // colour only, no depth buffer
        d.depthBufferBits         = 0;
        return d;
    }

    private static RenderTexture Temp(RenderTexture like)
    {
        RenderTexture rt = RenderTexture.GetTemporary(Desc(like));
        // Point filtering and clamping keep texel-for-texel blits from bleeding neighbours or
        // wrapping edge pixels across.
        rt.filterMode = FilterMode.Point; rt.wrapMode = TextureWrapMode.Clamp;
        return rt;
    }

    /// <summary>
    /// `below` + layer in ONE resolve pass at full layer opacity, written into
    /// a new temporary that the caller owns. A missing `below` resolves
    /// against `blank` at alpha 0 instead of reading as black. Ownership of
    /// `below` passes here (it is released).
    /// </summary>
    public static RenderTexture BelowPlusLayer(Material resolveMat, RenderTexture below,
        RenderTexture layerRt, Color blank)
    {
        RenderTexture dst = Temp(layerRt);
        RenderTexture under = below;
        RenderTexture cleared = null;
        if (under == null)
        {
            cleared = Temp(layerRt);
            // The previous render target is restored afterwards so the clear does not leave the
            // caller's active target changed.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = cleared;
            // Alpha is forced to 0 so the blank colour contributes nothing where the layer itself
            // is transparent.
            GL.Clear(false, true, new Color(blank.r, blank.g, blank.b, 0f));
            RenderTexture.active = prev;
            under = cleared;
        }
        resolveMat.SetTexture("_DstTex", under);
        resolveMat.SetFloat("_LayerOpacity", 1f);
        Graphics.Blit(layerRt, dst, resolveMat, 0);
        if (cleared    != null) RenderTexture.ReleaseTemporary(cleared);
        if (below      != null) RenderTexture.ReleaseTemporary(below);
        return dst;
    }

    /// <summary>Turn the scratch into the resolved result (pass 1), grow it
    /// across the mesh's seams when a dilate mesh is given, then composite it
    /// over a copy of the layer back into the layer (pass 0, full opacity).
    /// </summary>
    public static void ResolveOver(Material resolveMat, RenderTexture scratch,
        RenderTexture layerRt, Mesh dilateMesh, int subMesh)
    {
        RenderTexture resolved = Temp(layerRt);
        RenderTexture grown = Temp(layerRt);
        try
        {
            Graphics.Blit(scratch, resolved, resolveMat, 1); // resolve the scratch
            if (dilateMesh != null)
                PaintIn3D.CwDilate.Dilate(resolved, dilateMesh, 0, 0, subMesh);
            // The layer cannot be sampled and written in the same blit, so a copy of it serves as
            // `_DstTex` while pass 0 writes back into the layer.
            Graphics.Blit(layerRt, grown);
            resolveMat.SetTexture("_DstTex", grown);
            resolveMat.SetFloat("_LayerOpacity", 1f);
            Graphics.Blit(resolved, layerRt, resolveMat, 0);
        }
        finally
        {
            // The active target is cleared before the temporaries go back to the pool, so neither
            // is left bound as the render target.
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(resolved);
            RenderTexture.ReleaseTemporary(grown);
        }
    }
}
