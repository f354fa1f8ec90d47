using System;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>A Ribbon brush: a tileable strip of PBR maps that you drag along a track.
/// Mirrors a Decal brush, except the UV runs along the track instead of pooling around one spot.
/// It can carry a height map and endcaps, and missing maps just stay out of the way.</summary>
public class RibbonBrush : MonoBehaviour
{
    public string brushName = "Ribbon";
    public string sourceFolder = "";
    public string generatedFrom = "";
    public bool builtIn;
    public bool pbrControls;        // the "-" entry: the track edits shape and direction, never the material
    public bool chipDriven;         // texture swatches decorate it instead of its own look
    public bool tintable;           // the colour channel acts as the brush's own colours
    public bool isKit;              // a kit of shaped parts, not one strip
    public RibbonPathData kitTemplate;  // the kit's offset and scale source, never drawn
    public bool kitPart;            // a part of a kit, shown in the kit rather than on its own
    public bool heightGenerated;    // built in code rather than authored, fine to rebuild on a slider move
    public bool hiddenFromMenu;     // a part of a multi-part brush, reached from that brush, not from this menu

    public Texture2D maskTex;       // cut-out: full opacity is drawn, zero is gone
    public Texture2D heightTex;     // relief along the track, bumps the surface under it
    public Texture2D normalTex;     // per-authoring's normal, drawn as written
    public Texture2D colorTex, roughTex, metalTex, aoTex;
    public bool normalIsDirectX;
    public bool normalGenerated;    // built in code, replaced when Normal From Height changes

    public float normalFromHeightStrength = 1f;
    public float heightAmount = 0.5f;
    public float normalAmount = 1f;
    public float colorAmount = 1f;
    public float roughAmount = 1f;
    public float metalAmount = 1f;
    public float aoAmount = 1f;

    public float startOffset;       // along the strip, 0 to 1: where it begins (the start cap sits here)
    public float endOffset = 1f;    // where it ends (the end cap)
    public float edgeSoftness = 0.12f;
    public bool tileable = true;

    public int defaultFit = 1;      // 0 stretch, 1 keep rate, 2 fill, 3 end to end
    public float defaultWidth = 0.03f;     // world width of the strip, metres
    public int defaultTiling = 1;   // 0 once, 1 repeat, 2 ping-pong

    public int defaultKeepMode = -1;       // saved with a kit: which end of an open track is kept
    public bool HasCaps { get { return startOffset > 0.001f || endOffset < 0.999f; } }

    public Texture2D thumbnail;             // shown when the track browser lists this brush

    /// <summary>The named channel's texture, or null when the channel is switched off.</summary>
    public Texture2D Tex(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return colorTex;
            case PaintChannel.Normal: return normalTex;
            case PaintChannel.Metallic: return metalTex;
            case PaintChannel.Rough: return roughTex;
            case PaintChannel.AO: return aoTex;
            case PaintChannel.Height: return heightTex;
        }
        return null;
    }

    /// <summary>Whether the brush carries a map for this channel at all.</summary>
    public bool Has(PaintChannel ch) { return Tex(ch) != null; }

    /// <summary>The channel's strength as authored, dialled down further per layer at the right
    /// panel. Amounts are scaled properties like PaintBrush's, never baked into pixels.</summary>
    public float Amount(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return colorAmount;
            case PaintChannel.Normal: return normalAmount;
            case PaintChannel.Metallic: return metalAmount;
            case PaintChannel.Rough: return roughAmount;
            case PaintChannel.AO: return aoAmount;
            case PaintChannel.Height: return heightAmount;
        }
        return 1f;
    }

    /// <summary>The map the shape is taken from.
    /// Everything else is shrinkwrapped to it, so the look can never leave the silhouette.
    /// Every other map is then widened along X until it reaches this aspect, never per axis.
    /// One scale on both, so the pattern keeps its proportions and a circle stays a circle.</summary>
    public Texture2D ReferenceTexture()
    {
        if (heightTex != null) return heightTex;
        if (normalTex != null) return normalTex;
        if (maskTex != null) return maskTex;
        if (colorTex != null) return colorTex;
        if (roughTex != null) return roughTex;
        if (metalTex != null) return metalTex;
        return aoTex;
    }

    /// <summary>Width over length of the reference map, 1 when no map is present.</summary>
    public float Aspect()
    {
        Texture2D r = ReferenceTexture();
        if (r == null || r.height <= 0) return 1f;
        return Mathf.Max(0.01f, (float)r.width / r.height);
    }

    /// <summary>True when the brush carries anything the track can use.</summary>
    public bool IsUsable() { return ReferenceTexture() != null; }

    /// <summary>Normal built in code from the relief, used when a brush ships no normal map.
    /// The height channel alone already bumps the lit surface, but it cannot catch a floor's
    /// light, so a relief brush got a normal of its own instead.</summary>
    public void BuildNormalFromHeight()
    {
        if (heightTex == null) return;
        // A normal map the brush shipped with is never replaced; only one this method made itself
        // is rebuilt.
        if (normalTex != null && !normalGenerated) return;

        int w = heightTex.width, h = heightTex.height;
        Color32[] src;
        try { src = heightTex.GetPixels32(); } catch (Exception) { return; }
        // A read failure or a pixel count that does not match width times height leaves the brush
        // as it was.
        if (src == null || src.Length != w * h) return;

        Color32[] px = new Color32[w * h];
        // The wrap only applies across X, and only for a tileable strip without caps; with caps
        // the ends would bleed into each other, so edge pixels are clamped instead.
        bool wrap = tileable && !HasCaps;
        // The slope is scaled by the strip's height in pixels and the strength setting.
        float k = normalFromHeightStrength * h * 0.5f / 255f;
        for (int yy = 0; yy < h; yy++)
        {
            // Rows never wrap, since the strip's sides are not meant to meet.
            int y0 = Mathf.Max(0, yy - 1), y1 = Mathf.Min(h - 1, yy + 1);
            for (int x = 0; x < w; x++)
            {
                int x0 = wrap ? (x - 1 + w) % w : Mathf.Max(0, x - 1);
                int x1 = wrap ? (x + 1) % w : Mathf.Min(w - 1, x + 1);
                // A central difference over two pixels, halved to a per-pixel slope, read from the
                // red channel only.
                float gx = (src[yy * w + x1].r - src[yy * w + x0].r) * 0.5f * k;
                float gy = (src[y1 * w + x].r - src[y0 * w + x].r) * 0.5f * k;
                Vector3 n = new Vector3(-gx, -gy, 1f).normalized;
                px[yy * w + x] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f), 0, 255),
                    255);
            }
        }
        // Only a texture this brush generated is destroyed, so an authored map is never freed from
        // here.
        if (normalTex != null && normalGenerated) Destroy(normalTex);
        normalTex = MakeStrip(w, h, px, true, brushName + "_normal");
        normalGenerated = true;
        // The result is written with +y up, so the DirectX flag is cleared to match.
        normalIsDirectX = false; // +y up in Unity's convention
    }

    /// <summary>The mask grown out by a blur radius into a soft relief along the strip, so a
    /// relief brush lifts its silhouette instead of just cutting it out, and the bump rolls
    /// past the mask by the radius. Idempotent, rebuilt on a slider move.</summary>
    public void BuildHeightFromMask(float blurFraction)
    {
        if (maskTex == null) return;
        // An authored height map is never overwritten, it is the artist's intent.
        // The slider only feeds a map the brush made itself, so a pack that earned its
        // relief keeps it, and a maskless relief pack gets one instead of none at all.
        if (heightTex != null && !heightGenerated) return;

        int w = maskTex.width, h = maskTex.height;
        Color32[] src;
        try { src = maskTex.GetPixels32(); } catch (Exception) { return; }
        if (src == null || src.Length != w * h) return;

        float[] a = new float[w * h];
        // Coverage multiplies red by alpha, so a transparent white pixel counts as empty.
        for (int i = 0; i < a.Length; i++) a[i] = (src[i].r / 255f) * (src[i].a / 255f);

        // The radius is a fraction of the strip height and is at least one pixel, so a zero or
        // negative fraction still softens the edge slightly.
        int r = Mathf.Max(1, Mathf.RoundToInt(h * Mathf.Max(0f, blurFraction)));
        // Two passes of a box blur along X then Y give a smoother, tent-like falloff than one
        // pass.
        for (int pass = 0; pass < 2; pass++) // two box blurs, the cheap soft ramp
        {
            a = BoxBlur(a, w, h, r, true);
            a = BoxBlur(a, w, h, r, false);
        }

        Color32[] px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++)
        {
            // Coverage 0 maps to 0.5, the surface level, and full coverage to 1, so the relief
            // only ever rises.
            byte v = (byte)Mathf.Clamp(Mathf.RoundToInt((0.5f + 0.5f * a[i]) * 255f), 0, 255);
            px[i] = new Color32(v, v, v, 255);
        }
        // The old generated map is freed before the replacement takes its place, so repeated
        // slider moves do not pile up textures.
        if (heightTex != null && heightGenerated) Destroy(heightTex);
        heightTex = MakeStrip(w, h, px, true, brushName + "_height");
        heightGenerated = true;
    }

    private static float[] BoxBlur(float[] src, int w, int h, int r, bool alongX)
    {
        float[] dst = new float[src.Length];
        int len = alongX ? w : h, lines = alongX ? h : w;
        for (int line = 0; line < lines; line++)
        {
            float sum = 0f;
            int n = 0;
            // The running sum starts with the window centred on the first pixel; samples before
            // the start repeat the edge pixel, so n is always 2r+1.
            for (int i = -r; i <= r; i++) { int k = Mathf.Clamp(i, 0, len - 1); sum += alongX ? src[line * w + k] : src[k * w + line]; n++; }
            for (int p = 0; p < len; p++)
            {
                int idx = alongX ? line * w + p : p * w + line;
                dst[idx] = sum / n;
                // Sliding the window adds the pixel entering on the right and removes the one
                // leaving on the left, clamped to the line so the edge pixel is repeated.
                int add = Mathf.Clamp(p + r + 1, 0, len - 1), rem = Mathf.Clamp(p - r, 0, len - 1);
                sum += (alongX ? src[line * w + add] : src[add * w + line]) - (alongX ? src[line * w + rem] : src[rem * w + line]);
            }
        }
        return dst;
    }

    public static Texture2D MakeStrip(int w, int h, Color32[] px, bool linear, string name)
    {
        // Mipmaps on: the strip is long and thin, so with none, the distant part of the
        // track (several long dashes at once) undersampled into a line that vanished.
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
            { name = name, hideFlags = HideFlags.HideAndDontSave };
        t.SetPixels32(px);
        // Mipmaps are rebuilt from the new pixels, and the texture stays readable so later passes
        // can call GetPixels32 on it.
        t.Apply(true, false);
        // Clamp keeps the caps from sampling the opposite end; any tiling is left to the caller's
        // UVs.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    private void OnDestroy()
    {
        DestroyTex(maskTex); DestroyTex(heightTex); DestroyTex(normalTex);
        DestroyTex(colorTex); DestroyTex(roughTex); DestroyTex(metalTex); DestroyTex(aoTex);
        DestroyTex(thumbnail);
    }

    /// <summary>
    /// Each texture is owned by this brush and freed along with it.
    /// </summary>
    private static void DestroyTex(Texture2D t) { if (t != null) Destroy(t); }
}
