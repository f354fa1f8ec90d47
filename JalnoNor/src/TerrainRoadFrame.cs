using UnityEngine;

/// <summary>
/// A local frame along a road, in terrain metres (x, y plan, z up): origin on the centreline,
/// fwd along the road, right across it, up vertical. Profiles given as (across, height) are
/// placed with At.
/// </summary>
public class TerrainRoadFrame
{
    public Vector3 origin;
    public Vector3 right;
    public Vector3 up;
    public Vector3 fwd;

    /// <summary>The frame at plan point pos, heading along tan, at height z.</summary>
    public static TerrainRoadFrame OnRoad(Vector2 pos, Vector2 tan, float z)
    {
        Vector2 t = tan.sqrMagnitude > 1e-12f ? tan.normalized : Vector2.right;
        var f = new TerrainRoadFrame();
        f.origin = new Vector3(pos.x, pos.y, z);
        f.fwd = new Vector3(t.x, t.y, 0f);
        f.right = new Vector3(t.y, -t.x, 0f);
        f.up = new Vector3(0f, 0f, 1f);
        return f;
    }

    /// <summary>The point across metres to the right and height metres up.</summary>
    public Vector3 At(float across, float height)
    {
        return origin + right * across + up * height;
    }
}
