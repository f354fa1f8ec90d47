/*
 * Computes, for every texel of a res by res UV grid, the Euclidean distance to the nearest
 * unmapped texel together with that texel's coordinates. Unmapped texels are seeds at distance 0.
 * Two raster sweeps carry each seed's coordinates across the grid: forward from the top row
 * looking back at four neighbours, then backward looking at the other four.
 */
using UnityEngine;

// Distance fields across UV islands, computed in texel space so there is no maximum
// radius.
public static class MaskGenUvDistance
{
    // Distance, in texels, to the nearest unmapped texel. nearX/nearY get the position of that texel.
    public static float[] Build(bool[] mapped, int res, out int[] nearX, out int[] nearY)
    {
        // mapped must hold at least res * res entries. Index i is y * res + x.
        int n = res * res;
        nearX = new int[n];
        nearY = new int[n];
        float[] d = new float[n];
        for (int i = 0; i < n; i++)
        {
            if (!mapped[i])
            {
                nearX[i] = i % res;
                nearY[i] = i / res;
                d[i] = 0f;
            }
            else
            {
                nearX[i] = -1;
                nearY[i] = -1;
                // Mapped texels start unreached. If the grid has no unmapped texel they keep
                // float.MaxValue and -1 coordinates.
                d[i] = float.MaxValue;
            }
        }
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                int i = y * res + x;
                // Seeds are never updated, so a mapped texel always ends at least 1 texel from its
                // seed.
                if (d[i] == 0f) continue;
                Take(d, nearX, nearY, res, i, x, y, x - 1, y);
                Take(d, nearX, nearY, res, i, x, y, x - 1, y - 1);
                Take(d, nearX, nearY, res, i, x, y, x, y - 1);
                Take(d, nearX, nearY, res, i, x, y, x + 1, y - 1);
            }
        }
        for (int y = res - 1; y >= 0; y--)
        {
            for (int x = res - 1; x >= 0; x--)
            {
                int i = y * res + x;
                if (d[i] == 0f) continue;
                Take(d, nearX, nearY, res, i, x, y, x + 1, y);
                Take(d, nearX, nearY, res, i, x, y, x + 1, y + 1);
                Take(d, nearX, nearY, res, i, x, y, x, y + 1);
                Take(d, nearX, nearY, res, i, x, y, x - 1, y + 1);
            }
        }
        return d;
    }

    /// <summary>
    /// Adopts the neighbour's seed when it is closer to this texel. For example, texel (5,3) with a
    /// neighbour seeded at (2,3) gives sqrt(9 + 0) = 3.
    /// </summary>
    private static void Take(float[] d, int[] nearX, int[] nearY, int res,
                             int i, int x, int y, int ox, int oy)
    {
        if (ox < 0 || oy < 0 || ox >= res || oy >= res) return;
        int k = oy * res + ox;
        // The neighbour has not been reached by any seed yet.
        if (nearX[k] < 0) return;
        float dx = x - nearX[k];
        float dy = y - nearY[k];
        float nd = Mathf.Sqrt(dx * dx + dy * dy);
        if (nd < d[i])
        {
            d[i] = nd;
            nearX[i] = nearX[k];
            nearY[i] = nearY[k];
        }
    }
}
