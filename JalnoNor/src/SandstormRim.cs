// The project's rim finder for a Sandstorm field: where the surface under the sand breaks off, and how far out its edge lies.
using UnityEngine;

/// <summary>
/// Where a sandstorm field's surface breaks off. Per cell and per direction: whether the
/// neighbour continues the same surface, whether the break is a lip (the surface drops away or
/// ends), and, measured on demand by bisecting downward casts, how far out the rim lies and at
/// what height. Cells of different stacked windows never join (as <see cref="SnowRim"/> for snow).
/// </summary>
public class SandstormRim : MonoBehaviour
{
    public SandstormField field;
    /// <summary>Cells that were hit and face up enough to hold sand.</summary>
    public bool[] valid;
    /// <summary>One bit per direction: the surface does not continue there.</summary>
    public byte[] breaks;
    /// <summary>One bit per direction: the surface ends or drops away there.</summary>
    public byte[] lips;
    public int edgePoints;
    public int lipPoints;
    public int rimRays;
    float[] rimDist;
    float[] rimH;
    public float wallFacing = 0.5f;
    public float cliffCells = 2.5f;
    public float rimToleranceCells = 1.25f;
    public int bisectSteps = 5;
    public int builtFor = -1;
    /// <summary>Direction d: 0 is +x, 1 is -x, 2 is +y, 3 is -y; bit d of breaks and lips follows this order.</summary>
    public static readonly int[] DI = { 1, -1, 0, 0 };
    public static readonly int[] DJ = { 0, 0, 1, -1 };

    /// <summary>Builds the flags if the field changed since the last build.</summary>
    public bool Ensure()
    {
        if (field == null || field.hit == null || field.surfH == null || field.nUp == null || field.nx < 2 || field.ny < 2) return false;
        int total = field.nx * field.ny;
        if (builtFor == field.builds && valid != null && valid.Length == total) return true;
        Build();
        return true;
    }

    void Build()
    {
        int nx = field.nx, ny = field.ny, total = nx * ny;
        bool[] hit = field.hit;
        float[] surfH = field.surfH;
        float[] nUp = field.nUp;
        float cliff = cliffCells * field.cell;
        valid = new bool[total];
        breaks = new byte[total];
        lips = new byte[total];
        rimDist = new float[total * 4];
        rimH = new float[total * 4];
        for (int i = 0; i < rimDist.Length; i++) rimDist[i] = -1f;
        for (int k = 0; k < total; k++) valid[k] = hit[k] && nUp[k] >= wallFacing;
        edgePoints = 0;
        lipPoints = 0;
        rimRays = 0;
        for (int iy = 0; iy < ny; iy++)
        {
            int layer = field.LayerOfRow(iy);
            for (int ix = 0; ix < nx; ix++)
            {
                int k = iy * nx + ix;
                if (!valid[k]) continue;
                byte broken = 0, lip = 0;
                for (int d = 0; d < 4; d++)
                {
                    int jx = ix + DI[d], jy = iy + DJ[d];
                    // The grid border and the edge of a window both end the surface.
                    if (jx < 0 || jy < 0 || jx >= nx || jy >= ny || field.LayerOfRow(jy) != layer)
                    {
                        broken |= (byte)(1 << d);
                        lip |= (byte)(1 << d);
                        continue;
                    }
                    int kk = jy * nx + jx;
                    if (!valid[kk] || !(Mathf.Abs(surfH[kk] - surfH[k]) <= cliff))
                    {
                        broken |= (byte)(1 << d);
                        if (!hit[kk] || surfH[kk] < surfH[k]) lip |= (byte)(1 << d);
                    }
                }
                breaks[k] = broken;
                lips[k] = lip;
                if (broken != 0) edgePoints++;
                if (lip != 0) lipPoints++;
            }
        }
        builtFor = field.builds;
    }

    /// <summary>Whether two cells belong to the same continuous surface.</summary>
    public bool Joined(int k, int kk)
    {
        if (!valid[k] || !valid[kk]) return false;
        if (field.LayerOfRow(k / field.nx) != field.LayerOfRow(kk / field.nx)) return false;
        return Mathf.Abs(field.surfH[kk] - field.surfH[k]) <= cliffCells * field.cell;
    }

    /// <summary>How far (in cells) the surface reaches out in direction d before the rim.</summary>
    public float RimDist(int k, int d)
    {
        Measure(k, d);
        return rimDist[k * 4 + d];
    }

    /// <summary>The surface height at the rim in direction d.</summary>
    public float RimHeight(int k, int d)
    {
        Measure(k, d);
        return rimH[k * 4 + d];
    }

    void Measure(int k, int d)
    {
        int slot = k * 4 + d;
        if (rimDist[slot] >= 0f) return;
        float h0 = field.surfH[k];
        if ((breaks[k] & (1 << d)) == 0)
        {
            rimDist[slot] = 0f;
            rimH[slot] = h0;
            return;
        }
        int ix = k % field.nx, iy = k / field.nx;
        float tol = rimToleranceCells * field.cell;
        float lo = 0f, hi = 1f, lastH = h0;
        // Bisection between 0 and 1 cell out; the last cast that still found the same surface marks the rim.
        for (int s = 0; s < bisectSteps; s++)
        {
            float mid = (lo + hi) * 0.5f;
            rimRays++;
            float h, up;
            if (field.CastDown(ix + DI[d] * mid, iy + DJ[d] * mid, out h, out up)
                && up >= wallFacing && Mathf.Abs(h - lastH) <= tol)
            {
                lo = mid;
                lastH = h;
            }
            else hi = mid;
        }
        rimDist[slot] = lo;
        rimH[slot] = lastH;
    }
}
