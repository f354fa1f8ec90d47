/*
 * Holds a row-major grid of heights and edits it with circular brush dabs. Raise, Flatten, Trim,
 * Smooth and AddNoise each take the disc's bounding rectangle from DiscRect and weight every
 * sample by Falloff of its distance divided by the radius. They write through Write, which clamps
 * to ±heightLimit and widens minHeight/maxHeight, then grow the dirty rectangle and bump dabs and
 * version. LocalToGrid and GridToLocal map between the local footprint that Allocate sets and grid
 * coordinates, and Sample reads between samples bilinearly. Copy and Restore take and reapply
 * snapshots, and the dirty rectangle keeps growing until ClearDirty resets the flag.
 */
using UnityEngine;

public class TerrainBuilderField : MonoBehaviour
{
    public int w = 0;
    public int h = 0;

    /// <summary>
    /// Sample (x, y) sits at index y*w + x, and HasField rejects the array unless its length is
    /// exactly w*h.
    /// </summary>
    public float[] height; // row-major, length w*h
    /// <summary>
    /// Write only widens this range, so after an edit lowers the peak the range is a bound, not
    /// exact: Trim taking the top from 1.5 to 1.0 leaves maxHeight at 1.5 until RecomputeRange
    /// runs.
    /// </summary>
    public float minHeight = 0f;
    public float maxHeight = 0f;

    /// <summary>
    /// The rectangle is in inclusive grid coordinates and only means something while dirty is true;
    /// the first MarkDirty after a clear replaces it instead of growing it.
    /// </summary>
    public bool dirty = false;
    public int dirtyX0 = 0;
    public int dirtyY0 = 0;
    public int dirtyX1 = 0;
    public int dirtyY1 = 0;

    /// <summary>
    /// version goes up on every change, including Allocate, Forget, Restore and Fill, while dabs
    /// counts only brush dabs that changed at least one sample.
    /// </summary>
    public int version = 0;
    public int dabs = 0;

    // Local-space footprint. Allocate gives the longer side a size of 1.
    // Grid x maps onto sizeX.
    public float sizeX = 1f;
    public float sizeY = 1f;
    /// <summary>
    /// Write and Fill clamp every height to the range -heightLimit..heightLimit.
    /// </summary>
    public float heightLimit = 2f;

    /// <summary>
    /// Working buffers for Smooth, kept between dabs and replaced only when a dab needs more room.
    /// </summary>
    private float[] scratchA;
    private float[] scratchB;

    public bool HasField()
    {
        // At least 2x2 is required so Sample always has a whole cell of four samples to
        // interpolate.
        return height != null && w >= 2 && h >= 2 && height.Length == w * h;
    }

    public void Allocate(int gw, int gh)
    {
        // Both sides are raised to at least 2, and the longer side gets size 1: gw=101, gh=51
        // gives sizeX=1 and sizeY=51/101≈0.505. Heights start at zero and the whole grid is marked
        // dirty.
        w = Mathf.Max(2, gw);
        h = Mathf.Max(2, gh);
        height = new float[w * h];
        sizeX = w >= h ? 1f : (float)w / h;
        sizeY = w >= h ? (float)h / w : 1f;
        minHeight = 0f;
        maxHeight = 0f;
        MarkAll();
        version++;
    }

    public void Forget()
    {
        // The footprint size and the min/max range are left as they were; only the grid and the
        // dirty flag are dropped.
        height = null;
        w = 0;
        h = 0;
        dirty = false;
        version++;
    }

    public float CellX()
    {
        // The spacing is spread over w-1 intervals: w=101 with sizeX=1 gives 0.01. The Max(1, …)
        // keeps the divisor positive after Forget, when w is 0.
        return sizeX / Mathf.Max(1, w - 1);
    }

    public float CellY()
    {
        return sizeY / Mathf.Max(1, h - 1);
    }

    public float CellMin()
    {
        return Mathf.Min(CellX(), CellY());
    }

    // Local position of the mesh surface to grid coordinates. Grid x runs
    // against local x.
    public void LocalToGrid(Vector3 local, out float gx, out float gy)
    {
        // Local x = +sizeX/2 maps to gx=0 and -sizeX/2 to gx=w-1, while local y runs from -sizeY/2
        // at gy=0. With w=101, sizeX=1 and local.x=0.25, u=0.25 and gx=25. Points off the
        // footprint give coordinates outside the grid, which InsideGrid detects.
        float u = 0.5f - local.x / sizeX;
        float v = local.y / sizeY + 0.5f;
        gx = u * (w - 1);
        gy = v * (h - 1);
    }

    public Vector3 GridToLocal(float gx, float gy, float z)
    {
        // This is the exact inverse of LocalToGrid, and z passes through unchanged.
        float u = gx / (w - 1);
        float v = gy / (h - 1);
        return new Vector3((0.5f - u) * sizeX, (v - 0.5f) * sizeY, z);
    }

    public bool InsideGrid(float gx, float gy)
    {
        return gx >= 0f && gy >= 0f && gx <= w - 1 && gy <= h - 1;
    }

    public float Sample(float gx, float gy)
    {
        if (!HasField()) return 0f;
        // The clamps hold off-grid reads at the edge value. Capping x0 at w-2 makes gx=w-1 use the
        // last cell with tx=1 instead of reading past the row. For gx=2.25 and gy=0.5, x0=2,
        // tx=0.25 and the result is halfway between the two blended rows.
        gx = Mathf.Clamp(gx, 0f, w - 1);
        gy = Mathf.Clamp(gy, 0f, h - 1);
        int x0 = Mathf.Min(w - 2, Mathf.FloorToInt(gx));
        int y0 = Mathf.Min(h - 2, Mathf.FloorToInt(gy));
        float tx = gx - x0;
        float ty = gy - y0;
        int i = y0 * w + x0;
        float a = height[i], b = height[i + 1], c = height[i + w], d = height[i + w + 1];
        float top = a + (b - a) * tx;
        float bot = c + (d - c) * tx;
        return top + (bot - top) * ty;
    }

    public float[] Copy()
    {
        if (!HasField()) return null;
        float[] c = new float[height.Length];
        System.Array.Copy(height, c, height.Length);
        return c;
    }

    public bool Restore(float[] src)
    {
        // Only the array length is compared, so a snapshot is accepted by any grid with the same
        // sample count. The range is rescanned because the snapshot's heights can lie anywhere in
        // the limit.
        if (src == null || !HasField() || src.Length != height.Length) return false;
        System.Array.Copy(src, height, src.Length);
        RecomputeRange();
        MarkAll();
        version++;
        return true;
    }

    public void Fill(float v)
    {
        if (!HasField()) return;
        // The range is set exactly here because every sample now holds the same clamped value.
        v = Mathf.Clamp(v, -heightLimit, heightLimit);
        for (int i = 0; i < height.Length; i++) height[i] = v;
        minHeight = v;
        maxHeight = v;
        MarkAll();
        version++;
    }

    public void RecomputeRange()
    {
        if (!HasField())
        {
            minHeight = 0f;
            maxHeight = 0f;
            return;
        }
        // The range is rebuilt from scratch, so it can also shrink, which Write never does.
        float lo = float.MaxValue, hi = float.MinValue;
        for (int i = 0; i < height.Length; i++)
        {
            float v = height[i];
            if (v < lo) lo = v;
            if (v > hi) hi = v;
        }
        minHeight = lo;
        maxHeight = hi;
    }

    public void MarkAll()
    {
        dirty = true;
        dirtyX0 = 0;
        dirtyY0 = 0;
        // Max(0, …) keeps the rectangle at 0,0 when the grid is gone and w or h is 0.
        dirtyX1 = Mathf.Max(0, w - 1);
        dirtyY1 = Mathf.Max(0, h - 1);
    }

    public void ClearDirty()
    {
        dirty = false;
    }

    void MarkDirty(int x0, int y0, int x1, int y1)
    {
        // When a rectangle is already pending, the new one is merged as a bounding union, so the
        // result can cover clean cells between two separate edits.
        if (!dirty)
        {
            dirty = true;
            dirtyX0 = x0;
            dirtyY0 = y0;
            dirtyX1 = x1;
            dirtyY1 = y1;
            return;
        }
        if (x0 < dirtyX0) dirtyX0 = x0;
        if (y0 < dirtyY0) dirtyY0 = y0;
        if (x1 > dirtyX1) dirtyX1 = x1;
        if (y1 > dirtyY1) dirtyY1 = y1;
    }

    // Write one sample, clamped to the height limit; the caller marks the rect.
    public void SetCell(int k, float v) { Write(k, v); }
    // Mark a grid rectangle dirty without touching a sample, for a caller that
    // wrote samples directly with SetCell.
    public void MarkDirtyRect(int x0, int y0, int x1, int y1)
    {
        // Coordinates are clamped onto the grid, and a rectangle that is empty after clamping is
        // ignored. version goes up, but dabs does not.
        if (!HasField()) return;
        x0 = Mathf.Clamp(x0, 0, w - 1); x1 = Mathf.Clamp(x1, 0, w - 1);
        y0 = Mathf.Clamp(y0, 0, h - 1); y1 = Mathf.Clamp(y1, 0, h - 1);
        if (x1 < x0 || y1 < y0) return;
        MarkDirty(x0, y0, x1, y1);
        version++;
    }

    void Write(int k, float v)
    {
        // Clamping happens before the range update, so minHeight and maxHeight never leave
        // ±heightLimit through this path. k is not range-checked here.
        if (v > heightLimit) v = heightLimit;
        else if (v < -heightLimit) v = -heightLimit;
        height[k] = v;
        if (v < minHeight) minHeight = v;
        if (v > maxHeight) maxHeight = v;
    }

    // 1 at the centre of the dab, 0 at the rim, with a flat core of the given
    // hardness.
    public static float Falloff(float d01, float hardness)
    {
        // Hardness is capped at 0.98 so 1 - hardness never reaches zero. Between the core and the
        // rim the curve is an inverted smoothstep: hardness 0.5 and d01 0.75 give t=0.5 and a
        // weight of 0.5.
        if (d01 >= 1f) return 0f;
        hardness = Mathf.Clamp(hardness, 0f, 0.98f);
        if (d01 <= hardness) return 1f;
        float t = (d01 - hardness) / (1f - hardness);
        return 1f - t * t * (3f - 2f * t);
    }

    bool DiscRect(float gx, float gy, float rCells,
                  out int x0, out int y0, out int x1, out int y1)
    {
        // Floor and ceil make the rectangle cover every sample the disc touches. It turns empty
        // when the disc lies wholly off the grid: gx=-10 with r=3 gives x1=-7, which is below
        // x0=0.
        x0 = Mathf.Max(0, Mathf.FloorToInt(gx - rCells));
        y0 = Mathf.Max(0, Mathf.FloorToInt(gy - rCells));
        x1 = Mathf.Min(w - 1, Mathf.CeilToInt(gx + rCells));
        y1 = Mathf.Min(h - 1, Mathf.CeilToInt(gy + rCells));
        return x0 <= x1 && y0 <= y1;
    }

    public bool Raise(float gx, float gy, float rCells, float amount, float hardness)
    {
        // A zero amount is rejected as a no-op, while a negative amount lowers the ground.
        if (!HasField() || rCells <= 0f || amount == 0f) return false;
        int x0, y0, x1, y1;
        if (!DiscRect(gx, gy, rCells, out x0, out y0, out x1, out y1)) return false;
        // Multiplying by inv scales distances so that 1 falls exactly on the brush radius, which
        // is where Falloff reaches 0.
        float inv = 1f / rCells;
        bool any = false;
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y - gy) * inv;
            int row = y * w;
            for (int x = x0; x <= x1; x++)
            {
                float dx = (x - gx) * inv;
                float f = Falloff(Mathf.Sqrt(dx * dx + dy * dy), hardness);
                // Corners of the bounding rectangle outside the disc get weight 0 and are left
                // untouched.
                if (f <= 0f) continue;
                Write(row + x, height[row + x] + amount * f);
                any = true;
            }
        }
        if (any)
        {
            // The whole bounding rectangle is marked, even where the disc's corners changed
            // nothing.
            MarkDirty(x0, y0, x1, y1);
            dabs++;
            version++;
        }
        return any;
    }

    // strength is 0..1, the per-dab pull toward the target.
    public bool Flatten(float gx, float gy, float rCells, float target,
                        float strength, float hardness)
    {
        if (!HasField() || rCells <= 0f || strength <= 0f) return false;
        int x0, y0, x1, y1;
        if (!DiscRect(gx, gy, rCells, out x0, out y0, out x1, out y1)) return false;
        float inv = 1f / rCells;
        // Each sample moves the fraction f of the way to the target: c=0.2, target=1 and f=0.5
        // give 0.6. At the centre, with strength 1 and inside the hard core, a sample lands
        // exactly on the target.
        strength = Mathf.Clamp01(strength);
        bool any = false;
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y - gy) * inv;
            int row = y * w;
            for (int x = x0; x <= x1; x++)
            {
                float dx = (x - gx) * inv;
                float f = Falloff(Mathf.Sqrt(dx * dx + dy * dy), hardness) * strength;
                if (f <= 0f) continue;
                float c = height[row + x];
                Write(row + x, c + (target - c) * f);
                any = true;
            }
        }
        if (any)
        {
            MarkDirty(x0, y0, x1, y1);
            dabs++;
            version++;
        }
        return any;
    }

    // Pull samples above the target down to it, leave the rest alone.
    public bool Trim(float gx, float gy, float rCells, float target,
                     float strength, float hardness)
    {
        if (!HasField() || rCells <= 0f || strength <= 0f) return false;
        int x0, y0, x1, y1;
        if (!DiscRect(gx, gy, rCells, out x0, out y0, out x1, out y1)) return false;
        float inv = 1f / rCells;
        strength = Mathf.Clamp01(strength);
        bool any = false;
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y - gy) * inv;
            int row = y * w;
            for (int x = x0; x <= x1; x++)
            {
                float c = height[row + x];
                // Samples at or below the target are skipped before any weighting, so this dab can
                // only lower ground.
                if (c <= target) continue;
                float dx = (x - gx) * inv;
                float f = Falloff(Mathf.Sqrt(dx * dx + dy * dy), hardness) * strength;
                if (f <= 0f) continue;
                Write(row + x, c + (target - c) * f);
                any = true;
            }
        }
        if (any)
        {
            MarkDirty(x0, y0, x1, y1);
            dabs++;
            version++;
        }
        return any;
    }

    // Pull each sample under the dab toward the mean of the samples around it.
    public bool Smooth(float gx, float gy, float rCells, float strength,
                       float hardness, int kernelCells)
    {
        if (!HasField() || rCells <= 0f || strength <= 0f) return false;
        int x0, y0, x1, y1;
        if (!DiscRect(gx, gy, rCells, out x0, out y0, out x1, out y1)) return false;
        // The kernel radius k is held to 1..16, so each box spans up to 2k+1 samples per axis.
        int k = Mathf.Clamp(kernelCells, 1, 16);
        // Every kernel is read into scratch before any write lands, so the
        // dab filters the heights as they were before it.
        int sx0 = Mathf.Max(0, x0 - k);
        int sy0 = Mathf.Max(0, y0 - k);
        int sx1 = Mathf.Min(w - 1, x1 + k);
        int sy1 = Mathf.Min(h - 1, y1 + k);
        int sw = sx1 - sx0 + 1;
        int sh = sy1 - sy0 + 1;
        int need = sw * sh;
        // The buffers only grow, and they may be longer than need. Only the first sw*sh entries
        // are read.
        if (scratchA == null || scratchA.Length < need) scratchA = new float[need];
        if (scratchB == null || scratchB.Length < need) scratchB = new float[need];
        // Horizontal box pass, then a vertical box pass over that.
        for (int y = 0; y < sh; y++)
        {
            int row = (sy0 + y) * w;
            for (int x = 0; x < sw; x++)
            {
                // The horizontal box is clipped to the scratch region rather than the full grid,
                // so near that region's edge it averages fewer samples. With k=2 at x=0, it
                // averages three samples, sx0..sx0+2.
                int xa = Mathf.Max(sx0, sx0 + x - k);
                int xb = Mathf.Min(sx1, sx0 + x + k);
                float s = 0f;
                for (int i = xa; i <= xb; i++) s += height[row + i];
                scratchA[y * sw + x] = s / (xb - xa + 1);
            }
        }
        for (int y = 0; y < sh; y++)
        {
            // The vertical pass averages the horizontal results in scratchA, clipped to the
            // scratch rows in the same way, which makes the two passes a (2k+1)² box mean.
            int ya = Mathf.Max(0, y - k);
            int yb = Mathf.Min(sh - 1, y + k);
            for (int x = 0; x < sw; x++)
            {
                float s = 0f;
                for (int i = ya; i <= yb; i++) s += scratchA[i * sw + x];
                scratchB[y * sw + x] = s / (yb - ya + 1);
            }
        }
        float inv = 1f / rCells;
        strength = Mathf.Clamp01(strength);
        bool any = false;
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y - gy) * inv;
            int row = y * w;
            int srow = (y - sy0) * sw;
            for (int x = x0; x <= x1; x++)
            {
                float dx = (x - gx) * inv;
                float f = Falloff(Mathf.Sqrt(dx * dx + dy * dy), hardness) * strength;
                if (f <= 0f) continue;
                float c = height[row + x];
                // The scratch buffer is indexed by offset from sx0/sy0, because it covers the
                // expanded region and not the whole grid.
                float m = scratchB[srow + (x - sx0)];
                Write(row + x, c + (m - c) * f);
                any = true;
            }
        }
        if (any)
        {
            MarkDirty(x0, y0, x1, y1);
            dabs++;
            version++;
        }
        return any;
    }

    public bool AddNoise(float gx, float gy, float rCells, float amount,
                         float hardness, float frequency, int seed, bool ridges)
    {
        if (!HasField() || rCells <= 0f || amount == 0f) return false;
        int x0, y0, x1, y1;
        if (!DiscRect(gx, gy, rCells, out x0, out y0, out x1, out y1)) return false;
        float inv = 1f / rCells;
        // Frequency is in cycles across the field, so it reads the same however
        // fine the grid is.
        float scale = Mathf.Max(0.01f, frequency) / Mathf.Max(1f, Mathf.Max(w, h) - 1);
        bool any = false;
        for (int y = y0; y <= y1; y++)
        {
            float dy = (y - gy) * inv;
            int row = y * w;
            for (int x = x0; x <= x1; x++)
            {
                float dx = (x - gx) * inv;
                float f = Falloff(Mathf.Sqrt(dx * dx + dy * dy), hardness);
                if (f <= 0f) continue;
                float nx = x * scale, ny = y * scale;
                // The noise is sampled at absolute grid positions, not relative to the dab centre,
                // so overlapping dabs with the same seed add the same pattern instead of shifted
                // copies. Both variants use 5 octaves.
                float n = ridges ? TerrainBuilderNoise.Ridged(nx, ny, 5, seed)
                                 : TerrainBuilderNoise.Fbm(nx, ny, 5, seed);
                Write(row + x, height[row + x] + amount * f * n);
                any = true;
            }
        }
        if (any)
        {
            MarkDirty(x0, y0, x1, y1);
            dabs++;
            version++;
        }
        return any;
    }
}
