using UnityEngine;

/// <summary>
/// Arithmetic shared by the import tiler and the texture naming matcher.
/// Pure: no Unity file or asset access.
///
/// A UDIM tile is defined entirely by its integer square - tile
/// (u, v) is the area with u in [u, u+1] and v in [v, v+1].
/// </summary>
public static class UdimTileMath
{
    /// <summary>The first legal UDIM tile is 1001 (u 0, v 0).</summary>
    public const int FirstUdim = 1001;
    /// <summary>UDIM reaches v 99.</summary>
    public const int MaxV = 99;
    /// <summary>How far past a tile edge still counts as on that edge.</summary>
    public const float EdgeEpsilon = 0.0005f;

    public static int UdimNumber(int u, int v)
    {
        // Ten tiles per row in u, rows stacked in v: tile (2, 3) is 1001 + 2 + 30 = 1033.
        return FirstUdim + u + 10 * v;
    }

    public static int TileU(int udim)
    {
        // Only meaningful for udim at or above FirstUdim; below it the remainder goes negative,
        // which IsLegalUdim rejects first.
        return (udim - FirstUdim) % 10;
    }

    public static int TileV(int udim)
    {
        return (udim - FirstUdim) / 10;
    }

    /// <summary>
    /// u is capped at 9 because a tenth column would collide with the next row's numbers.
    /// </summary>
    public static bool IsLegalTile(int u, int v)
    {
        return u >= 0 && u <= 9 && v >= 0 && v <= MaxV;
    }

    public static bool IsLegalUdim(int udim)
    {
        // Rejected up front so TileU/TileV never see a negative offset, where C# truncation would
        // yield misleading small values.
        if (udim < FirstUdim)
        {
            return false;
        }

        int u = TileU(udim);
        int v = TileV(udim);
        return IsLegalTile(u, v);
    }

    /// <summary>
    /// The tile a triangle goes to, picked from its u/v centroid.
    /// </summary>
    public static void TriangleTile(Vector2 a, Vector2 b, Vector2 c, out int u, out int v)
    {
        float cu = (a.x + b.x + c.x) / 3f;
        float cv = (a.y + b.y + c.y) / 3f;
        // Floor, not truncation, so a centroid at u -0.2 lands in tile -1 rather than 0 and is
        // reported as illegal instead of silently joining 1001.
        u = Mathf.FloorToInt(cu);
        v = Mathf.FloorToInt(cv);
    }

    /// <summary>True when any vertex lies outside the tile square.</summary>
    public static bool Straddles(Vector2 a, Vector2 b, Vector2 c, int u, int v)
    {
        // The epsilon lets a vertex sitting exactly on a shared edge, or a hair past it from float
        // error, still count as inside.
        float minU = u - EdgeEpsilon;
        float maxU = u + 1 + EdgeEpsilon;
        float minV = v - EdgeEpsilon;
        float maxV = v + 1 + EdgeEpsilon;

        if (a.x < minU || a.x > maxU || b.x < minU || b.x > maxU || c.x < minU || c.x > maxU)
        {
            return true;
        }

        if (a.y < minV || a.y > maxV || b.y < minV || b.y > maxV || c.y < minV || c.y > maxV)
        {
            return true;
        }

        return false;
    }
}
