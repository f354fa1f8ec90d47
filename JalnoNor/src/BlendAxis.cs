/*
 * Converts Blender coordinates to Unity's by negating x and y and swapping the y and z slots,
 * narrowing the doubles to float.
 */
using UnityEngine;

/// <summary>
/// Blender is right handed, Z up (+Y forward); we import into a left handed,
/// Y up world. Each coordinate maps as (x,y,z) -> (-x,+z,-y). That mapping is
/// a reflection, so triangle winding has to be reversed to leave the surface
/// facing the right way.
/// </summary>
public static class BlendAxis
{
    /// <summary>True: the basis change reflects, so winding must be reversed.</summary>
    public const bool Reflects = true;

    /// <summary>Blender (x,y,z) -> Unity (-x,z,-y).</summary>
    public static UnityEngine.Vector3 ToUnity(double x, double y, double z)
    {
        // Example: Blender (1, 2, 3) becomes Unity (-1, 3, -2).
        return new UnityEngine.Vector3((float)(-x), (float)z, (float)(-y));
    }
}
