/*
 * Lays out a paper-print strip for a jar at true scale and renders it into one or more page
 * textures. Build derives the strip size from the jar: its width is the inner circumference and
 * its height is the usable height. It then decides between portrait, landscape or tiling, and cuts
 * the strip into pieces. Page draws each piece: the picture is mapped onto the centred arc, with a
 * dotted cut outline, corner marks, a 100 mm ruler and tally marks for the page number. Outline,
 * HLine, VLine and Set all draw in the grey Mark colour and clip to the page.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays the Head in a Jar strip out on paper at print size: the strip runs the whole way round
/// the inside of the jar (the picture across its labelArcDegrees in the middle, the rest blank for
/// the glue tab) and is as tall as the usable height. It goes on one page, turned whichever way it
/// fits, or is cut into pieces that overlap by overlapMm and tiled across pages, never shrunk.
/// Every page carries a cut outline with corner marks and a 100 mm ruler to check the print scale.
/// </summary>
public class HeadJarSheetBuilder : MonoBehaviour
{
    /// <summary>
    /// Result of Build: the page textures in print order, the dpi they were drawn at, whether the
    /// strip was split, and a one-line description for the user.
    /// </summary>
    public class Sheet
    {
        public List<Texture2D> pages = new List<Texture2D>();
        public int dpi;
        public bool tiled;
        public string summary = "";
    }

    /// <summary>
    /// Requested print resolution; Build clamps it to 72..1200 before use.
    /// </summary>
    public int dpi = 300;
    /// <summary>
    /// Extra millimetres each tiled piece repeats from the next one, so neighbouring pages can be
    /// overlapped and taped.
    /// </summary>
    public float overlapMm = 10f;

    static readonly Color32 White = new Color32(255, 255, 255, 255);
    static readonly Color32 Mark = new Color32(90, 90, 90, 255);

    public Sheet Build(Texture2D wrap, HeadJarSpec jar, PaperSpec paper)
    {
        if (wrap == null || jar == null || paper == null) return null;
        jar.Sanitize();
        int useDpi = Mathf.Clamp(dpi, 72, 1200);
        // The strip wraps the full inside circumference, e.g. an 80 mm jar gives π × 80 ≈ 251.3
        // mm.
        float stripW = Mathf.PI * jar.innerDiameterMm;
        float stripH = jar.usableHeightMm;
        // Picture width on the strip: 251.3 mm at 180 degrees gives about 125.7 mm.
        float arcLen = stripW * jar.labelArcDegrees / 360f;
        float pw = paper.PrintableWidthMm, ph = paper.PrintableHeightMm;
        // Height reserved under the strip for the ruler (6 mm gap plus ticks), counted only when
        // checking the fit.
        float rulerSpace = 14f;

        Sheet sheet = new Sheet { dpi = useDpi };
        bool landscape;
        // Tries the whole strip upright first, then turned to landscape; only if neither fits is
        // it tiled.
        if (Fits(stripW, stripH + rulerSpace, pw, ph)) landscape = false;
        else if (Fits(stripW, stripH + rulerSpace, ph, pw)) landscape = true;
        else
        {
            sheet.tiled = true;
            // When tiling, landscape is chosen only if the page is taller than wide and the strip
            // height plus ruler fits the printable width. Landscape then gives the pieces the
            // longer side; otherwise the page stays portrait.
            landscape = ph > pw ? stripH + rulerSpace <= pw : false;
        }
        float pageW = landscape ? paper.heightMm : paper.widthMm;
        float pageH = landscape ? paper.widthMm : paper.heightMm;
        float printW = landscape ? ph : pw;
        // Each piece advances by the printable width less the overlap, never below 10 mm. For
        // example, 190 mm printable with a 10 mm overlap gives 180 mm steps.
        float piece = sheet.tiled ? Mathf.Max(10f, printW - overlapMm) : stripW;
        // The small subtraction stops float error from adding an empty page when the strip is an
        // exact multiple of the piece. A 251.3 mm strip in 180 mm steps needs 2 pages.
        int count = Mathf.Max(1, Mathf.CeilToInt(stripW / piece - 1e-4f));

        Color[] wrapPx = wrap.GetPixels();
        for (int p = 0; p < count; p++)
        {
            float from = p * piece;
            // All pieces but the last extend by the overlap, clipped to the strip end. With the
            // example above, page 1 covers 0..190 mm and page 2 covers 180..251.3 mm.
            float to = Mathf.Min(stripW, from + piece + (sheet.tiled && p < count - 1 ? overlapMm : 0f));
            sheet.pages.Add(Page(wrapPx, wrap.width, wrap.height, pageW, pageH, paper.marginMm, useDpi,
                from, to, stripW, stripH, arcLen, p + 1, count));
        }
        sheet.summary = "Strip " + stripW.ToString("0") + " x " + stripH.ToString("0") + " mm ("
            + jar.labelArcDegrees.ToString("0") + " degrees of picture) on "
            + (count == 1 ? "one " : count + " ") + paper.name + (count == 1 ? " page" : " pages")
            + (landscape ? ", landscape" : ", portrait") + ", " + useDpi + " dpi"
            + (sheet.tiled ? "; pieces overlap " + overlapMm.ToString("0") + " mm - tape them in order." : ".");
        return sheet;
    }

    static bool Fits(float w, float h, float pw, float ph)
    {
        return w <= pw && h <= ph;
    }

    Texture2D Page(Color[] wrap, int ww, int wh, float pageW, float pageH, float margin, int useDpi,
        float from, float to, float stripW, float stripH, float arcLen, int number, int count)
    {
        // 25.4 mm per inch, so 300 dpi is about 11.81 pixels per mm.
        float pxPerMm = useDpi / 25.4f;
        int w = Mathf.Max(1, Mathf.RoundToInt(pageW * pxPerMm)), h = Mathf.Max(1, Mathf.RoundToInt(pageH * pxPerMm));
        Color32[] px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = White;

        // The picture arc is centred on the strip, so the blank glue area is split evenly at both
        // ends. For example, (251.3 − 125.7) / 2 ≈ 62.8 mm is left on the left.
        float arcStart = (stripW - arcLen) * 0.5f;
        int x0 = Mathf.RoundToInt(margin * pxPerMm);
        // Texture rows count from the bottom, so the top margin is measured down from the last
        // row.
        int top = h - 1 - Mathf.RoundToInt(margin * pxPerMm);
        int pieceW = Mathf.RoundToInt((to - from) * pxPerMm), pieceH = Mathf.RoundToInt(stripH * pxPerMm);
        for (int y = 0; y < pieceH; y++)
        {
            int py = top - y;
            if (py < 0) break;
            // Row y counts down from the top of the strip, so v runs from near 1 at the top to
            // near 0 at the bottom, matching the bottom-up rows of the wrap texture.
            float v = 1f - (y + 0.5f) / pieceH;
            for (int x = 0; x < pieceW; x++)
            {
                int pxx = x0 + x;
                if (pxx >= w) break;
                // Centre of this pixel, in strip millimetres; tiled pages start at their piece's
                // from offset, so the picture continues across pages.
                float mm = from + (x + 0.5f) / pxPerMm;
                float u = (mm - arcStart) / arcLen;
                // Pixels in the blank part of the strip, outside the arc, stay white.
                if (u < 0f || u > 1f) continue;
                Color c = wrap[Mathf.Clamp((int)(v * wh), 0, wh - 1) * ww + Mathf.Clamp((int)(u * ww), 0, ww - 1)];
                // Transparent parts of the picture print as white paper; alpha blends the colour
                // over white.
                px[py * w + pxx] = Color.Lerp(Color.white, new Color(c.r, c.g, c.b, 1f), c.a);
            }
        }
        // The cut outline encloses the whole piece, overlap included, and the corner marks are 4
        // mm long.
        Outline(px, w, h, x0, top - pieceH + 1, x0 + pieceW - 1, top, Mathf.RoundToInt(4f * pxPerMm));

        // The ruler sits 6 mm below the strip and is drawn only if it still lands on the page.
        int rulerY = top - pieceH - Mathf.RoundToInt(6f * pxPerMm);
        if (rulerY > 0)
        {
            int len = Mathf.RoundToInt(100f * pxPerMm);
            HLine(px, w, h, x0, x0 + len, rulerY);
            for (int t = 0; t <= 10; t++)
            {
                int tx = x0 + Mathf.RoundToInt(t * 10f * pxPerMm);
                // Ticks every 10 mm; the ones at 0, 50 and 100 mm are 3 mm tall, the rest 1.5 mm.
                int tick = Mathf.RoundToInt((t % 5 == 0 ? 3f : 1.5f) * pxPerMm);
                VLine(px, w, h, tx, rulerY, rulerY + tick);
            }
            // The page number is drawn as tally strokes right of the ruler, 1.5 mm apart, so page
            // 3 shows three strokes.
            for (int n = 0; n < number; n++)
                VLine(px, w, h, x0 + len + Mathf.RoundToInt((6f + n * 1.5f) * pxPerMm), rulerY, rulerY + Mathf.RoundToInt(3f * pxPerMm));
        }

        Texture2D page = new Texture2D(w, h, TextureFormat.RGB24, false);
        page.name = "HeadJarSheet " + number + " of " + count;
        page.SetPixels32(px);
        page.Apply(false);
        return page;
    }

    static void Outline(Color32[] px, int w, int h, int left, int bottom, int right, int top, int corner)
    {
        // Dotted edges: every sixth pixel along each side.
        for (int x = left; x <= right; x += 6) { Set(px, w, h, x, bottom); Set(px, w, h, x, top); }
        for (int y = bottom; y <= top; y += 6) { Set(px, w, h, left, y); Set(px, w, h, right, y); }
        // Corner marks start 2 px outside the outline and extend outward by corner pixels, so they
        // stay visible after cutting.
        HLine(px, w, h, left - corner, left - 2, top);
        HLine(px, w, h, right + 2, right + corner, top);
        HLine(px, w, h, left - corner, left - 2, bottom);
        HLine(px, w, h, right + 2, right + corner, bottom);
        VLine(px, w, h, left, top + 2, top + corner);
        VLine(px, w, h, right, top + 2, top + corner);
        VLine(px, w, h, left, bottom - corner, bottom - 2);
        VLine(px, w, h, right, bottom - corner, bottom - 2);
    }

    static void HLine(Color32[] px, int w, int h, int x0, int x1, int y)
    {
        for (int x = x0; x <= x1; x++) Set(px, w, h, x, y);
    }

    static void VLine(Color32[] px, int w, int h, int x, int y0, int y1)
    {
        for (int y = y0; y <= y1; y++) Set(px, w, h, x, y);
    }

    static void Set(Color32[] px, int w, int h, int x, int y)
    {
        // Anything off the page is skipped silently, so callers may pass coordinates beyond the
        // edges.
        if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Mark;
    }
}
