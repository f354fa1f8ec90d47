using UnityEngine;

/// <summary>
/// Detail-Mode preview for a reference image: the same formula is applied to every pixel —
/// opacity = 1 − lum/threshold, full colour, times the plate's own alpha — so dark detail shows and
/// everything brighter than the threshold turns transparent. The source is sampled once from the mark
/// texture (downsampled to at most maxPreviewSize) and cached across threshold rebuilds. Rebuild is
/// debounced (rebuildInterval) so a threshold drag is light.
/// </summary>
public class ReferenceDetailExtractor : MonoBehaviour
{
    public ReferenceImageWindow window;     // injected by ReferenceImageController (one per image)
    public Texture2D previewTexture;
    public bool previewDirty;
    public float rebuildInterval = 0.12f;
    public int maxPreviewSize = 1024;
    private float lastBuildTime = -999f;

    private Color32[] sourcePixels;
    private float[] lumGamma;               // luminance [0,1] per pixel, cached across threshold rebuilds
    private int srcW, srcH;

    void Update()
    {
        if (!previewDirty) return;
        // The flag stays set while detail mode is off, so the preview rebuilds when it comes back
        // on.
        if (window == null || !window.detailMode) return;
        if (Time.unscaledTime - lastBuildTime < rebuildInterval) return;
        BuildPreview();
    }

    public void MarkDirty() { previewDirty = true; }

    /// Call when the image (or its mark texture) changes so the cached source re-samples.
    public void InvalidateSource() { sourcePixels = null; lumGamma = null; previewDirty = true; }

    /// Build the preview from the cached downsampled source.
    public void BuildPreview()
    {
        previewDirty = false;
        lastBuildTime = Time.unscaledTime;
        if (window == null || window.texture == null) return;
        EnsureSource();
        if (sourcePixels == null) return;

        // Recreated only when the sampled size changes; otherwise the same texture is rewritten.
        if (previewTexture == null || previewTexture.width != srcW || previewTexture.height != srcH)
        {
            if (previewTexture != null) Destroy(previewTexture);
            previewTexture = new Texture2D(srcW, srcH, TextureFormat.RGBA32, false);
            previewTexture.name = window.texture.name + " (detail preview)";
            previewTexture.wrapMode = window.texture.wrapMode;
            previewTexture.filterMode = window.texture.filterMode;
        }

        // Floored so the divide below can't be by zero.
        float threshold = Mathf.Max(0.0001f, window.detailThreshold);
        Color32[] outPx = new Color32[sourcePixels.Length];
        for (int i = 0; i < sourcePixels.Length; i++)
        {
            // E.g. threshold 0.5: lum 0.1 gives 0.8, lum 0.5 or more gives 0 and the pixel is
            // cleared.
            float o = 1f - lumGamma[i] / threshold;   // full strength on detail (lum 0), fading out at the threshold
            if (o <= 0f) { outPx[i] = new Color32(0, 0, 0, 0); continue; }
            if (o > 1f) o = 1f;
            Color32 s = sourcePixels[i];
            outPx[i] = new Color32(s.r, s.g, s.b, (byte)(o * s.a));   // keeps the plate's own alpha
        }

        previewTexture.SetPixels32(outPx);
        previewTexture.Apply(false);
        window.OnDetailPreviewRebuilt();
    }

    /// Sample the mark texture once, stepping by a power of two until the larger side fits
    /// maxPreviewSize (at least 64), and cache the colours and their luminance.
    void EnsureSource()
    {
        if (sourcePixels != null) return;
        Texture2D tex = window.texture;
        int w = Mathf.Max(1, tex.width);
        int h = Mathf.Max(1, tex.height);
        int step = 1;
        while (Mathf.Max(w, h) / step > Mathf.Max(64, maxPreviewSize)) step *= 2;
        srcW = Mathf.Max(1, w / step);
        srcH = Mathf.Max(1, h / step);
        Color32[] px = tex.GetPixels32();
        sourcePixels = new Color32[srcW * srcH];
        lumGamma = new float[srcW * srcH];
        for (int y = 0; y < srcH; y++)
        {
            // Point sampling: each output takes one source pixel at (x·step, y·step), without
            // averaging.
            int srcRow = y * step * w;
            int dstRow = y * srcW;
            for (int x = 0; x < srcW; x++)
            {
                Color32 c = px[srcRow + x * step];
                sourcePixels[dstRow + x] = c;
                // Rec. 709 luminance weights on the stored byte values, without linearising.
                lumGamma[dstRow + x] = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
            }
        }
    }

    void OnDestroy()
    {
        if (previewTexture != null) { Destroy(previewTexture); previewTexture = null; }
    }
}
