// Repeats a photo result across the model a whole number of times.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Each map is shrunk to 1/u by 1/v of its size and repeated to fill the original size, so
    /// every map of a set tiles the same way and stays aligned.
    /// </summary>
    public static class PhotoTile
    {
        public const int MaxTiles = 16;

        public static int ClampTiles(int tiles)
        {
            return Math.Max(1, Math.Min(MaxTiles, tiles));
        }

        public static bool IsIdentity(int u, int v)
        {
            return u <= 1 && v <= 1;
        }

        public static PhotoMapSet Apply(PhotoMapSet maps, int u, int v)
        {
            if (maps == null || IsIdentity(u, v)) return maps;
            u = ClampTiles(u);
            v = ClampTiles(v);
            return new PhotoMapSet
            {
                albedo = Repeat(maps.albedo, u, v),
                normal = Repeat(maps.normal, u, v),
                height = Repeat(maps.height, u, v),
                roughness = Repeat(maps.roughness, u, v),
                metallic = Repeat(maps.metallic, u, v),
                ao = Repeat(maps.ao, u, v),
                subjectMatte = Repeat(maps.subjectMatte, u, v)
            };
        }

        public static PhotoImageRGBA Repeat(PhotoImageRGBA img, int u, int v)
        {
            if (img == null) return null;
            PhotoImageRGBA cell = PhotoResample.ResizeRGBA(img, Math.Max(1, img.w / u), Math.Max(1, img.h / v));
            PhotoImageRGBA o = new PhotoImageRGBA(img.w, img.h);
            for (int y = 0; y < img.h; y++)
                for (int x = 0; x < img.w; x++)
                    Array.Copy(cell.data, ((y % cell.h) * cell.w + x % cell.w) * 4, o.data, (y * img.w + x) * 4, 4);
            return o;
        }

        public static PhotoImageGray Repeat(PhotoImageGray img, int u, int v)
        {
            if (img == null) return null;
            PhotoImageGray cell = PhotoResample.ResizeGray(img, Math.Max(1, img.w / u), Math.Max(1, img.h / v));
            PhotoImageGray o = new PhotoImageGray(img.w, img.h) { wrap = img.wrap };
            for (int y = 0; y < img.h; y++)
                for (int x = 0; x < img.w; x++)
                    o.data[y * img.w + x] = cell.data[(y % cell.h) * cell.w + x % cell.w];
            return o;
        }
    }
}
