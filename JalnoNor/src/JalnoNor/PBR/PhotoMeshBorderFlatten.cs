using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Edge-flattening weights over UV space.
    /// </summary>
    public static class PhotoMeshBorderFlatten
    {
        /// <summary>
        /// The weight a point keeps: 0 at the edge (full flatten), 1 once a
        /// full width inside it, limited by whichever axis is nearer its own edge.
        /// </summary>
        public static float Factor(float u, float v, float widthU, float widthV)
        {
            float x = AxisRamp(u, widthU);
            float y = AxisRamp(v, widthV);
            return x < y ? x : y;
        }

        /// <summary>
        /// The smooth ease over one axis: 0 at the edge, 1 a full width inside
        /// it. <see cref="Factor"/> takes the smaller of two of these.
        /// </summary>
        public static float AxisRamp(float t, float width)
        {
            // Zero width means no ramp: only points exactly on or past an edge are flattened.
            if (width <= 0f) return (t <= 0f || t >= 1f) ? 0f : 1f;
            // Distance is taken to the nearer of the 0 and 1 edges, so the ramp is symmetric.
            float edgeDistance = t < 1f - t ? t : 1f - t;       // distance to nearest UV edge
            if (edgeDistance <= 0f) return 0f;                  // on the edge: full flatten
            if (edgeDistance >= width) return 1f;               // full width inside: none
            float u = edgeDistance / width;                     // 0 at edge, 1 at width inside
            // Example: halfway through the width, u=0.5 gives 0.5; slope is zero at both ends.
            return u * u * (3f - 2f * u);                       // C1 smoothstep
        }

        /// <summary>
        /// Converts a width in CELLS to a fraction of the UV span. A mesh is
        /// built over a unit square cut into <c>gridCount - 1</c> intervals, so
        /// one cell is <c>1 / (gridCount - 1)</c>. Capped below half the span.
        /// </summary>
        public static float WidthFromCells(int cells, int gridCount)
        {
            if (gridCount < 2) return 0f;
            if (cells < 1) cells = 1;
            // Capped at 0.49 so the two ramps on one axis never meet. Example: 3 cells on an
            // 11-point grid gives 0.3.
            return Mathf.Min(cells / (float)(gridCount - 1), 0.49f);
        }
    }
}
