using UnityEngine;

/// <summary>
/// Takes a picture of contour lines and returns a line image: one number per cell between 0 and 1,
/// high where dark line work lies against the paper. Colored ink can be dropped from it first.
/// </summary>
public static class TerrainBuilderHachureInk
{
    /// <summary>How dark each pixel is against its local paper level, with colored ink optionally set to zero. colorShare is the share dropped as colored ink, 0 to 1.</summary>
    public static float[] Ink(Color32[] px, int w, int h, bool dropColor, float colorTolerance, out float colorShare)
    {
        colorShare = 0f;
        int n = w * h;
        float[] lum = new float[n];
        for (int i = 0; i < n; i++)
            lum[i] = (0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b) / 255f;

        bool[] colorMask = null;
        if (dropColor) colorMask = ColorInkMask(px, w, h, colorTolerance, out colorShare);

        float[] paper = (float[])lum.Clone();
        // A radius-1 blur before the paper estimate keeps single bright noise pixels from setting
        // the paper level.
        TerrainBuilderHeightImport.BoxBlur(paper, w, h, 1);
        float[] level = PaperLevel(paper, w, h);

        float[] ink = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Cells masked as colored ink are forced to zero, so they never join the line image
            // however dark they are.
            if (colorMask != null && colorMask[i]) { ink[i] = 0f; continue; }
            // A line is dark against the paper AT ITS PLACE. The local paper level is read, not
            // assumed to be white, so a picture on a cream or a yellowed sheet reads the same as
            // one on white paper: the same offset below the paper, wherever the paper is.
            float drop = 1f - lum[i] / Mathf.Max(level[i], 0.001f);
            // The darkness is taken relative to the paper, not as an absolute difference. Up to an
            // 18% drop below the paper counts as no ink, and full ink is reached at a 48% drop.
            ink[i] = Mathf.Clamp01((drop - 0.18f) / 0.30f);
        }
        return ink;
    }

    /// <summary>
    /// Marks the pixels whose color lies off the picture's dominant color axis, grown by one cell.
    /// share is the marked share of all pixels, 0 to 1.
    /// </summary>
    public static bool[] ColorInkMask(Color32[] px, int w, int h, float tolerance, out float share)
    {
        int n = w * h;
        // Mean, then the dominant direction of the color spread by power iteration.
        double mr = 0d, mg = 0d, mb = 0d;
        for (int i = 0; i < n; i++) { mr += px[i].r; mg += px[i].g; mb += px[i].b; }
        // Dividing by 255 here puts the mean in the same 0..1 units as the per-pixel values below.
        mr /= n * 255d; mg /= n * 255d; mb /= n * 255d;
        double srr = 0d, srg = 0d, srb = 0d, sgg = 0d, sgb = 0d, sbb = 0d;
        for (int i = 0; i < n; i++)
        {
            double r = px[i].r / 255d - mr, g = px[i].g / 255d - mg, b = px[i].b / 255d - mb;
            srr += r * r; srg += r * g; srb += r * b; sgg += g * g; sgb += g * b; sbb += b * b;
        }
        // Power iteration starts from the gray diagonal, which matches a mostly gray picture. If
        // the spread is zero, the loop stops and keeps this axis.
        double ax = 0.577, ay = 0.577, az = 0.577;
        for (int it = 0; it < 32; it++)
        {
            double nx = srr * ax + srg * ay + srb * az;
            double ny = srg * ax + sgg * ay + sgb * az;
            double nz = srb * ax + sgb * ay + sbb * az;
            double len = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < 1e-12) break;
            ax = nx / len; ay = ny / len; az = nz / len;
        }
        // A pixel counts as colored ink when its distance to the axis through the mean
        // is beyond the tolerance.
        bool[] match = new bool[n];
        // The squared distance is compared with the squared tolerance, which avoids a square root
        // per pixel. At 0.08, a pixel is marked once it lies about 8% of full scale off the axis.
        float d2 = tolerance * tolerance;
        for (int p = 0; p < n; p++)
        {
            double t = px[p].r / 255d - mr, u = px[p].g / 255d - mg, v = px[p].b / 255d - mb;
            double along = t * ax + u * ay + v * az;
            double dx = t - along * ax, dy = u - along * ay, dz = v - along * az;
            match[p] = dx * dx + dy * dy + dz * dz > d2;
        }

        // Grown by one cell, so the fringe of a colored line goes with it.
        bool[] core = new bool[n];
        int cc = 0;
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
            {
                bool nearColor = false;
                // The outer loop stops once a match is found. The inner break only ends the
                // current row of the 3 by 3 window.
                for (int ddy = -1; ddy <= 1 && !nearColor; ddy++)
                {
                    int ny2 = yy + ddy;
                    if (ny2 < 0 || ny2 >= h) continue;
                    for (int ddx = -1; ddx <= 1; ddx++)
                    {
                        int nx2 = xx + ddx;
                        if (nx2 < 0 || nx2 >= w) continue;
                        if (match[ny2 * w + nx2]) { nearColor = true; break; }
                    }
                }
                core[yy * w + xx] = nearColor;
                if (nearColor) cc++;
            }

        share = (float)cc / n;
        return core;
    }

    /// <summary>The paper brightness as it is on this picture, coarsened and spread wide, for the place where a
    /// picture is not white paper all the way across: a cream, or a gray. The maximum is taken per coarse cell,
    /// so the ink does not drag the level down.</summary>
    public static float[] PaperLevel(float[] lum, int w, int h)
    {
        int pylon = Mathf.Max(w, h);
        // Each coarse cell covers one factor by factor block, so the coarse grid is about 128
        // cells on its long side. The division rounds up so that edge pixels still have a cell.
        int factor = Mathf.Max(1, pylon / 128);
        int pw = (w + factor - 1) / factor, ph = (h + factor - 1) / factor;
        float[] level = new float[pw * ph];
        for (int i = 0; i < level.Length; i++) level[i] = 0f;
        for (int y = 0; y < h; y++)
        {
            int py = y / factor;
            for (int x = 0; x < w; x++)
            {
                int p = py * pw + x / factor;
                float v = lum[y * w + x];
                if (v > level[p]) level[p] = v;
            }
        }
        // The radius is about 2% of the picture, in coarse cells. The max filter fills in cells
        // covered by ink. The blur after it then removes the blocky steps.
        int r = Mathf.Max(1, Mathf.RoundToInt(pylon / 50f / factor));
        level = MaxFilter(level, pw, ph, r);
        TerrainBuilderHeightImport.BoxBlur(level, pw, ph, r);
        return SampleBilinear(level, pw, ph, w, h, factor);
    }

    public static float[] MaxFilter(float[] a, int w, int h, int r)
    {
        // The filter is separable, done as a horizontal pass and then a vertical one. That makes
        // it a square window of side 2r+1 at a cost per cell of about 2(2r+1) instead of (2r+1)
        // squared.
        float[] o = new float[a.Length], t = new float[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float m = float.MinValue;
                int x0 = Mathf.Max(0, x - r), x1 = Mathf.Min(w - 1, x + r);
                for (int k = x0; k <= x1; k++) { float v = a[y * w + k]; if (v > m) m = v; }
                o[y * w + x] = m;
            }
        for (int y = 0; y < h; y++)
        {
            int y0 = Mathf.Max(0, y - r), y1 = Mathf.Min(h - 1, y + r);
            for (int x = 0; x < w; x++)
            {
                float m = float.MinValue;
                for (int k = y0; k <= y1; k++) { float v = o[k * w + x]; if (v > m) m = v; }
                t[y * w + x] = m;
            }
        }
        return t;
    }

    /// <summary>Brings the coarse paper values back onto the pixels, interpolated bilinearly, so the
    /// brightness follows the paper rather than the grid.</summary>
    public static float[] SampleBilinear(float[] g, int gw, int gh, int w, int h, int b)
    {
        float[] o = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            // Pixel centres are mapped to coarse-cell centres and clamped at the border, so edge
            // pixels hold the last cell's value.
            float gy = Mathf.Clamp((y + 0.5f) / b - 0.5f, 0f, gh - 1f);
            int y0 = Mathf.Min((int)gy, gh - 1), y1 = Mathf.Min(y0 + 1, gh - 1);
            float ay = gy - y0;
            for (int x = 0; x < w; x++)
            {
                float gx = Mathf.Clamp((x + 0.5f) / b - 0.5f, 0f, gw - 1f);
                int x0 = Mathf.Min((int)gx, gw - 1), x1 = Mathf.Min(x0 + 1, gw - 1);
                float ax = gx - x0;
                float t0 = Mathf.Lerp(g[y0 * gw + x0], g[y0 * gw + x1], ax);
                float t1 = Mathf.Lerp(g[y1 * gw + x0], g[y1 * gw + x1], ax);
                o[y * w + x] = Mathf.Lerp(t0, t1, ay);
            }
        }
        return o;
    }

    public static float[] Resample(float[] src, int sw, int sh, int dw, int dh)
    {
        float[] dst = new float[dw * dh];

        // Shrinking: every target cell takes the average of the source cells that land in it.
        if (dw <= sw && dh <= sh)
        {
            float[] acc = new float[dw * dh];
            int[] cellCount = new int[dw * dh];
            for (int y = 0; y < sh; y++)
            {
                // Each source pixel is placed by its centre and goes to exactly one target cell. A
                // target cell that gets no source pixel stays zero.
                int dy = Mathf.Min(dh - 1, (int)((y + 0.5f) * dh / sh));
                for (int x = 0; x < sw; x++)
                {
                    int dx = Mathf.Min(dw - 1, (int)((x + 0.5f) * dw / sw));
                    acc[dy * dw + dx] += src[y * sw + x];
                    cellCount[dy * dw + dx]++;
                }
            }
            for (int i = 0; i < dst.Length; i++)
                dst[i] = cellCount[i] > 0 ? acc[i] / cellCount[i] : 0f;
            return dst;
        }

        for (int y = 0; y < dh; y++)
        {
            float sy = Mathf.Clamp((y + 0.5f) * sh / dh - 0.5f, 0f, sh - 1f);
            int y0 = Mathf.Min((int)sy, sh - 1), y1 = Mathf.Min(y0 + 1, sh - 1);
            float ay = sy - y0;
            for (int x = 0; x < dw; x++)
            {
                float sx = Mathf.Clamp((x + 0.5f) * sw / dw - 0.5f, 0f, sw - 1f);
                int x0 = Mathf.Min((int)sx, sw - 1), x1 = Mathf.Min(x0 + 1, sw - 1);
                float ax = sx - x0;
                float t0 = Mathf.Lerp(src[y0 * sw + x0], src[y0 * sw + x1], ax);
                float t1 = Mathf.Lerp(src[y1 * sw + x0], src[y1 * sw + x1], ax);
                dst[y * dw + x] = Mathf.Lerp(t0, t1, ay);
            }
        }
        return dst;
    }
}
