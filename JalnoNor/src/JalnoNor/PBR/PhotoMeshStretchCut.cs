/*
 * Provides a slope test for spotting triangles that span a depth jump in a photo mesh. An edge
 * counts as stretched when its depth change, scaled by a reference height, is greater than
 * maxSlope times its XY length. A triangle is stretched if any of its edges is.
 */
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoMeshStretchCut
    {
        public const float DefaultSlope = 4.0f;
        public const float MinSlope = 0.25f;
        public const float MaxSlope = 64.0f;

        public static bool EdgeIsStretched(float zA, float zB, float runXY, float referenceHeight, float maxSlope)
        {
            // A non-positive run, reference height or slope never counts as stretched.
            if (runXY <= 0.0f) return false;
            if (referenceHeight <= 0.0f) return false;
            if (maxSlope <= 0.0f) return false;

            // Compares by multiplying, with no division. For example, z 0.3 and 0.1, reference
            // 100, run 4 and slope 4 give 20 > 16, so the edge is stretched.
            return Mathf.Abs(zA - zB) * referenceHeight > maxSlope * runXY;
        }

        public static bool TriangleIsStretched(float z0, float z1, float z2, float run01, float run12, float run20, float referenceHeight, float maxSlope)
        {
            return EdgeIsStretched(z0, z1, run01, referenceHeight, maxSlope)
                || EdgeIsStretched(z1, z2, run12, referenceHeight, maxSlope)
                || EdgeIsStretched(z2, z0, run20, referenceHeight, maxSlope);
        }
    }
}
