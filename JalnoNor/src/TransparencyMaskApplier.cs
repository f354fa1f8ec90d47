// The project's transparency applier: multiplies the painted mask, decal see-through and track alpha per part and hands the result to the part's material.
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Per part, multiplies the <see cref="TransparencyMask"/> alpha with the see-through alpha of
/// <see cref="PbrDecalAlpha"/> and <see cref="RibbonPathTrackAlpha"/> (both point themselves
/// here when they find this component) and sets the product on the part's live material as
/// <see cref="MaskProperty"/>. Rebuilds only when one of the sources changed.
/// </summary>
public class TransparencyMaskApplier : MonoBehaviour
{
    /// <summary>
    /// The material property that receives the combined texture, or null when a part has no source.
    /// </summary>
    public const string MaskProperty = "_TransparencyMask";

    public TransparencyMask transparencyMask;
    public PaintEngine paintEngine;
    public PbrDecalAlpha decalAlpha;
    public RibbonPathTrackAlpha trackAlpha;

    /// <summary>
    /// One combined texture per paint manager, in the same order; ApplyAll grows or trims the list
    /// to the manager count and destroys the textures it drops.
    /// </summary>
    public List<Texture2D> combined = new List<Texture2D>();
    public int applies;
    private int lastSignature = int.MinValue;

    private void LateUpdate()
    {
        if (transparencyMask == null) transparencyMask = FindObjectOfType<TransparencyMask>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        // Without a paint engine there are no parts to apply to, so nothing is rebuilt and the
        // stored signature is left as it was.
        if (paintEngine == null || paintEngine.activePaintManagers == null) return;
        int sig = Signature();
        if (sig == lastSignature) return;
        lastSignature = sig;
        ApplyAll();
    }

    private int Signature()
    {
        // Hashes the part count, the mask version and transparency flag, and both sources' rebuild
        // counters, so a change in any of them triggers ApplyAll. The flag adds 7919 to the
        // version so that toggling it changes the value even at the same version, and a missing
        // source adds -1.
        int h = 17;
        h = h * 31 + paintEngine.activePaintManagers.Count;
        h = h * 31 + (transparencyMask != null ? transparencyMask.version + (transparencyMask.hasTransparency ? 1 : 0) * 7919 : -1);
        h = h * 31 + (decalAlpha != null ? decalAlpha.rebuilds : -1);
        h = h * 31 + (trackAlpha != null ? trackAlpha.rebuilds : -1);
        return h;
    }

    /// <summary>Rebuilds the product for every part and sets it on the part's material (cleared where every source is opaque).</summary>
    public void ApplyAll()
    {
        applies++;
        List<PaintManager> pms = paintEngine.activePaintManagers;
        // Textures for parts that no longer exist are destroyed before they are dropped from the
        // list.
        while (combined.Count > pms.Count)
        {
            if (combined[combined.Count - 1] != null) Destroy(combined[combined.Count - 1]);
            combined.RemoveAt(combined.Count - 1);
        }
        while (combined.Count < pms.Count) combined.Add(null);
        for (int p = 0; p < pms.Count; p++)
        {
            PaintManager pm = pms[p];
            if (pm == null) continue;
            // The painted mask counts only when transparency is on and this part is marked
            // transparent.
            RenderTexture mask = transparencyMask != null && transparencyMask.hasTransparency && transparencyMask.IsTransparentSubmesh(p)
                ? transparencyMask.GetMaskRTByIndex(p) : null;
            RenderTexture decal = decalAlpha != null ? decalAlpha.AlphaFor(p) : null;
            RenderTexture covered = trackAlpha != null ? trackAlpha.CoveredAlphaFor(p, pm) : null;
            // The covered track alpha is preferred over the plain one; it is a temporary render
            // texture and is released below once read.
            RenderTexture track = covered != null ? covered : (trackAlpha != null ? trackAlpha.AlphaFor(p) : null);
            Texture2D tex = null;
            if (mask != null || decal != null || track != null)
                tex = Multiply(combined[p], mask, decal, track);
            if (covered != null) RenderTexture.ReleaseTemporary(covered);
            // When every source is missing, the part's old texture is destroyed and null is set on
            // the material, which clears the property.
            if (tex == null && combined[p] != null)
            {
                Destroy(combined[p]);
            }
            combined[p] = tex;
            Material mat = LiveMaterial(pm);
            if (mat != null) mat.SetTexture(MaskProperty, tex);
        }
    }

    private static Texture2D Multiply(Texture2D reuse, RenderTexture a, RenderTexture b, RenderTexture c)
    {
        // The first non-null source sets the output size; ApplyAll calls this only when at least
        // one source is non-null.
        RenderTexture first = a != null ? a : (b != null ? b : c);
        int w = first.width, h = first.height;
        Texture2D tex = reuse;
        if (tex == null || tex.width != w || tex.height != h)
        {
            if (tex != null) Destroy(tex);
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "TransparencyCombined" };
        }
        Texture2D ta = Read(a), tb = Read(b), tc = Read(c);
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            // Sampling at texel centres resamples sources of other sizes bilinearly onto the
            // output grid: a 256 mask under a 512 output is read at u = (x + 0.5) / 512.
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                // A missing source samples as 1 and leaves the product unchanged: 0.5 × 0.8 × 1
                // gives 0.4, which is stored as alpha 102 on white.
                float alpha = Sample(ta, u, v) * Sample(tb, u, v) * Sample(tc, u, v);
                px[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false);
        // The CPU copies exist only for sampling and are destroyed once the pixels are written.
        if (ta != null) Destroy(ta);
        if (tb != null) Destroy(tb);
        if (tc != null) Destroy(tc);
        return tex;
    }

    private static float Sample(Texture2D t, float u, float v)
    {
        return t != null ? t.GetPixelBilinear(u, v).a : 1f;
    }

    private static Texture2D Read(RenderTexture rt)
    {
        if (rt == null) return null;
        // The previously active render texture is restored after ReadPixels so other rendering is
        // not redirected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        t.Apply(false);
        RenderTexture.active = prev;
        return t;
    }

    private static Material LiveMaterial(PaintManager pm)
    {
        if (pm.ObjectForPainting == null) return null;
        Renderer ren = pm.ObjectForPainting.GetComponent<Renderer>();
        if (ren == null) return null;
        Material[] mats = ren.sharedMaterials;
        // The part's submesh index picks its slot in the renderer's shared materials; an index out
        // of range gives no material.
        return pm.SubMesh >= 0 && pm.SubMesh < mats.Length ? mats[pm.SubMesh] : null;
    }

    private void OnDestroy()
    {
        for (int i = 0; i < combined.Count; i++) if (combined[i] != null) Destroy(combined[i]);
        combined.Clear();
    }
}
