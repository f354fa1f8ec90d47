/*
 * Builds white alpha-mask textures of text strings by laying them out with an offscreen
 * TextMeshPro object, photographing it with a hidden orthographic camera, and reading the pixels
 * back. Get normalises the text, builds a cache key from every layout setting and returns a cached
 * Strip when its texture still exists. Otherwise Render sizes the camera to the text's line
 * metrics, captures, mirrors and thresholds the pixels. The cache evicts in insertion order and
 * owns every texture, destroying them on eviction and in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>Renders Text Path strings into cached white alpha-mask strip textures.</summary>
[DisallowMultipleComponent]
public class TextPathStripRenderer : MonoBehaviour
{
    public class Strip
    {
        /// <summary>
        /// Cache key this strip was stored under, set by Get after rendering.
        /// </summary>
        public string key;
        public Texture2D texture;
        public int pixelHeight;
        /// <summary>
        /// Width of the padded text divided by the height of one line, not the total height.
        /// </summary>
        public float aspect = 1f;
        /// <summary>
        /// Total height in units of one line height, such as about 3 for three lines with default
        /// spacing.
        /// </summary>
        public float lines = 1f;
        public int lineCount = 1;
    }

    public RuntimeFontLibrary fontLibrary;

    /// <summary>
    /// Target pixel height of one line before the width cap is applied; values below 16 are raised
    /// to 16.
    /// </summary>
    public int stripHeightPixels = 192;
    /// <summary>
    /// Caps both texture dimensions, scaling the whole strip down uniformly when either would
    /// exceed it.
    /// </summary>
    public int maxWidthPixels = 8192;
    /// <summary>
    /// Applied only when the rig is first created.
    /// </summary>
    public float layoutFontSize = 36f;
    public int rigLayer = 31;
    /// <summary>
    /// The alpha remap keeps a linear ramp of width edgeSoftness centred on edgeCutoff: with 0.5
    /// and 0.08, source alpha 0.46 or less gives 0, 0.5 gives 128 and 0.54 or more gives 255.
    /// </summary>
    public float edgeCutoff = 0.5f;
    public float edgeSoftness = 0.08f;
    public int maxCached = 24;

    /// <summary>
    /// Counters that Render updates; lastKey holds the rendered text rather than the full cache
    /// key.
    /// </summary>
    public int renders;
    public int lastWidth;
    public int lastHeight;
    public string lastKey = "";

    private readonly Dictionary<string, Strip> cache = new Dictionary<string, Strip>();
    /// <summary>
    /// Keys in insertion order; a cache hit does not move its key, so eviction is first-in
    /// first-out.
    /// </summary>
    private readonly List<string> order = new List<string>();

    /// <summary>
    /// Returns the entry whose displayName matches, falls back to 0 for an empty or unmatched name,
    /// and returns -1 only when there is no library or it has no entries.
    /// </summary>
    public int FontIndex(string fontName)
    {
        if (fontLibrary == null) return -1;
        // Builds the entry list lazily on first use.
        if (fontLibrary.entries.Count == 0) fontLibrary.BuildList();
        if (!string.IsNullOrEmpty(fontName))
            for (int i = 0; i < fontLibrary.entries.Count; i++)
                if (fontLibrary.entries[i] != null && fontLibrary.entries[i].displayName == fontName) return i;
        return fontLibrary.entries.Count > 0 ? 0 : -1;
    }

    public string FontDisplayName(string fontName)
    {
        int i = FontIndex(fontName);
        return i >= 0 && fontLibrary != null ? fontLibrary.entries[i].displayName : "(no fonts)";
    }

    public Strip Get(string text, string fontName, float spacing)
    {
        return Get(text, fontName, spacing, 1, 0f);
    }

    public Strip Get(TextPathData d)
    {
        return d == null ? null : Get(d.text, d.fontName, d.spacing, d.align, d.lineSpacing);
    }

    public Strip Get(string text, string fontName, float spacing, int align, float lineSpacing)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // CRLF and lone CR become LF so the same text always yields one key; leading and trailing
        // blank lines are dropped.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        if (text.Trim().Length == 0) return null;
        // 0 is left, 1 centre, 2 right.
        align = Mathf.Clamp(align, 0, 2);
        // The \x01 separator keeps fields apart; spacing and line spacing are formatted to three
        // decimals, so values differing only beyond that share an entry.
        string key = text + "\x01" + fontName + "\x01" + spacing.ToString("0.###") + "\x01" + align + "\x01"
                   + lineSpacing.ToString("0.###");
        if (cache.TryGetValue(key, out Strip hit) && hit != null && hit.texture != null) return hit;

        Strip s = Render(text, fontName, spacing, align, lineSpacing);
        if (s == null) return null;
        s.key = key;
        cache[key] = s;
        order.Add(key);
        // Capacity never drops below 2, so the strip just added survives its own eviction pass.
        while (order.Count > Mathf.Max(2, maxCached))
        {
            string old = order[0];
            order.RemoveAt(0);
            if (cache.TryGetValue(old, out Strip os) && os != null && os.texture != null) Destroy(os.texture);
            cache.Remove(old);
        }
        return s;
    }

    private GameObject rigRoot;
    private Camera rigCamera;
    private TextMeshPro rigText;

    /// <summary>
    /// Creates the rig once, and again if its camera or text object has been destroyed.
    /// </summary>
    private void EnsureRig()
    {
        if (rigCamera != null && rigText != null) return;

        rigRoot = new GameObject("TextPathStripRig");
        rigRoot.transform.SetParent(transform, false);
        // Placed far from the scene so the capture sees only the rig's own text.
        rigRoot.transform.position = new Vector3(5000f, -20000f, 0f);

        var tg = new GameObject("TextPathStripText");
        tg.transform.SetParent(rigRoot.transform, false);
        tg.layer = rigLayer;
        rigText = tg.AddComponent<TextMeshPro>();
        rigText.alignment = TextAlignmentOptions.Center;
        rigText.textWrappingMode = TextWrappingModes.NoWrap;
        rigText.fontSize = layoutFontSize;
        rigText.color = Color.white;

        var cg = new GameObject("TextPathStripCamera");
        cg.transform.SetParent(rigRoot.transform, false);
        cg.layer = rigLayer;
        rigCamera = cg.AddComponent<Camera>();
        rigCamera.orthographic = true;
        rigCamera.clearFlags = CameraClearFlags.SolidColor;
        rigCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        rigCamera.cullingMask = 1 << rigLayer;
        rigCamera.nearClipPlane = 0.01f;
        rigCamera.farClipPlane = 100f;
        rigCamera.allowMSAA = false;
        // Disabled so it draws only when Render calls Camera.Render explicitly.
        rigCamera.enabled = false;
    }

    private Strip Render(string text, string fontName, float spacing, int align, float lineSpacing)
    {
        int idx = FontIndex(fontName);
        TMP_FontAsset font = idx >= 0 && fontLibrary != null ? fontLibrary.GetFontAsset(idx) : null;
        // If the requested font cannot be built, the first library font is tried before giving up.
        if (font == null && fontLibrary != null && idx != 0) font = fontLibrary.GetFontAsset(0);
        if (font == null) { Debug.LogWarning("[TextPath] No font could be built for the text strip."); return null; }

        EnsureRig();
        rigText.font = font;
        rigText.color = Color.white;
        rigText.characterSpacing = spacing;
        rigText.alignment = align == 2 ? TextAlignmentOptions.Right
                          : align == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
        rigText.lineSpacing = lineSpacing;
        rigText.text = text;
        rigText.ForceMeshUpdate();

        Bounds b = rigText.textBounds;
        TMP_TextInfo info = rigText.textInfo;
        float ascender, descender, lastDescender;
        int lines = 1;
        // Height comes from the first line's ascender and descender and the last line's descender;
        // the text bounds are used only when no line info exists.
        if (info != null && info.lineCount > 0)
        {
            lines = info.lineCount;
            ascender = info.lineInfo[0].ascender;
            descender = info.lineInfo[0].descender;
            lastDescender = info.lineInfo[lines - 1].descender;
        }
        else { ascender = b.max.y; descender = b.min.y; lastDescender = descender; }
        float lineHeight = ascender - descender;
        float totalHeight = Mathf.Max(lineHeight, ascender - lastDescender);
        float cLeft = b.min.x;
        float cRight = b.max.x;
        // The negated comparisons also reject NaN sizes.
        if (!(lineHeight > 1e-5f) || !(cRight - cLeft > 1e-5f)) return null;
        float lineRatio = totalHeight / lineHeight;
        float margin = lineHeight * 0.03f;
        cLeft -= margin;
        cRight += margin;
        float width = cRight - cLeft;
        // Example: lineHeight 10 and width 500 give 19.2 pixels per unit and 9600 pixels of width,
        // so fit is 8192/9600, pixels per unit becomes 16.384, h is 164 and w is 8192.
        float pixelsPerUnit = Mathf.Max(16, stripHeightPixels) / lineHeight;
        float fit = Mathf.Min(1f, Mathf.Min(maxWidthPixels / (width * pixelsPerUnit), maxWidthPixels / (totalHeight * pixelsPerUnit)));
        pixelsPerUnit *= fit;
        int h = Mathf.Max(8, Mathf.RoundToInt(totalHeight * pixelsPerUnit));
        int w = Mathf.Clamp(Mathf.CeilToInt(width * pixelsPerUnit), 4, maxWidthPixels);

        Vector3 mid = rigText.transform.TransformPoint(new Vector3(
            (cLeft + cRight) * 0.5f,
            (ascender + lastDescender) * 0.5f,
            0f));
        // The orthographic view spans exactly the padded text box, centred on mid.
        rigCamera.orthographicSize = totalHeight * 0.5f;
        rigCamera.aspect = width / totalHeight;
        // The camera sits on the +z side looking back at the text, so the capture comes out
        // mirrored left to right, which MirrorRows undoes.
        rigCamera.transform.position = mid + new Vector3(0f, 0f, 10f);
        rigCamera.transform.LookAt(mid, Vector3.up);

        var rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
        rt.antiAliasing = 1;
        // The previous camera target and active render texture are restored after the readback.
        var prevTarget = rigCamera.targetTexture;
        var prevActive = RenderTexture.active;
        rigCamera.targetTexture = rt;
        rigCamera.aspect = width / totalHeight;
        rigCamera.Render();
        RenderTexture.active = rt;
        var source = new Texture2D(w, h, TextureFormat.RGBA32, false);
        source.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        source.Apply(false);
        rigCamera.targetTexture = prevTarget;
        RenderTexture.active = prevActive;
        RenderTexture.ReleaseTemporary(rt);

        Color32[] px = source.GetPixels32();
        Destroy(source);
        MirrorRows(px, w, h);

        // Every pixel becomes white, with only alpha carrying the shape.
        float soft = Mathf.Max(0.001f, edgeSoftness);
        bool any = false;
        for (int i = 0; i < px.Length; i++)
        {
            int a = Mathf.RoundToInt(Mathf.Clamp01((px[i].a / 255f - edgeCutoff) / soft + 0.5f) * 255f);
            if (a > 0) any = true;
            px[i] = new Color32(255, 255, 255, (byte)a);
        }
        if (!any)
            Debug.LogWarning("[TextPath] The text strip rendered empty (rig layer " + rigLayer + ").");

        // Linear, mipmapped and hidden from saving; the cache owns it and destroys it on eviction.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
        tex.name = "TextPathStrip";
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixels32(px);
        tex.Apply(true, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;

        renders++;
        lastWidth = w;
        lastHeight = h;
        lastKey = text;

        return new Strip
        {
            texture = tex,
            aspect = width / lineHeight,
            pixelHeight = h,
            lines = lineRatio,
            lineCount = lines,
        };
    }

    /// <summary>
    /// Reverses each row in place by swapping pixels from both ends; a middle pixel in an odd-width
    /// row stays put.
    /// </summary>
    private static void MirrorRows(Color32[] px, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w / 2; x++)
            {
                int a = row + x;
                int b = row + (w - 1 - x);
                Color32 t = px[a]; px[a] = px[b]; px[b] = t;
            }
        }
    }

    /// <summary>
    /// Destroys every cached texture, since they are marked HideAndDontSave.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var kv in cache)
            if (kv.Value != null && kv.Value.texture != null) Destroy(kv.Value.texture);
        cache.Clear();
        order.Clear();
    }
}
