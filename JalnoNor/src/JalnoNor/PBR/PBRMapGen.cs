/*
 * Builds normal, roughness or smoothness, and ambient occlusion textures from an albedo texture.
 * The static useQualityPath flag picks the route for every call. When it is off, each pixel is
 * computed here from luminance. When it is on, the work goes through the Photo library: the image
 * is converted, a height map is generated with shared settings, and then a normal, AO or roughness
 * image is made and converted back. SolidGray stands apart and makes uniform textures;
 * AOFromAlbedo uses it for its flat white result.
 */
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Unity bridge for JalnoNor.PBR.Photo. Default path: procedural normal
    /// (Sobel + strength) and luminance roughness (contrast) — instant.
    /// Quality path (useQualityPath=true): PBR.Photo height integration + AO.
    /// </summary>
    public static class PBRMapGen
    {
        /// <summary>
        /// One global switch read at the start of each generator, so changing it affects every
        /// later call on any caller.
        /// </summary>
        public static bool useQualityPath = false;

        /// <summary>Tangent normal from albedo detail (Sobel), packed linear-correct.</summary>
        public static Texture2D NormalFromAlbedo(Texture2D src, float strength, bool flipGreen)
        {
            if (src == null) return null;
            // The quality route takes over completely, so the Sobel code below only runs with the
            // flag off.
            if (useQualityPath) return QualityNormal(src, strength, flipGreen);
            int w = src.width, h = src.height;
            Color32[] px = src.GetPixels32();
            // Luminance is computed once per pixel up front, so the 3x3 kernel below reads floats
            // nine times per pixel instead of converting colours again.
            float[] lum = new float[w * h];
            for (int i = 0; i < px.Length; i++)
                lum[i] = Luminance(px[i]);

            Color32[] outPx = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // 3x3 Sobel
                    float tl = H(lum, w, h, x - 1, y + 1), tc = H(lum, w, h, x, y + 1), tr = H(lum, w, h, x + 1, y + 1);
                    float ml = H(lum, w, h, x - 1, y), mr = H(lum, w, h, x + 1, y);
                    float bl = H(lum, w, h, x - 1, y - 1), bc = H(lum, w, h, x, y - 1), br = H(lum, w, h, x + 1, y - 1);
                    // Example: luminance rising by 0.1 per pixel to the right gives gx = 0.2 + 0.4
                    // + 0.2 = 0.8 and gy = 0.
                    float gx = (tr + 2f * mr + br) - (tl + 2f * ml + bl);
                    float gy = (tl + 2f * tc + tr) - (bl + 2f * bc + br);

                    // Slopes are negated and z is fixed at 1, so strength only tilts the normal.
                    // With gx 0.8 and strength 1, (-0.8, 0, 1) normalizes to about (-0.625, 0,
                    // 0.781) and encodes to R 48 and B 227.
                    Vector3 n = new Vector3(-gx * strength, -gy * strength, 1f).normalized;
                    // Flipping the green channel only negates Y, which switches between the two
                    // tangent-space conventions.
                    float ny = flipGreen ? -n.y : n.y;
                    outPx[y * w + x] = new Color32(Enc(n.x), Enc(ny), Enc(n.z), 255);
                }
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "PBR_Normal" };
            tex.SetPixels32(outPx);
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// Rough roughness — baseValue + (0.5-luma)*detail, encoded straight in
        /// byte (gray is gray), returned as a grayscale texture.
        /// </summary>
        public static Texture2D RoughnessFromAlbedo(Texture2D src, float baseValue, float detail, bool asSmoothness)
        {
            if (src == null) return null;
            if (useQualityPath) return QualityRoughness(src, baseValue, detail, asSmoothness);
            int w = src.width, h = src.height;
            Color32[] px = src.GetPixels32();
            Color32[] outPx = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                float l = Luminance(px[i]);
                // Darker pixels come out rougher. With base 0.5 and detail 0.4, luminance 0.9
                // gives 0.34 (byte 87), and luminance 0.1 gives 0.66 (byte 168).
                float r = baseValue + (0.5f - l) * detail;
                byte b = Enc01(r);
                outPx[i] = new Color32(b, b, b, 255);
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = asSmoothness ? "PBR_Smoothness" : "PBR_Roughness" };
            tex.SetPixels32(outPx);
            tex.Apply(false);
            return tex;
        }

        public static Texture2D SolidGray(int w, int h, float value)
        {
            byte b = Enc01(value);
            // Sizes below 1 are raised to 1, so this always returns at least a 1x1 texture.
            var px = new Color32[Mathf.Max(1, w) * Mathf.Max(1, h)];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(b, b, b, 255);
            var tex = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, false, true) { name = "PBR_Solid" };
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        public static Texture2D AOFromAlbedo(Texture2D src, float strength)
        {
            if (src == null) return null;
            if (!useQualityPath)
                return SolidGray(src.width, src.height, 1f); // flat white outside the quality path
            PhotoImageRGBA img = PhotoTextureBridge.FromTexture(src);
            PhotoHeightParams hp = QualityHeightParams();
            PhotoImageGray height = PhotoHeight.GenerateHeight(img, hp, null, null);
            PhotoAOParams ap = new PhotoAOParams { strength = strength };
            return PhotoTextureBridge.GrayToTexture(PhotoAO.GenerateAO(height, ap), "PBR_AO", true);
        }

        // -- quality path (PBR.Photo) -------------------------------------

        static PhotoHeightParams QualityHeightParams()
        {
            // AO and quality normals both call this, so their height maps are generated from
            // identical settings.
            return new PhotoHeightParams { detailMode = "integrate", macroAmount = 0f, edgeFade = 0 };
        }

        static Texture2D QualityNormal(Texture2D src, float strength, bool flipGreen)
        {
            PhotoImageRGBA img = PhotoTextureBridge.FromTexture(src);
            PhotoHeightParams hp = QualityHeightParams();
            PhotoImageGray height = PhotoHeight.GenerateHeight(img, hp, null, null);
            PhotoNormalParams np = new PhotoNormalParams { strength = strength, flipY = flipGreen };
            return PhotoTextureBridge.ToTexture(PhotoNormal.GenerateNormal(height, np), "PBR_Normal", true);
        }

        static Texture2D QualityRoughness(Texture2D src, float baseValue, float detail, bool asSmoothness)
        {
            PhotoImageRGBA img = PhotoTextureBridge.FromTexture(src);
            PhotoRoughnessParams rp = new PhotoRoughnessParams
            {
                baseValue = Mathf.Clamp01(asSmoothness ? 1f - baseValue : baseValue),
                detailAmount = detail,
                invert = asSmoothness
            };
            return PhotoTextureBridge.GrayToTexture(PhotoRoughness.GenerateRoughness(img, rp),
                                                    asSmoothness ? "PBR_Smoothness" : "PBR_Roughness", true);
        }

        // -- helpers ------------------------------------------------------
        static float Luminance(Color32 c) => (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;

        static float H(float[] a, int w, int h, int x, int y)
        {
            // Coordinates outside the image are clamped to the nearest edge pixel, so border
            // pixels repeat their edge values instead of reading out of range.
            if (x < 0) x = 0; else if (x >= w) x = w - 1;
            if (y < 0) y = 0; else if (y >= h) y = h - 1;
            return a[y * w + x];
        }

        /// <summary>
        /// Maps -1..1 to 0..255, so 0 becomes 127.5 and rounds to 128, which is the neutral mid
        /// value.
        /// </summary>
        static byte Enc(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt((v * 0.5f + 0.5f) * 255f), 0, 255);
        /// <summary>
        /// Unlike Enc, this clamps to 0..1 first, so out-of-range roughness saturates at 0 or 255.
        /// </summary>
        static byte Enc01(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * 255f), 0, 255);
    }
}
