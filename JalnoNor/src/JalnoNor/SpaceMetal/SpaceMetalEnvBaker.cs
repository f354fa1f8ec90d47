using UnityEngine;
using System.IO;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Renders the two-box environment to an equirectangular image. LightWave scenes that use mirror
    /// surfaces need an environment, so every kit export writes one.
    /// </summary>
    public static class SpaceMetalEnvBaker
    {
        public const string ExrName = "SpaceMetal_Env.exr";
        public const string PngName = "SpaceMetal_Env.png";

        public static Texture2D Bake(SpaceMetalController c, int width)
        {
            width = Mathf.Clamp(width, 16, 8192);
            int height = width / 2;
            var tex = new Texture2D(width, height, TextureFormat.RGBAFloat, false, true);
            tex.name = "SpaceMetalEnv";
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;

            var px = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width;
                    px[y * width + x] = SpaceMetalMath.FakeEnv(c, SpaceMetalMath.EquirectDir(u, v), 0f);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false);
            return tex;
        }

        /// <summary>Writes both files. EXR is the master (linear, full range), PNG is the 8-bit copy for
        /// anything that does not read half floats.</summary>
        public static bool WriteFiles(SpaceMetalController c, string folder, int width, out string error)
        {
            error = "";
            Texture2D tex = null;
            Texture2D png = null;
            try
            {
                tex = Bake(c, width);
                File.WriteAllBytes(Path.Combine(folder, ExrName), tex.EncodeToEXR(Texture2D.EXRFlags.CompressZIP));

                // The 8-bit copy carries the sRGB curve itself, clamped to the displayable range.
                var linear = tex.GetPixels();
                png = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false, false);
                var srgb = new Color[linear.Length];
                for (int i = 0; i < linear.Length; i++)
                {
                    Color l = linear[i];
                    var clamped = new Color(Mathf.Clamp01(l.r), Mathf.Clamp01(l.g), Mathf.Clamp01(l.b), 1f);
                    srgb[i] = clamped.gamma;
                }
                png.SetPixels(srgb);
                png.Apply(false);
                File.WriteAllBytes(Path.Combine(folder, PngName), png.EncodeToPNG());
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (tex != null) Object.Destroy(tex);
                if (png != null) Object.Destroy(png);
            }
        }
    }
}
