using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a screen-space surface region into a reference image: grabs the current 3D viewport
/// (optionally albedo only), cuts the region's bounding box, and makes pixels outside the region
/// polygon transparent (alpha carries a soft edge), so the reference can be pasted or painted
/// from without a rectangular dump onto the model.
/// </summary>
public class RegionReferenceCapture : MonoBehaviour {
    public ScreenshotCapture screenshotCapture;
    public ReferenceImageController referenceController;
    public StatusBarController statusBar;

    /// <summary>Upper bound on the width of the viewport grab.</summary>
    public int maxViewportWidth = 4096;

    /// <summary>Coverage subsamples per axis for the soft cut edge; 1 is a hard edge.</summary>
    public int edgeSubsamples = 2;

    /// <summary>The cut is skipped if the crop would be smaller than this in either axis.</summary>
    public int minCropSize = 4;

    /// <summary>
    /// Captures <paramref name="regionScreen"/> (screen-space polygon) as a reference image.
    /// Returns null when no capture is possible.
    /// </summary>
    public ReferenceImageWindow CaptureRegionToReference(IList<Vector2> regionScreen, string displayName) {
        Texture2D tex = CaptureRegionTexture(regionScreen);
        if (tex == null) { Report("Region reference: nothing to capture."); return null; }
        if (referenceController == null) {
            // The cut texture is destroyed on every path that does not hand it to the reference
            // controller.
            Object.Destroy(tex);
            Report("Region reference: no reference controller.");
            return null;
        }
        string name = string.IsNullOrEmpty(displayName) ? "Region" : displayName;
        ReferenceImageWindow w = referenceController.AddReferenceFromTexture(tex, name);
        if (w == null) { Object.Destroy(tex); return null; }
        Report("Region captured to reference: " + tex.width + " x " + tex.height);
        return w;
    }

    /// <summary>
    /// The cut image alone, unmanaged (caller owns and destroys it). Exposed so the region's
    /// projection can reuse the exact same crop.
    /// </summary>
    public Texture2D CaptureRegionTexture(IList<Vector2> regionScreen) {
        return CaptureRegionTexture(regionScreen, false);
    }

    /// <summary>
    /// The cut image; when <paramref name="albedo"/> is set the viewport is grabbed with the
    /// albedo-only analysis render instead of a normal colour render.
    /// </summary>
    public Texture2D CaptureRegionTexture(IList<Vector2> regionScreen, bool albedo) {
        // Fewer than three points cannot enclose an area.
        if (regionScreen == null || regionScreen.Count < 3) return null;
        if (screenshotCapture == null || !screenshotCapture.HasViewport()) return null;
        if (!screenshotCapture.RegionInScreen(out Rect viewport)) return null;
        if (viewport.width < 2f || viewport.height < 2f) return null;
        Texture2D full = albedo ? GrabViewportAlbedo(viewport) : GrabViewport();
        if (full == null) return null;
        Texture2D cut = null;
        try {
            cut = CutPolygon(full, viewport, regionScreen);
        } finally {
            Object.Destroy(full);
        }
        return cut;
    }

    /// <summary>Renders the whole viewport in colour mode, overlays hidden.</summary>
    private Texture2D GrabViewport() {
        if (!screenshotCapture.RegionInScreen(out Rect viewport)) return null;
        // The shared capture settings are saved and restored in finally so a failed render does
        // not leave the screenshot tool in colour mode at a different width.
        ScreenshotCapture.Aspect prevAspect = screenshotCapture.aspectMode;
        ScreenshotCapture.Mode prevMode = screenshotCapture.captureMode;
        int prevWidth = screenshotCapture.imageWidth;
        Texture2D full = null;
        try {
            screenshotCapture.aspectMode = ScreenshotCapture.Aspect.Current;
            screenshotCapture.captureMode = ScreenshotCapture.Mode.Color;
            screenshotCapture.imageWidth = Mathf.Clamp(
                Mathf.RoundToInt(viewport.width), 1, maxViewportWidth);
            // Overlays are shown again in their own finally, before the settings are restored,
            // even when RenderNow throws.
            screenshotCapture.SetOverlaysHidden(true);
            try {
                full = screenshotCapture.RenderNow();
            } finally {
                screenshotCapture.SetOverlaysHidden(false);
            }
        } finally {
            screenshotCapture.aspectMode = prevAspect;
            screenshotCapture.captureMode = prevMode;
            screenshotCapture.imageWidth = prevWidth;
        }
        return full;
    }

    /// <summary>Albedo-only grab via the analysis render. Overlays are hidden during it.</summary>
    private Texture2D GrabViewportAlbedo(Rect viewport) {
        // The larger viewport side sets the render size, capped at maxViewportWidth.
        int width = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(viewport.width, viewport.height)), 1, maxViewportWidth);
        Texture2D full = null;
        screenshotCapture.SetOverlaysHidden(true);
        try {
            full = screenshotCapture.RenderViewportForAnalysis(width, true);
        } finally {
            screenshotCapture.SetOverlaysHidden(false);
        }
        return full;
    }

    private Texture2D CutPolygon(Texture2D full, Rect viewport, IList<Vector2> poly) {
        // Screen -> image pixels: the image spans the viewport rect.
        float scale = full.width / viewport.width;
        // Separate x and y scales matter for the albedo grab, whose width comes from the larger
        // viewport side and need not keep the viewport's aspect.
        float yScale = full.height / viewport.height;

        Rect bounds = PolyBounds(poly);
        int x0 = Mathf.FloorToInt((bounds.xMin - viewport.xMin) * scale);
        int y0 = Mathf.FloorToInt((bounds.yMin - viewport.yMin) * yScale);
        int x1 = Mathf.CeilToInt((bounds.xMax - viewport.xMin) * scale);
        int y1 = Mathf.CeilToInt((bounds.yMax - viewport.yMin) * yScale);
        // Clamping keeps the crop inside the grabbed image when the polygon extends past the
        // viewport; a region wholly outside collapses to zero width or height and is rejected
        // below.
        x0 = Mathf.Clamp(x0, 0, full.width);
        y0 = Mathf.Clamp(y0, 0, full.height);
        x1 = Mathf.Clamp(x1, 0, full.width);
        y1 = Mathf.Clamp(y1, 0, full.height);
        int w = x1 - x0;
        int h = y1 - y0;
        if (w < minCropSize || h < minCropSize) return null;

        Color32[] src = full.GetPixels32();
        Color32[] dst = new Color32[w * h];
        // Subsamples are clamped to 1..4, so the per-pixel polygon test count stays between 1 and
        // 16.
        int sub = Mathf.Clamp(edgeSubsamples, 1, 4);
        float step = 1f / sub;
        float firstOffset = step * 0.5f;
        float invCount = 1f / (sub * sub);

        for (int row = 0; row < h; row++) {
            // Rows are indexed from the bottom, matching GetPixels32 order and the y offset from
            // viewport.yMin.
            int srcRow = (y0 + row) * full.width;
            int dstRow = row * w;
            for (int col = 0; col < w; col++) {
                Color32 px = src[srcRow + x0 + col];
                int inside = 0;
                for (int j = 0; j < sub; j++) {
                    // Sample points are spread evenly inside the pixel: with sub = 2, step = 0.5
                    // and offsets 0.25 and 0.75, so each sample sits at a quarter-pixel centre and
                    // is mapped back to screen space by dividing by the scale.
                    float sy = viewport.yMin + (y0 + row + firstOffset + j * step) / yScale;
                    for (int i = 0; i < sub; i++) {
                        float sx = viewport.xMin + (x0 + col + firstOffset + i * step) / scale;
                        if (PointInPoly(poly, sx, sy)) inside++;
                    }
                }
                // Fully outside pixels are zeroed in colour as well as alpha, so filtering or
                // premultiplied use does not bleed captured colour into the cut edge.
                if (inside == 0) {
                    px.r = 0;
                    px.g = 0;
                    px.b = 0;
                    px.a = 0;
                } else if (inside < sub * sub) {
                    // A partly covered pixel keeps its colour and scales its existing alpha by
                    // coverage; with sub = 2 and 3 of 4 samples inside, alpha 255 becomes 191.
                    px.a = (byte)Mathf.RoundToInt(px.a * (inside * invCount));
                }
                dst[dstRow + col] = px;
            }
        }

        Texture2D cut = new Texture2D(w, h, TextureFormat.RGBA32, false) {
            name = "RegionReference"
        };
        cut.wrapMode = TextureWrapMode.Clamp;
        cut.SetPixels32(dst);
        cut.Apply(false);
        return cut;
    }

    /// <summary>Axis-aligned bounds of a polygon.</summary>
    public static Rect PolyBounds(IList<Vector2> poly) {
        float minX = float.MaxValue, minY = float.MaxValue;
        // On an empty list these extremes produce a meaningless rect; callers here always pass at
        // least three points.
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < poly.Count; i++) {
            Vector2 p = poly[i];
            if (p.x < minX) minX = p.x;
            if (p.y < minY) minY = p.y;
            if (p.x > maxX) maxX = p.x;
            if (p.y > maxY) maxY = p.y;
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Even-odd (crossing-number) point-in-polygon test.</summary>
    public static bool PointInPoly(IList<Vector2> poly, float px, float py) {
        bool inside = false;
        int n = poly.Count;
        // j trails i by one, starting at the last vertex, so the closing edge is included.
        for (int i = 0, j = n - 1; i < n; j = i++) {
            Vector2 pi = poly[i], pj = poly[j];
            // The half-open test on y counts a vertex lying on the scan line once, and it also
            // skips horizontal edges, so the division never sees a zero denominator.
            if ((pi.y > py) != (pj.y > py)
                && px < (pj.x - pi.x) * (py - pi.y) / (pj.y - pi.y) + pi.x) inside = !inside;
        }
        return inside;
    }

    private void Report(string msg) {
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log(msg);
    }
}
