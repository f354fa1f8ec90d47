// Matches one image's exposure to another's.
using System;

namespace JalnoNor.PBR.Photo
{
    public static class PhotoExposureMatch
    {
        /// <summary>
        /// Scales each colour channel of <paramref name="img"/> so its mean equals that channel's
        /// mean in <paramref name="reference"/> (results clamped to 0..1; alpha kept).
        /// </summary>
        public static PhotoImageRGBA MatchMean(PhotoImageRGBA img, PhotoImageRGBA reference)
        {
            if (img == null || reference == null) return img;
            PhotoImageRGBA o = new PhotoImageRGBA(img.w, img.h);
            Array.Copy(img.data, o.data, img.data.Length);
            for (int c = 0; c < 3; c++)
            {
                double have = Mean(img, c), want = Mean(reference, c);
                if (have <= 1e-6) continue;
                float k = (float)(want / have);
                for (int i = c; i < o.data.Length; i += 4) o.data[i] = Math.Min(1f, o.data[i] * k);
            }
            return o;
        }

        private static double Mean(PhotoImageRGBA img, int c)
        {
            double sum = 0;
            int n = img.w * img.h;
            for (int i = 0; i < n; i++) sum += img.data[i * 4 + c];
            return n > 0 ? sum / n : 0;
        }
    }
}
