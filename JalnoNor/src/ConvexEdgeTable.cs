using UnityEngine;
using XDPaint;

/// <summary>A mesh's convex edge bands, with the UVs of each side.</summary>
public class ConvexEdgeTable
{
    /// <summary>
    /// Each convex edge yields two bands, one per adjacent face, each carrying that face's UVs for
    /// the shared edge.
    /// </summary>
    public struct Band
    {
        /// <summary>
        /// Angle in degrees between the two face normals, always above 0.5 and at most 160.
        /// </summary>
        public float deviation;
        public Vector2 uvA, uvB;
        public int submesh;
    }
    public Band[] bands;
    public int vertexCount;

    /// <summary>Number of bands on one submesh whose deviation exceeds the given limit.</summary>
    public int CountOver(float deviationLimit, int submesh)
    {
        // A table built without UVs holds an empty array, so null only arises for a table never
        // built.
        if (bands == null) return 0;
        int n = 0;
        for (int i = 0; i < bands.Length; i++)
            if (bands[i].submesh == submesh && bands[i].deviation > deviationLimit) n++;
        return n;
    }
}
