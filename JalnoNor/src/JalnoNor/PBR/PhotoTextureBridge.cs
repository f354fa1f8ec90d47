/*
 * Converts between Unity textures and the photo pipeline's image types by way of interleaved RGBA
 * byte arrays in bottom-up row order. That matches the row order of Texture2D.GetPixels32 and
 * SetPixels32.
 */
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoTextureBridge
    {
        public static PhotoImageRGBA FromTexture(Texture2D src)
        {
            if (src == null) return null;

            Color32[] px = src.GetPixels32();
            // Four bytes per pixel, in R,G,B,A order.
            byte[] bytes = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            {
                bytes[i * 4] = px[i].r;
                bytes[i * 4 + 1] = px[i].g;
                bytes[i * 4 + 2] = px[i].b;
                bytes[i * 4 + 3] = px[i].a;
            }
            return PhotoImageOps.FromBytesBottomUp(src.width, src.height, bytes);
        }

        public static Texture2D ToTexture(PhotoImageRGBA img, string name, bool dither)
        {
            if (img == null) return null;

            byte[] bytes = PhotoImageOps.ToBytesBottomUp(img, dither);
            // Expects the returned array to hold img.w*img.h*4 bytes.
            Color32[] c = new Color32[img.w * img.h];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
            }

            // A new RGBA32 texture with no mipmaps, owned by the caller.
            Texture2D tex = new Texture2D(img.w, img.h, TextureFormat.RGBA32, false) { name = name };
            tex.SetPixels32(c);
            tex.Apply(false);
            return tex;
        }

        public static Texture2D GrayToTexture(PhotoImageGray g, string name, bool dither)
        {
            if (g == null) return null;
            // Gray images are expanded to RGBA first and then reuse ToTexture.
            return ToTexture(PhotoImageOps.GrayToRGBA(g), name, dither);
        }
    }
}
