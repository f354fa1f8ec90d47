// Straightens a photo of a surface taken at an angle (a four-corner homography).
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Corners are {x, y} fractions of the image, top-left, top-right, bottom-right, bottom-left.
    /// Warp maps the output square onto that quad and samples the photo bilinearly there.
    /// </summary>
    public static class PhotoPerspective
    {
        public static float[][] IdentityCorners()
        {
            return new float[][] { new float[] { 0f, 0f }, new float[] { 1f, 0f }, new float[] { 1f, 1f }, new float[] { 0f, 1f } };
        }

        public static float[][] CopyCorners(float[][] corners)
        {
            if (corners == null) return null;
            float[][] c = new float[corners.Length][];
            for (int i = 0; i < corners.Length; i++) c[i] = corners[i] == null ? null : (float[])corners[i].Clone();
            return c;
        }

        /// <summary>True when there is nothing to straighten: no corners, a malformed set, or the image's own corners.</summary>
        public static bool IsIdentity(float[][] corners)
        {
            if (corners == null || corners.Length != 4) return true;
            float[][] id = IdentityCorners();
            for (int i = 0; i < 4; i++)
            {
                if (corners[i] == null || corners[i].Length < 2) return true;
                if (Math.Abs(corners[i][0] - id[i][0]) > 1e-6f || Math.Abs(corners[i][1] - id[i][1]) > 1e-6f) return false;
            }
            return true;
        }

        /// <summary>The quad straightened into an image of the same size (the input itself when identity).</summary>
        public static PhotoImageRGBA Warp(PhotoImageRGBA src, float[][] corners)
        {
            if (src == null || IsIdentity(corners)) return src;
            double[] m = SquareToQuad(corners);
            int w = src.w, h = src.h;
            PhotoImageRGBA o = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                double v = (y + 0.5) / h;
                for (int x = 0; x < w; x++)
                {
                    double u = (x + 0.5) / w;
                    double den = m[6] * u + m[7] * v + 1.0;
                    float px = (float)((m[0] * u + m[1] * v + m[2]) / den * w - 0.5);
                    float py = (float)((m[3] * u + m[4] * v + m[5]) / den * h - 0.5);
                    int d = (y * w + x) * 4;
                    for (int c = 0; c < 4; c++) o.data[d + c] = PhotoResample.Bilinear(src.data, w, h, 4, c, px, py);
                }
            }
            return o;
        }

        /// <summary>Homography (a..h, i = 1) taking the unit square's corners to the quad's.</summary>
        private static double[] SquareToQuad(float[][] q)
        {
            double x0 = q[0][0], y0 = q[0][1], x1 = q[1][0], y1 = q[1][1];
            double x2 = q[2][0], y2 = q[2][1], x3 = q[3][0], y3 = q[3][1];
            double dx1 = x1 - x2, dx2 = x3 - x2, dy1 = y1 - y2, dy2 = y3 - y2;
            double sx = x0 - x1 + x2 - x3, sy = y0 - y1 + y2 - y3;
            double g = 0, hh = 0;
            double den = dx1 * dy2 - dx2 * dy1;
            if (Math.Abs(den) > 1e-12)
            {
                g = (sx * dy2 - dx2 * sy) / den;
                hh = (dx1 * sy - sx * dy1) / den;
            }
            return new double[]
            {
                x1 - x0 + g * x1, x3 - x0 + hh * x3, x0,
                y1 - y0 + g * y1, y3 - y0 + hh * y3, y0,
                g, hh
            };
        }
    }
}
