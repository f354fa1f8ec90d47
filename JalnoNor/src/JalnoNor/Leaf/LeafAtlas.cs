/*
 * Packs a leaf photo into one square RGBA texture: two copies of the photo, for the leaf's front
 * and back, sit in the upper part, and a shaded strip of the twig colour runs along the bottom.
 * Layout works in 0..1 texture space and is shared by Build, which fills the cells with pixels,
 * and InCell, which maps points whose x runs 0..aspect and y 0..1 into a cell, so both agree on
 * where each copy lives.
 */
using UnityEngine;

namespace JalnoNor.Leaf
{
    public static class LeafAtlas
    {
        public const float Margin = 0.01f;
        public const float StripTop = 0.10f;

        /// <summary>
        /// Tries two arrangements and keeps the one with larger cells: side by side, each in half
        /// the width, or stacked, each in half the height. For aspect 1, side by side gives 0.485 x
        /// 0.485 (area 0.235) against stacked 0.435 x 0.435 (0.189), so side by side wins; for
        /// aspect 4 it is 0.485 x 0.121 against 0.98 x 0.245, so stacked wins.
        /// </summary>
        public static void Layout(float aspect, out Rect front, out Rect back, out Rect strip)
        {
            strip = Rect.MinMaxRect(0.02f, Margin, 0.98f, StripTop - Margin);

            float rowBottom = StripTop + 0.01f;
            float rowTop = 1f - Margin;
            float rowH = rowTop - rowBottom;

            // Clamping the aspect to at least 0.05 keeps the divisions below finite.
            float ratio = Mathf.Max(0.05f, aspect);
            float topW = 0.485f;
            float h1 = Mathf.Min(rowH, topW / ratio);
            float w1 = h1 * ratio;

            float botGap = (rowH - Margin) * 0.5f;
            float h2 = Mathf.Min(botGap, 0.98f / ratio);
            float w2 = h2 * ratio;

            if (w1 * h1 >= w2 * h2)
            {
                float y = rowBottom + (rowH - h1) * 0.5f;
                // Each cell is centred in its half: the left half starts at Margin, the right half
                // at 0.505.
                front = new Rect(Margin + (topW - w1) * 0.5f, y, w1, h1);
                back = new Rect(0.505f + (topW - w1) * 0.5f, y, w1, h1);
            }
            else
            {
                float x = (1f - w2) * 0.5f;
                // In the stacked case the back copy takes the lower half and the front copy the
                // upper half.
                back = new Rect(x, rowBottom + (botGap - h2) * 0.5f, w2, h2);
                front = new Rect(x, rowBottom + botGap + Margin + (botGap - h2) * 0.5f, w2, h2);
            }
        }

        public static Vector2 InCell(Rect cell, Vector2 pu, float aspect)
        {
            // Dividing x by aspect sends a point at (aspect, 1) to the cell's top-right corner; y
            // is used as is.
            float u = pu.x / Mathf.Max(1e-4f, aspect);
            float v = pu.y;
            return new Vector2(cell.xMin + u * cell.width, cell.yMin + v * cell.height);
        }

        public static Texture2D Build(Texture2D photo, int size, float aspect, Color twigColor)
        {
            Layout(aspect, out Rect front, out Rect back, out Rect strip);
            // Pixels outside the cells and the strip keep the default Color32, transparent black.
            // GetPixels32 needs the photo to be CPU-readable.
            size = Mathf.Clamp(size, 64, 8192);
            var px = new Color32[size * size];
            Color32[] src = photo.GetPixels32();
            int w = photo.width, h = photo.height;

            Blit(src, w, h, px, size, front);
            Blit(src, w, h, px, size, back);

            int x0 = Mathf.FloorToInt(strip.xMin * size);
            int x1 = Mathf.CeilToInt(strip.xMax * size);
            int y0 = Mathf.FloorToInt(strip.yMin * size);
            int y1 = Mathf.CeilToInt(strip.yMax * size);
            for (int y = y0; y < y1; y++)
            {
                // t runs 0..1 across the strip's rows; falloff is 1 on the middle row and 0.78 at
                // the edges, and grain adds a small ripple on top.
                float t = (y - y0 + 0.5f) / Mathf.Max(1, y1 - y0);
                float falloff = 0.78f + 0.22f * Mathf.Sin(t * Mathf.PI);
                float grain = 1f + 0.05f * Mathf.Sin(t * 37f) + 0.03f * Mathf.Sin(t * 91f);
                Color shade = twigColor * (falloff * grain);
                // Alpha is reset to opaque because the scaling above multiplies it too.
                shade.a = 1f;
                Color32 c = shade;
                for (int x = x0; x < x1; x++) px[y * size + x] = c;
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Leaf Photo" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // No mipmaps are generated, and the texture stays readable.
            tex.Apply(false, false);
            return tex;
        }

        static void Blit(Color32[] src, int W, int H, Color32[] dst, int size, Rect cell)
        {
            // The range reaches one pixel past the cell on each side, so the cell is ringed with
            // clamped edge colour rather than the transparent background.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cell.xMin * size) - 1);
            int x1 = Mathf.Min(size, Mathf.CeilToInt(cell.xMax * size) + 1);
            int y0 = Mathf.Max(0, Mathf.FloorToInt(cell.yMin * size) - 1);
            int y1 = Mathf.Min(size, Mathf.CeilToInt(cell.yMax * size) + 1);
            for (int y = y0; y < y1; y++)
            {
                // Maps the destination pixel centre into source texel space; the -0.5 and the
                // clamp put samples on texel centres.
                float v = ((y + 0.5f) / size - cell.yMin) / cell.height * H;
                float vy = Mathf.Clamp(v - 0.5f, 0f, H - 1f);
                // Capping at H - 2 keeps yB inside the image; for a one-row photo yA and yB are
                // both 0 and ty is 0.
                int yA = Mathf.Min((int)vy, Mathf.Max(0, H - 2));
                float ty = H > 1 ? vy - yA : 0f;
                int yB = Mathf.Min(yA + 1, H - 1);
                for (int x = x0; x < x1; x++)
                {
                    float u = ((x + 0.5f) / size - cell.xMin) / cell.width * W;
                    float ux = Mathf.Clamp(u - 0.5f, 0f, W - 1f);
                    int xA = Mathf.Min((int)ux, Mathf.Max(0, W - 2));
                    float tx = W > 1 ? ux - xA : 0f;
                    int xB = Mathf.Min(xA + 1, W - 1);

                    Color32 a = src[yA * W + xA], b = src[yA * W + xB];
                    Color32 c = src[yB * W + xA], d = src[yB * W + xB];
                    // Source alpha is dropped, so the cells are always opaque.
                    dst[y * size + x] = new Color32(
                        Lerp2(a.r, b.r, c.r, d.r, tx, ty),
                        Lerp2(a.g, b.g, c.g, d.g, tx, ty),
                        Lerp2(a.b, b.b, c.b, d.b, tx, ty),
                        255);
                }
            }
        }

        /// <summary>
        /// Bilinear blend: a to b on one row, c to d on the other, then between the rows, rounded
        /// and clamped to 0..255.
        /// </summary>
        static byte Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float top = a + (b - a) * tx, bot = c + (d - c) * tx;
            float v = top + (bot - top) * ty;
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }
    }
}
