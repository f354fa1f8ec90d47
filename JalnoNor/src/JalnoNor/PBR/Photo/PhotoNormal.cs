// Tangent-space normal map from a height map.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Sobel slopes of the height scaled by strength give n = normalize(-dx, -dy, 1), written as
    /// rgb = n * 0.5 + 0.5 with green up (OpenGL style) unless flipY. Edges wrap on a tiling height.
    /// </summary>
    public static class PhotoNormal
    {
        public static PhotoImageRGBA GenerateNormal(PhotoImageGray height, PhotoNormalParams np)
        {
            if (height == null) return null;
            if (np == null) np = new PhotoNormalParams();
            int w = height.w, h = height.h;
            bool wrap = height.wrap;
            float[] d = height.data;
            PhotoImageRGBA o = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                int ym = PhotoBlur.Index(y - 1, h, wrap) * w, yp = PhotoBlur.Index(y + 1, h, wrap) * w, yc = y * w;
                for (int x = 0; x < w; x++)
                {
                    int xm = PhotoBlur.Index(x - 1, w, wrap), xp = PhotoBlur.Index(x + 1, w, wrap);
                    float dx = (d[ym + xp] + 2f * d[yc + xp] + d[yp + xp] - d[ym + xm] - 2f * d[yc + xm] - d[yp + xm]) / 8f;
                    // Rows run top to bottom, so "up" in the image is -y.
                    float dy = (d[ym + xm] + 2f * d[ym + x] + d[ym + xp] - d[yp + xm] - 2f * d[yp + x] - d[yp + xp]) / 8f;
                    float nx = -dx * np.strength, ny = -dy * np.strength, nz = 1f;
                    if (np.flipY) ny = -ny;
                    float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    int i = (yc + x) * 4;
                    o.data[i] = nx / len * 0.5f + 0.5f;
                    o.data[i + 1] = ny / len * 0.5f + 0.5f;
                    o.data[i + 2] = nz / len * 0.5f + 0.5f;
                    o.data[i + 3] = 1f;
                }
            }
            return o;
        }
    }
}
