// Roughness from a photo's local brightness and texture.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Around baseValue, darker-than-surroundings and busier (high local contrast) areas read
    /// rougher, bright smooth areas (highlights) smoother, by detailAmount. invert writes
    /// smoothness (1 - roughness).
    /// </summary>
    public static class PhotoRoughness
    {
        public static PhotoImageGray GenerateRoughness(PhotoImageRGBA img, PhotoRoughnessParams rp)
        {
            if (img == null) return null;
            if (rp == null) rp = new PhotoRoughnessParams();
            PhotoImageGray lum = PhotoImageOps.Luminance(img);
            float sigma = Math.Max(1f, Math.Max(img.w, img.h) / 128f);
            PhotoImageGray mean = PhotoBlur.Gaussian(lum, sigma * 4f);
            PhotoImageGray sq = new PhotoImageGray(lum.w, lum.h);
            for (int i = 0; i < sq.data.Length; i++)
            {
                float d = lum.data[i] - mean.data[i];
                sq.data[i] = d * d;
            }
            PhotoImageGray variance = PhotoBlur.Gaussian(sq, sigma);
            PhotoImageGray o = new PhotoImageGray(lum.w, lum.h);
            for (int i = 0; i < o.data.Length; i++)
            {
                float shade = mean.data[i] - lum.data[i];
                float busy = (float)Math.Sqrt(variance.data[i]);
                float r = rp.baseValue + rp.detailAmount * (shade + busy);
                r = Math.Max(0f, Math.Min(1f, r));
                o.data[i] = rp.invert ? 1f - r : r;
            }
            return o;
        }
    }
}
