/*
 * Copies the normal and height channel render textures of a paint manager's channel managers and
 * binds them to a material's detail properties. Each snapshot is taken once per albedo manager and
 * reused until ReleaseSnapshots, so strokes painted afterwards do not show until the next release.
 * A disabled or unavailable channel gets a 0 flag and a neutral built-in texture, and the bound
 * results are recorded in the last*Bound fields.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// Binds snapshots of the normal and height paint channels to a material as detail maps.
public class SandingDetailMaps : MonoBehaviour
{
    public PaintEngine paintEngine;

    public float mapStrength = 1f;    // detail shading amplitude
    public float sampleTexels = 2f;   // detail sample step, in texels

    public bool useNormalMap;
    public bool useHeightMap;
    /// <summary>
    /// Record whether the most recent Bind actually attached a snapshot, which can be false even
    /// when the matching use flag is set.
    /// </summary>
    public bool lastNormalBound;
    public bool lastHeightBound;
    private readonly Dictionary<XDPaint.PaintManager, UnityEngine.RenderTexture> normalSnaps = new Dictionary<XDPaint.PaintManager, UnityEngine.RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, UnityEngine.RenderTexture> heightSnaps = new Dictionary<XDPaint.PaintManager, UnityEngine.RenderTexture>();

    public bool AnyEnabled() { return useNormalMap || useHeightMap; }

    public void Bind(Material mat, XDPaint.PaintManager albedoPm)
    {
        if (mat == null) return;
        // A snapshot is only taken when its channel is enabled; an unavailable channel yields null
        // here and is not cached.
        RenderTexture n = useNormalMap ? Snapshot(albedoPm, JalnoNor.PBR.PaintChannel.Normal, normalSnaps) : null;
        RenderTexture hh = useHeightMap ? Snapshot(albedoPm, JalnoNor.PBR.PaintChannel.Height, heightSnaps) : null;
        lastNormalBound = n != null;
        lastHeightBound = hh != null;
        mat.SetFloat("_UseDetailNormal", n != null ? 1f : 0f);
        // Falls back to Unity's built-in flat normal texture and mid-gray texture, so the shader
        // samples neutral values when the flag is 0.
        mat.SetTexture("_DetailNormalTex", n != null ? n : Texture2D.normalTexture);
        mat.SetFloat("_UseDetailHeight", hh != null ? 1f : 0f);
        mat.SetTexture("_DetailHeightTex", hh != null ? hh : Texture2D.grayTexture);
        mat.SetFloat("_DetailStrength", Mathf.Max(0f, mapStrength));
        // Step is clamped to 0.5–16 texels and strength to zero or more before it reaches the
        // shader.
        mat.SetFloat("_DetailStep", Mathf.Clamp(sampleTexels, 0.5f, 16f));
        mat.SetFloat("_DetailHeightBase", HeightBase(albedoPm));
    }

    public void ReleaseSnapshots()
    {
        // Snapshots come from Unity's temporary pool, so each one is handed back before the
        // dictionaries forget it.
        foreach (var k in normalSnaps.Values) if (k != null) RenderTexture.ReleaseTemporary(k);
        normalSnaps.Clear();
        foreach (var k in heightSnaps.Values) if (k != null) RenderTexture.ReleaseTemporary(k);
        heightSnaps.Clear();
    }

    void OnDestroy()
    {
        ReleaseSnapshots();
    }

    private RenderTexture Snapshot(XDPaint.PaintManager albedoPm, JalnoNor.PBR.PaintChannel ch, Dictionary<XDPaint.PaintManager, UnityEngine.RenderTexture> snaps)
    {
        if (albedoPm == null || paintEngine == null) return null;
        // Cached per paint manager until the snapshots are released.
        if (snaps.TryGetValue(albedoPm, out RenderTexture cached) && cached != null) return cached;
        // A missing or uninitialized channel manager returns null without caching, so the next
        // Bind tries again.
        XDPaint.PaintManager pm = paintEngine.ChannelManagerFor(albedoPm, ch);
        if (pm == null || !pm.Initialized) return null;
        RenderTexture src = pm.GetResultRenderTexture();
        if (src == null) return null;
        // Copies the live texture's descriptor but drops mips, MSAA and depth, giving a
        // single-level color target for the blit.
        RenderTextureDescriptor d = src.descriptor;
        d.useMipMap = false;
        d.autoGenerateMips = false;
        d.msaaSamples = 1;
        d.depthBufferBits = 0;
        RenderTexture snap = RenderTexture.GetTemporary(d);
        snap.filterMode = FilterMode.Bilinear;
        snap.wrapMode = TextureWrapMode.Clamp;
        Graphics.Blit(src, snap);   // decouple from the live paint RT
        snaps[albedoPm] = snap;
        return snap;
    }

    private float HeightBase(XDPaint.PaintManager albedoPm)
    {
        // Neutral height of the display material; 0.5 when unknown.
        if (paintEngine == null || albedoPm == null) return 0.5f;
        Material dm = paintEngine.GetDisplayMaterial(albedoPm);
        return dm != null && dm.HasProperty("_HeightBase") ? dm.GetFloat("_HeightBase") : 0.5f;
    }
}
