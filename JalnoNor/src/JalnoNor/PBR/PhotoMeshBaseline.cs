using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// The height the mesh stands on, measured as the darkest value of a
    /// height map.
    /// </summary>
    public static class PhotoMeshBaseline
    {
        /// <summary>The height used when there is no map to measure.</summary>
        public const float Centered = 0.5f;

        public static float Measure(PhotoImageGray g)
        {
            // Returns the same 0.5 as Centered when there is nothing to measure.
            if (g == null || g.data == null || g.data.Length == 0) return 0.5f;
            float darkest = float.MaxValue;
            for (int i = 0; i < g.data.Length; i++)
                if (g.data[i] < darkest) darkest = g.data[i];
            // Values are clamped only after the minimum is found, so negative heights yield 0.
            return Mathf.Clamp01(darkest);
        }
    }
}
