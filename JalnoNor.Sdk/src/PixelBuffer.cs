/*
 * Holds an RGBA image as one flat byte array in row-major order, four bytes per pixel, with
 * offsets worked out by IndexOf for Get and Set.
 */
using System;

namespace JalnoNor.Sdk
{
    /// <summary>
    /// Neutral RGBA pixel container used by Layer features, four bytes per pixel.
    /// Channel 3 is alpha.
    /// </summary>
    public class PixelBuffer
    {
        public PixelBuffer(int width, int height)
        {
            // Zero sizes are allowed and give an empty array; a 3x2 buffer gets 24 bytes.
            if (width < 0 || height < 0) throw new ArgumentOutOfRangeException("width/height");
            this.width = width;
            this.height = height;
            this.data = new byte[width * height * 4];
        }

        public PixelBuffer(int width, int height, byte[] rgba)
        {
            if (rgba == null) throw new ArgumentNullException("rgba");
            if (rgba.Length != width * height * 4) throw new ArgumentException("rgba length does not match width*height*4");
            this.width = width;
            this.height = height;
            // The caller's array is kept as is, so later writes to it show in this buffer.
            this.data = rgba;
        }

        public int width;
        public int height;
        public byte[] data;

        public int PixelCount { get { return width * height; } }

        public bool SameSizeAs(PixelBuffer other) { return other != null && other.width == width && other.height == height; }

        /// <summary>Index of pixel (x, y) in width*4 byte layout.</summary>
        public int IndexOf(int x, int y) { return (y * width + x) * 4; }

        public void Get(int x, int y, out byte r, out byte g, out byte b, out byte a)
        {
            // Coordinates are not checked here; with width 4, (5, 0) lands on pixel (1, 1).
            int i = IndexOf(x, y);
            r = data[i]; g = data[i + 1]; b = data[i + 2]; a = data[i + 3];
        }

        public void Set(int x, int y, byte r, byte g, byte b, byte a)
        {
            int i = IndexOf(x, y);
            data[i] = r; data[i + 1] = g; data[i + 2] = b; data[i + 3] = a;
        }

        public PixelBuffer Clone()
        {
            PixelBuffer buffer = new PixelBuffer(width, height);
            // The bytes go into a new array, so edits to the clone leave this buffer unchanged.
            System.Buffer.BlockCopy(data, 0, buffer.data, 0, data.Length);
            return buffer;
        }
    }
}
