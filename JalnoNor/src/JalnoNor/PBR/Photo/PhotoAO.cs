// Ambient occlusion from a height map.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// A point is occluded by how far it lies below the average height around it, measured at
    /// three radii up to <see cref="PhotoAOParams.radius"/>; ao = 1 - 2 * strength * the mean depth
    /// (relative to the map's height range), 1 meaning fully lit.
    /// </summary>
    public static class PhotoAO
    {
        public static PhotoImageGray GenerateAO(PhotoImageGray height, PhotoAOParams ap)
        {
            if (height == null) return null;
            if (ap == null) ap = new PhotoAOParams();
            int n = height.data.Length;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                lo = Math.Min(lo, height.data[i]);
                hi = Math.Max(hi, height.data[i]);
            }
            float range = Math.Max(1e-6f, hi - lo);
            float[] occ = new float[n];
            float radius = Math.Max(1f, ap.radius);
            float[] radii = { radius / 4f, radius / 2f, radius };
            for (int r = 0; r < radii.Length; r++)
            {
                PhotoImageGray around = PhotoBlur.Gaussian(height, radii[r]);
                for (int i = 0; i < n; i++) occ[i] += Math.Max(0f, around.data[i] - height.data[i]) / range;
            }
            PhotoImageGray o = new PhotoImageGray(height.w, height.h) { wrap = height.wrap };
            for (int i = 0; i < n; i++) o.data[i] = Math.Max(0f, Math.Min(1f, 1f - ap.strength * occ[i] * 2f / radii.Length));
            return o;
        }
    }
}
