/*
 * Wraps a terrain field's height grid together with a same-sized tone grid, both stored row-major
 * at j × w + i. It also records the inclusive rectangle of cells changed since ClearTouched.
 * Heights are read by bilinear sampling or ring averages and written through SetHeight's
 * ±heightLimit clamp. BlurDisc smooths them inside a disc, and ResetGround rebuilds them from
 * noise. The constructor keeps the field's height array reference, so every write lands in the
 * field itself.
 */
using UnityEngine;

public class CraterSurface
{
    public int w;
    public int h;
    public float cellX;
    public float cellY;
    public float sizeX;
    public float sizeY;
    public float[] height;
    public float[] tone;
    public bool touched;
    public int x0;
    public int y0;
    public int x1;
    public int y1;
    public float heightLimit = 2f;

    /// <summary>
    /// Reuses keepTone when its length fits the grid, so earlier tone survives; otherwise tone
    /// starts as a zeroed array.
    /// </summary>
    public CraterSurface(TerrainBuilderField field, float[] keepTone)
    {
        w = field.w;
        h = field.h;
        cellX = field.CellX();
        cellY = field.CellY();
        sizeX = field.sizeX;
        sizeY = field.sizeY;
        height = field.height;
        heightLimit = field.heightLimit;
        tone = ((keepTone != null && keepTone.Length == w * h) ? keepTone : new float[w * h]);
    }

    /// <summary>
    /// True only when the field still uses this same height array with the same dimensions.
    /// </summary>
    public bool Matches(TerrainBuilderField field)
    {
        if (field != null && field.height == height && field.w == w)
        {
            return field.h == h;
        }
        return false;
    }

    public float Cell()
    {
        return Mathf.Min(cellX, cellY);
    }

    public void ClearTouched()
    {
        touched = false;
    }

    /// <summary>
    /// Grows the inclusive dirty rectangle to cover the given cells. The first call after
    /// ClearTouched sets the rectangle outright.
    /// </summary>
    public void Touch(int ax, int ay, int bx, int by)
    {
        if (!touched)
        {
            touched = true;
            x0 = ax;
            y0 = ay;
            x1 = bx;
            y1 = by;
            return;
        }
        if (ax < x0)
        {
            x0 = ax;
        }
        if (ay < y0)
        {
            y0 = ay;
        }
        if (bx > x1)
        {
            x1 = bx;
        }
        if (by > y1)
        {
            y1 = by;
        }
    }

    public void TouchAll()
    {
        touched = true;
        x0 = 0;
        y0 = 0;
        x1 = w - 1;
        y1 = h - 1;
    }

    public float Sample(float px, float py)
    {
        // Clamping to w − 1.001 keeps i + 1 and the next row inside the grid, so outside points
        // read the edge. This needs at least two cells on each axis.
        float x = Mathf.Clamp(px / cellX, 0f, w - 1.001f);
        float y = Mathf.Clamp(py / cellY, 0f, h - 1.001f);
        int i = (int)x;
        int j = (int)y;
        float fx = x - i;
        float fy = y - j;
        int k = j * w + i;
        float h00 = height[k];
        float h10 = height[k + 1];
        float h11 = height[k + w];
        float h12 = height[k + w + 1];
        return (h00 * (1f - fx) + h10 * fx) * (1f - fy) + (h11 * (1f - fx) + h12 * fx) * fy;
    }

    /// <summary>
    /// Averages 24 points on a circle of radius r plus the centre sample weighted 4, hence the
    /// division by 28.
    /// </summary>
    public float Average(float px, float py, float r)
    {
        float sum = 0f;
        for (int i = 0; i < 24; i++)
        {
            float th = i / 24f * 6.28318548f;
            sum += Sample(px + Mathf.Cos(th) * r, py + Mathf.Sin(th) * r);
        }
        sum += Sample(px, py) * 4f;
        return sum / 28f;
    }

    /// <summary>
    /// All height writes here pass through this clamp to ±heightLimit.
    /// </summary>
    public void SetHeight(int k, float v)
    {
        if (v > heightLimit)
        {
            v = heightLimit;
        }
        else if (v < 0f - heightLimit)
        {
            v = 0f - heightLimit;
        }
        height[k] = v;
    }

    /// <summary>
    /// Moves cells inside the disc towards the mean of a 3 × 3 pattern spaced kernelCells apart,
    /// once per pass. The strength is amount out to 0.6 of the radius and fades to 0 at the radius.
    /// When blurTone is set, tone gets the same treatment. Nothing happens when passes or amount
    /// are ≤ 0, or when the clipped box is less than two cells wide or tall.
    /// </summary>
    public void BlurDisc(float cx, float cy, float radius, int passes, int kernelCells, float amount, bool blurTone)
    {
        if (passes <= 0 || amount <= 0f)
        {
            return;
        }
        float fx = cx / cellX;
        float fy = cy / cellY;
        // rc is the radius in cells, using the smaller spacing for both axes. The box is clipped
        // to 1..w − 2 and 1..h − 2, so the outermost rows and columns are never blurred.
        float rc = radius / Cell();
        int i0 = Mathf.Max(1, Mathf.FloorToInt(fx - rc));
        int i1 = Mathf.Min(w - 2, Mathf.CeilToInt(fx + rc));
        int j0 = Mathf.Max(1, Mathf.FloorToInt(fy - rc));
        int j1 = Mathf.Min(h - 2, Mathf.CeilToInt(fy + rc));
        if (i1 <= i0 || j1 <= j0)
        {
            return;
        }
        int W = i1 - i0 + 1;
        int H = j1 - j0 + 1;
        float[] mask = new float[W * H];
        for (int j = 0; j < H; j++)
        {
            for (int i = 0; i < W; i++)
            {
                float dx = (i0 + i - fx) / rc;
                float dy = (j0 + j - fy) / rc;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                mask[j * W + i] = amount * (1f - CraterNoise.Smoothstep(0.6f, 1f, d));
            }
        }
        int k = Mathf.Max(1, kernelCells);
        float[] mean = new float[W * H];
        int L = (blurTone ? 2 : 1);
        for (int l = 0; l < L; l++)
        {
            float[] arr = ((l == 0) ? height : tone);
            for (int pass = 0; pass < passes; pass++)
            {
                for (int j2 = 0; j2 < H; j2++)
                {
                    for (int i2 = 0; i2 < W; i2++)
                    {
                        float s = 0f;
                        int n = 0;
                        // Steps of k visit −k, 0 and k, giving 9 samples. Indices are clamped, so
                        // samples past the grid repeat the edge.
                        for (int oy = -k; oy <= k; oy += k)
                        {
                            int yy = Mathf.Clamp(j0 + j2 + oy, 0, h - 1);
                            for (int ox = -k; ox <= k; ox += k)
                            {
                                int xx = Mathf.Clamp(i0 + i2 + ox, 0, w - 1);
                                s += arr[yy * w + xx];
                                n++;
                            }
                        }
                        mean[j2 * W + i2] = s / (float)n;
                    }
                }
                // All means for a pass are computed before any cell changes, so within a pass
                // every cell reads values from before that pass.
                for (int p = 0; p < H; p++)
                {
                    for (int q = 0; q < W; q++)
                    {
                        int idx = (j0 + p) * w + (i0 + q);
                        float strength = mask[p * W + q];
                        arr[idx] += (mean[p * W + q] - arr[idx]) * strength;
                    }
                }
            }
        }
        Touch(i0, j0, i1, j1);
    }

    /// <summary>
    /// Rebuilds the heights from broad 5-octave noise scaled by hillScale and hills, plus fine
    /// grain sampled at 90 per unit, clamped by SetHeight. It then clears all tone and marks the
    /// whole grid as changed.
    /// </summary>
    public void ResetGround(float hills, float hillScale, float grain, int seed)
    {
        for (int j = 0; j < h; j++)
        {
            float y = j * cellY;
            for (int i = 0; i < w; i++)
            {
                float x = i * cellX;
                float hill = CraterNoise.Fbm(x * hillScale, y * hillScale, 5, seed) * hills;
                float gr = CraterNoise.Fbm(x * 90f, y * 90f, 3, seed + 7) * grain;
                int idx = j * w + i;
                SetHeight(idx, hill + gr);
                tone[idx] = 0f;
            }
        }
        TouchAll();
    }
}
