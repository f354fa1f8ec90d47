using UnityEngine;

/// <summary>
/// Moves points between Lightwave's axes and Unity's. Both are left-handed with +X right, +Y up
/// and +Z forward, so a point keeps its coordinates and polygons keep their winding; the
/// conversion is kept in one place so readers and writers agree.
/// </summary>
public static class LwoAxes
{
    public static Vector3 FromLightwave(Vector3 p)
    {
        return new Vector3(p.x, p.y, p.z);
    }

    public static Vector3 ToLightwave(Vector3 p)
    {
        return new Vector3(p.x, p.y, p.z);
    }
}
