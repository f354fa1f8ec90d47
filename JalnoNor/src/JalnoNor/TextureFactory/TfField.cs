// In-place tone operations on Texture Factory fields, and the field-to-texture step.

using UnityEngine;

namespace JalnoNor.TextureFactory
{
    public static class TfField
    {
        /// <summary>Stretches the field to span [0,1]; a flat field becomes 0.5.</summary>
        public static void NormalizeInPlace(float[] f)
        {
            if (f == null || f.Length == 0) return;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] < lo) lo = f[i];
                if (f[i] > hi) hi = f[i];
            }
            float range = hi - lo;
            for (int i = 0; i < f.Length; i++)
                f[i] = range > 1e-12f ? (f[i] - lo) / range : 0.5f;
        }

        /// <summary>Scales tones about the midpoint by contrast, clamped to [0,1].</summary>
        public static void ApplyContrast(float[] f, double contrast, double midpoint)
        {
            for (int i = 0; i < f.Length; i++)
                f[i] = Mathf.Clamp01((float)((f[i] - midpoint) * contrast + midpoint));
        }

        /// <summary>Adds centred grain (values in [0,1)) at up to plus or minus amount.</summary>
        public static void AddGrain(float[] f, float[] grain, double amount)
        {
            if (amount == 0 || grain == null) return;
            int n = Mathf.Min(f.Length, grain.Length);
            for (int i = 0; i < n; i++)
                f[i] = Mathf.Clamp01((float)(f[i] + (grain[i] - 0.5) * 2 * amount));
        }

        public static void ApplyBrightness(float[] f, double brightness)
        {
            if (brightness == 0) return;
            for (int i = 0; i < f.Length; i++)
                f[i] = Mathf.Clamp01((float)(f[i] + brightness));
        }

        public static void InvertInPlace(float[] f)
        {
            for (int i = 0; i < f.Length; i++)
                f[i] = 1f - f[i];
        }

        /// <summary>An RGBA32 repeating texture from bottom-row-first pixels.</summary>
        public static Texture2D MakeTexture(Color32[] pixels, int width, int height, string name)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }
    }
}
