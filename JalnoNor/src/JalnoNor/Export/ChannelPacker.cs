using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Builds packed maps (ORM, metallic-smoothness, HDRP mask...) from single-channel greyscale
    /// maps, and flips a normal map's green channel between the OpenGL and DirectX conventions.
    /// </summary>
    public static class ChannelPacker
    {
        /// <summary>
        /// A width x height linear RGBA map whose channels follow spec's sources. Each source map
        /// gives its red value (resampled when its size differs); a null map writes its neutral
        /// value. Smoothness is stored as one minus the roughness it is given; Zero and One are
        /// constants.
        /// </summary>
        public static Texture2D Pack(PbrMapSpec spec, int width, int height,
            Texture2D r, Texture2D g, Texture2D b, Texture2D a,
            float neutralR, float neutralG, float neutralB, float neutralA)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            float[] cr = Channel(spec.r, r, neutralR, width, height);
            float[] cg = Channel(spec.g, g, neutralG, width, height);
            float[] cb = Channel(spec.b, b, neutralB, width, height);
            float[] ca = Channel(spec.a, a, neutralA, width, height);
            Color32[] px = new Color32[width * height];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(ToByte(cr[i]), ToByte(cg[i]), ToByte(cb[i]), ToByte(ca[i]));
            Texture2D packed = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            packed.SetPixels32(px);
            packed.Apply();
            return packed;
        }

        /// <summary>A copy of a normal map with green inverted (Y up and Y down conventions swap).</summary>
        public static Texture2D FlipGreen(Texture2D source)
        {
            if (source == null) return null;
            Color32[] px = source.GetPixels32();
            for (int i = 0; i < px.Length; i++) px[i].g = (byte)(255 - px[i].g);
            Texture2D flipped = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, true);
            flipped.name = source.name;
            flipped.SetPixels32(px);
            flipped.Apply();
            return flipped;
        }

        static float[] Channel(PackSource src, Texture2D tex, float neutral, int width, int height)
        {
            float[] v = new float[width * height];
            float constant;
            if (src == PackSource.Zero) constant = 0f;
            else if (src == PackSource.One) constant = 1f;
            else if (tex == null) constant = src == PackSource.Smoothness ? 1f - neutral : neutral;
            else constant = float.NaN;
            if (!float.IsNaN(constant))
            {
                for (int i = 0; i < v.Length; i++) v[i] = constant;
                return v;
            }
            bool same = tex.width == width && tex.height == height;
            Color[] pixels = same ? tex.GetPixels() : null;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    float value = same ? pixels[i].r : tex.GetPixelBilinear((x + 0.5f) / width, (y + 0.5f) / height).r;
                    v[i] = src == PackSource.Smoothness ? 1f - value : value;
                }
            }
            return v;
        }

        static byte ToByte(float f)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
        }
    }
}
