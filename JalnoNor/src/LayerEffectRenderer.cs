/*
 * Draws one layer's effects into a caller-owned target texture. Apply extracts the layer's alpha
 * once, then builds a blurred or grown mask from it for each enabled shadow, glow, inner,
 * film-edge or stroke effect. It binds those masks and every effect's uniforms on one shared
 * material and composites them in a final blit from the source. Every intermediate comes from
 * Temp, which records it in a shared list, and ReleaseTemps returns the whole list to the pool at
 * the end of Apply, so masks only live for one call. Callers get a size-matched target from
 * EnsureTarget first, because Apply does nothing without one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class LayerEffectRenderer : MonoBehaviour
{
    /// <summary>
    /// Cached property IDs for the uniforms Separable sets on every blur or dilate pass; the other
    /// uniforms are set by name.
    /// </summary>
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int DirId = Shader.PropertyToID("_Dir");
    private static readonly int RadiusId = Shader.PropertyToID("_Radius");

    public Material material;
    /// <summary>
    /// rendersThisFrame restarts at zero on the first Apply of each new Time.frameCount, while
    /// rendersTotal only ever grows.
    /// </summary>
    public int rendersThisFrame = 0;
    public int rendersTotal = 0;

    /// <summary>
    /// Starts at -1 so the very first Apply is treated as a new frame.
    /// </summary>
    private int lastFrame = -1;
    /// <summary>
    /// Every temporary obtained through Temp during the current Apply, held until ReleaseTemps
    /// hands them back.
    /// </summary>
    private readonly List<RenderTexture> temps = new List<RenderTexture>();

    /// <summary>
    /// Returns true once a material exists, building it from the hidden shader on the first
    /// successful call; while the shader cannot be found it warns and returns false on every call.
    /// </summary>
    public bool EnsureMaterial()
    {
        if (material != null) return true;
        Shader shader = Shader.Find("Hidden/JalnoNor/LayerEffects");
        if (shader == null)
        {
            Debug.LogWarning("[LayerEffects] shader Hidden/JalnoNor/LayerEffects not found - effects draw nothing.");
            return false;
        }
        material = new Material(shader);
        // Kept out of the hierarchy and scene saves, so OnDestroy must destroy it explicitly.
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>
    /// Reuses target only when its size matches src; otherwise the old texture is released and
    /// destroyed and a new ARGB32 one is created. Callers must keep the returned reference, for
    /// example a 1024x1024 target passed with a 2048x2048 source comes back as a different object,
    /// and null in yields a fresh texture.
    /// </summary>
    public RenderTexture EnsureTarget(Texture src, RenderTexture target)
    {
        if (target != null &&
            (target.width != src.width || target.height != src.height))
        {
            target.Release();
            Destroy(target);
            target = null;
        }
        if (target == null)
        {
            target = new RenderTexture(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            target.name = "LayerEffectsOut";
            // Copies the source's filter mode so the output samples the same way as the layer.
            target.filterMode = src.filterMode;
            target.wrapMode = TextureWrapMode.Clamp;
            target.Create();
        }
        return target;
    }

    public void Apply(Texture src, LayerEffectSettings s, RenderTexture target)
    {
        // Any null input leaves the target with whatever it held before.
        if (src == null || s == null || target == null) return;
        // Without the shader the layer still shows, as a plain copy with no effects.
        if (!EnsureMaterial()) { Graphics.Blit(src, target); return; }

        if (Time.frameCount != lastFrame)
        {
            lastFrame = Time.frameCount;
            rendersThisFrame = 0;
        }
        rendersThisFrame++;
        rendersTotal++;

        int w = src.width;
        int h = src.height;

        // The shape the layer paints, taken from the texture's own alpha.
        RenderTexture paintedAlpha = null;
        // Alpha extraction (pass 0) is done only when some mask needs it; overlay, and film in any
        // mode other than 1, are drawn in the final pass without masks.
        if (s.shadowOn || s.innerOn || s.glowOn || s.strokeOn || (s.filmOn && s.filmMode == 1))
        {
            paintedAlpha = Temp(w, h);
            Graphics.Blit(src, paintedAlpha, material, 0);
        }

        RenderTexture shadowMask = null;
        RenderTexture glowMask = null;
        RenderTexture strokeMask = null;
        RenderTexture innerMask = null;
        RenderTexture filmEdgeMask = null;

        if (s.shadowOn)
        {
            // Sizes are in 1024-reference pixels, and spread is the clamped fraction of the blur
            // grown as a hard core. Example: shadowSize 5 on a 2048-wide layer gives 10 texels,
            // and spread 0.5 grows 5 texels and blurs the remaining 5.
            float blur = LayerEffectSettings.TexelsFor(s.shadowSize, w);
            shadowMask = SoftMask(paintedAlpha, w, h, blur, blur * Mathf.Clamp01(s.shadowSpread));
        }
        if (s.glowOn)
        {
            float blur = LayerEffectSettings.TexelsFor(s.glowSize, w);
            glowMask = SoftMask(paintedAlpha, w, h, blur, blur * Mathf.Clamp01(s.glowSpread));
        }
        if (s.innerOn)
        {
            float blur = LayerEffectSettings.TexelsFor(s.innerSize, w);
            // The inner mask is always a pure blur, with no spread.
            innerMask = SoftMask(paintedAlpha, w, h, blur, 0f);
        }
        if (s.strokeOn)
        {
            float width = LayerEffectSettings.TexelsFor(s.strokeSize, w);
            strokeMask = StrokeMask(paintedAlpha, w, h, width);
        }
        RenderTexture filmTex = null;
        if (s.filmOn && s.filmMode == 1)
        {
            // Edges-only film band: a blurred copy of the coverage, used as the film's own mask.
            float edgeSize = LayerEffectSettings.TexelsFor(s.filmEdgeSize, w);
            filmEdgeMask = SoftMask(paintedAlpha, w, h, edgeSize, 0f);
            // The film texture is the same temporary as the edge mask, not a copy.
            filmTex = filmEdgeMask;
        }

        // --- shader uniforms ---
        material.SetFloat("_IridOn", s.filmOn ? 1f : 0f);
        material.SetFloat("_IridMode", s.filmMode);
        float rad = s.filmAngle * Mathf.Deg2Rad;
        material.SetVector("_IridDir", new Vector4(Mathf.Cos(rad), Mathf.Sin(rad), 0f, 0f));
        // Width is floored at 1 px and expressed as a fraction of the 1024-px reference.
        material.SetFloat("_IridWidth", Mathf.Max(1f, s.filmWidth) / 1024f);
        material.SetFloat("_IridOffset", s.filmOffset);
        material.SetFloat("_IridThickness", s.filmThickness);
        material.SetFloat("_IridRange", s.filmRange);
        material.SetFloat("_IridOpacity", s.filmOpacity);
        material.SetFloat("_IridSaturation", s.filmSaturation);
        // Each unused mask slot is bound to a default texture (white for film and inner, black for
        // shadow, glow and stroke), so every sampler the final pass reads has a texture.
        material.SetTexture("_IridTex", filmTex != null ? (Texture)filmTex : Texture2D.whiteTexture);

        material.SetFloat("_ShadowOn", s.shadowOn ? 1f : 0f);
        material.SetColor("_ShadowColor", s.shadowColor);
        material.SetFloat("_ShadowOpacity", s.shadowOpacity);
        // OffsetUv turns the angle and 1024-px distance into a UV shift that points away from the
        // light direction.
        Vector2 so = LayerEffectSettings.OffsetUv(s.shadowAngle, s.shadowDistance, w, h);
        material.SetVector("_ShadowOffset", new Vector4(so.x, so.y, 0f, 0f));
        material.SetTexture("_ShadowTex", shadowMask != null ? (Texture)shadowMask : Texture2D.blackTexture);

        material.SetFloat("_InnerOn", s.innerOn ? 1f : 0f);
        material.SetColor("_InnerColor", s.innerColor);
        material.SetFloat("_InnerOpacity", s.innerOpacity);
        Vector2 io = LayerEffectSettings.OffsetUv(s.innerAngle, s.innerDistance, w, h);
        material.SetVector("_InnerOffset", new Vector4(io.x, io.y, 0f, 0f));
        material.SetTexture("_InnerTex", innerMask != null ? (Texture)innerMask : Texture2D.whiteTexture);

        material.SetFloat("_GlowOn", s.glowOn ? 1f : 0f);
        material.SetColor("_GlowColor", s.glowColor);
        material.SetFloat("_GlowOpacity", s.glowOpacity);
        material.SetTexture("_GlowTex", glowMask != null ? (Texture)glowMask : Texture2D.blackTexture);

        material.SetFloat("_StrokeOn", s.strokeOn ? 1f : 0f);
        material.SetColor("_StrokeColor", s.strokeColor);
        material.SetFloat("_StrokeOpacity", s.strokeOpacity);
        material.SetTexture("_StrokeTex", strokeMask != null ? (Texture)strokeMask : Texture2D.blackTexture);

        material.SetFloat("_OverlayOn", s.overlayOn ? 1f : 0f);
        material.SetColor("_OverlayColor", s.overlayColor);
        material.SetFloat("_OverlayOpacity", s.overlayOpacity);

        // Pass 3 composites src with every bound mask. The temporaries are released only after
        // this blit is issued, since the masks must still be held while it reads them.
        Graphics.Blit(src, target, material, 3);
        ReleaseTemps();
    }

    /// <summary>
    /// A blurred copy of the layer's alpha. Larger sizes run on a downscaled buffer with a shortened blur.
    /// </summary>
    private RenderTexture SoftMask(RenderTexture alpha, int w, int h, float sizeTexels, float spreadTexels)
    {
        // Larger blurs run on smaller buffers. Example: 40 texels selects 0.25, so a 2048-wide
        // layer blurs at 512 and soft becomes 10, giving radius round(6)=6 applied twice.
        float mul = 1f;
        if (sizeTexels > 96f) mul = 0.125f;
        else if (sizeTexels > 24f) mul = 0.25f;
        else if (sizeTexels > 6f) mul = 0.5f;
        // Never smaller than 4x4, even for tiny layers at 1/8 scale.
        int sw = Mathf.Max(4, Mathf.RoundToInt(w * mul));
        int sh = Mathf.Max(4, Mathf.RoundToInt(h * mul));

        RenderTexture mask = Temp(sw, sh);
        // A material-less blit, so the downscale is just bilinear sampling.
        Graphics.Blit(alpha, mask); // cheap downscale into the mask buffer

        // Spread: grow the alpha before blurring (then the blur passes supply the remaining softness).
        float spread = spreadTexels * mul;
        // Spread under half a texel after scaling is skipped; otherwise pass 1 grows the shape.
        if (spread >= 0.5f)
        {
            mask = Separable(mask, sw, sh, 1, Mathf.Max(1, Mathf.RoundToInt(spread)));
        }
        // Only the part of the size not used as spread is blurred. It runs as two pass-2 blurs,
        // each with a radius of 0.6 of that amount.
        float soft = (sizeTexels - spreadTexels) * mul;
        if (soft >= 0.5f)
        {
            int radius = Mathf.Max(1, Mathf.RoundToInt(soft * 0.6f));
            mask = Separable(mask, sw, sh, 2, radius);
            mask = Separable(mask, sw, sh, 2, radius);
        }
        return mask;
    }

    /// <summary>
    /// The stroke band: the alpha grown by the stroke width, then lightly softened.
    /// </summary>
    private RenderTexture StrokeMask(RenderTexture alpha, int w, int h, float sizeTexels)
    {
        // Runs at full mask resolution.
        RenderTexture m = Temp(w, h);
        Graphics.Blit(alpha, m);
        // At least one texel, so a zero-width stroke still produces a thin band.
        int r = Mathf.Max(1, Mathf.RoundToInt(sizeTexels));
        m = Separable(m, w, h, 1, r);      // dilate: max over the neighborhood
        m = Separable(m, w, h, 2, 1);      // light softening of the outer edge
        return m;
    }

    /// <summary>
    /// Runs a pass horizontally into one new temporary and then vertically into another, leaving
    /// src untouched. The tap count is capped at 24 and the stride stretches to still cover the
    /// radius. Example: radius 60 gives taps 24 and step 2.5, so _Dir.x is 2.5/w.
    /// </summary>
    private RenderTexture Separable(RenderTexture src, int w, int h, int pass, int radius)
    {
        const int MaxTaps = 24;           // per direction; larger radii get more strided taps to cover "radius"
        int taps = Mathf.Min(radius, MaxTaps);
        float step = radius / (float)taps; // texel stride that spans the full radius with only `taps` fetches
        RenderTexture mid = Temp(w, h);
        // The shader receives the tap count, not the requested radius.
        material.SetFloat(RadiusId, taps);
        material.SetVector(DirId, new Vector4(step / w, 0f, 0f, 0f));
        Graphics.Blit(src, mid, material, pass);
        RenderTexture outTex = Temp(w, h);
        material.SetVector(DirId, new Vector4(0f, step / h, 0f, 0f));
        Graphics.Blit(mid, outTex, material, pass);
        return outTex;
    }

    private RenderTexture Temp(int w, int h)
    {
        // A single-channel R8 buffer is used when the platform supports it, otherwise ARGB32.
        RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
            ? RenderTextureFormat.R8
            : RenderTextureFormat.ARGB32;
        // Pooled textures can come back with other settings, so filter and wrap are set every
        // time.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, fmt);
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        temps.Add(rt);
        return rt;
    }

    private void ReleaseTemps()
    {
        for (int i = 0; i < temps.Count; i++)
            if (temps[i] != null) RenderTexture.ReleaseTemporary(temps[i]);
        temps.Clear();
    }

    private void OnDestroy()
    {
        ReleaseTemps();
        // Releases any temporaries still held and destroys the material this component created or
        // was given.
        if (material != null) Destroy(material);
    }
}
