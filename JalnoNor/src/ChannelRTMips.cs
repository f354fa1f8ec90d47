using XDPaint;
using XDPaint.Core;
using JalnoNor.PBR;
using UnityEngine;

// Mipmapped per-channel result RTs. The channel stack's result RenderTexture
// is allocated with no mip chain. This flips it to mipmapped + trilinear +
// anisotropic IN PLACE, so references to the same RenderTexture stay valid,
// then replays PaintManager.Render() so the mip levels hold real content.
// Only the composite result is mipped.
public static class ChannelRtMips
{
    /// <summary>
    /// Applied to every RT flipped afterwards; RTs already flipped keep the value they were created
    /// with.
    /// </summary>
    public static int anisoLevel = 8;

    // Idempotent. Returns true when the RT was flipped.
    public static bool Ensure(PaintManager pm)
    {
        if (pm == null || !pm.Initialized) return false;
        RenderTexture rt = pm.GetResultRenderTexture();
        if (rt == null) return false;
        // Already mipmapped with auto-generation means nothing to do, which makes repeat calls
        // cheap.
        if (rt.useMipMap && rt.autoGenerateMips) return false;

        // Mip settings cannot change on a created RT, so it is released and recreated; this drops
        // its contents, hence the Render below.
        if (rt.IsCreated()) rt.Release();
        rt.useMipMap = true;
        rt.autoGenerateMips = true;
        rt.filterMode = FilterMode.Trilinear;
        rt.anisoLevel = anisoLevel;
        rt.Create();
        pm.Render(); // restore: re-composite so the mip levels are filled
        return true;
    }
}
