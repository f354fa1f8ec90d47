// Stand-in for TriLibExporter's material and texture helpers (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter
{
    public static class MaterialExtensions
    {
        public static float GetFloatSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetFloat(name) : 0f;
        }

        public static Color GetColorSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetColor(name) : Color.white;
        }

        public static Texture GetTextureSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetTexture(name) : null;
        }

        /// <summary>A readable RGBA32 copy of the texture, or null when its pixels can't be read.</summary>
        public static Texture2D AsRGBA32(this Texture texture)
        {
            var pixels = texture as Texture2D;
            if (pixels == null && texture is RenderTexture renderTexture)
            {
                var previous = RenderTexture.active;
                RenderTexture.active = renderTexture;
                pixels = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGBA32, false);
                pixels.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
                RenderTexture.active = previous;
                return pixels;
            }
            if (pixels == null)
            {
                return null;
            }
            var copy = new Texture2D(pixels.width, pixels.height, TextureFormat.RGBA32, false);
            copy.SetPixels32(pixels.GetPixels32());
            copy.Apply();
            return copy;
        }
    }
}
