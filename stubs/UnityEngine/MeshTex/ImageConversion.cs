// Stand-in for UnityEngine.ImageConversion (Unity engine, not available here): decodes and encodes through StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // PNG and other files load as ARGB32 and JPG as RGB24, as Unity documents.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult image;
            try
            {
                // This accepts any format StbImageSharp can decode, such as BMP, TGA, GIF, PSD or
                // HDR, while Unity's LoadImage reads only PNG and JPG data.
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }
            bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            TextureFormat format = jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32;
            PixelBuffer buffer = new PixelBuffer(image.Width, image.Height, format);
            for (int y = 0; y < image.Height; y++)
            {
                int row = (image.Height - 1 - y) * image.Width * 4;
                for (int x = 0; x < image.Width; x++)
                {
                    int o = row + x * 4;
                    buffer.Set32(x, y, new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]));
                }
            }
            tex.SetLoadedImage(buffer, format);
            if (markNonReadable)
            {
                tex.MarkNonReadable();
            }
            tex.MarkUpdated();
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            PixelBuffer p = tex.GetPixelBuffer(0);
            StbImageWriteSharp.ColorComponents comp = ComponentsFor(tex.format);
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(TopDown(p, comp), p.width, p.height, comp, stream);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToJPG(Texture2D tex)
        {
            return EncodeToJPG(tex, 75);
        }

        public static byte[] EncodeToJPG(Texture2D tex, int quality)
        {
            PixelBuffer p = tex.GetPixelBuffer(0);
            StbImageWriteSharp.ColorComponents comp = tex.format == TextureFormat.R8 || tex.format == TextureFormat.Alpha8 ? StbImageWriteSharp.ColorComponents.Grey : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(TopDown(p, comp), p.width, p.height, comp, stream, Math.Max(1, Math.Min(100, quality)));
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToTGA(Texture2D tex)
        {
            PixelBuffer p = tex.GetPixelBuffer(0);
            StbImageWriteSharp.ColorComponents comp = ComponentsFor(tex.format);
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WriteTga(TopDown(p, comp), p.width, p.height, comp, stream);
                return stream.ToArray();
            }
        }

        // Writes an uncompressed scanline OpenEXR file with R, G, B and A channels (half, or float with OutputAsFloat).
        public static byte[] EncodeToEXR(Texture2D tex, Texture2D.EXRFlags flags = Texture2D.EXRFlags.None)
        {
            PixelBuffer p = tex.GetPixelBuffer(0);
            // OutputAsFloat is the only flag read. The compression flags (CompressZIP,
            // CompressRLE, CompressPIZ) are ignored, so every file comes out uncompressed, while
            // Unity applies the compression that was asked for.
            bool asFloat = (flags & Texture2D.EXRFlags.OutputAsFloat) != 0;
            int size = asFloat ? 4 : 2;
            string[] channels = { "A", "B", "G", "R" };
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(20000630);
                w.Write(2);
                Attribute(w, "channels", "chlist", 4 * (2 + 16) + 1);
                foreach (string c in channels)
                {
                    w.Write(Encoding.ASCII.GetBytes(c + "\0"));
                    w.Write(asFloat ? 2 : 1);
                    w.Write(0);
                    w.Write(1);
                    w.Write(1);
                }
                w.Write((byte)0);
                Attribute(w, "compression", "compression", 1);
                w.Write((byte)0);
                foreach (string window in new[] { "dataWindow", "displayWindow" })
                {
                    Attribute(w, window, "box2i", 16);
                    w.Write(0);
                    w.Write(0);
                    w.Write(p.width - 1);
                    w.Write(p.height - 1);
                }
                Attribute(w, "lineOrder", "lineOrder", 1);
                w.Write((byte)0);
                Attribute(w, "pixelAspectRatio", "float", 4);
                w.Write(1f);
                Attribute(w, "screenWindowCenter", "v2f", 8);
                w.Write(0f);
                w.Write(0f);
                Attribute(w, "screenWindowWidth", "float", 4);
                w.Write(1f);
                w.Write((byte)0);
                int lineBytes = p.width * 4 * size;
                long first = stream.Position + 8L * p.height;
                for (int y = 0; y < p.height; y++)
                {
                    w.Write(first + (long)y * (8 + lineBytes));
                }
                for (int y = 0; y < p.height; y++)
                {
                    w.Write(y);
                    w.Write(lineBytes);
                    int row = p.height - 1 - y;
                    for (int c = 0; c < 4; c++)
                    {
                        for (int x = 0; x < p.width; x++)
                        {
                            Color col = p.Get(x, row);
                            float v = c == 0 ? col.a : c == 1 ? col.b : c == 2 ? col.g : col.r;
                            if (asFloat)
                            {
                                w.Write(v);
                            }
                            else
                            {
                                w.Write(HalfConverter.FromFloat(v));
                            }
                        }
                    }
                }
                w.Flush();
                return stream.ToArray();
            }
        }

        // Encodes raw pixels laid out as a texture of the given format (rows from the bottom up).
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            TextureFormat tf = GraphicsFormatUtility.GetTextureFormat(format);
            PixelBuffer p = new PixelBuffer((int)width, (int)height, tf);
            // Any array of blittable structs (bytes, Color32 ...) is copied as its raw memory.
            int bytes = array.Length * Marshal.SizeOf(array.GetType().GetElementType());
            int rowSize = p.width * p.bytesPerPixel;
            int stride = rowBytes == 0 ? rowSize : (int)rowBytes;
            byte[] raw = new byte[bytes];
            GCHandle pin = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(pin.AddrOfPinnedObject(), raw, 0, bytes);
            }
            finally
            {
                pin.Free();
            }
            for (int y = 0; y < p.height && (long)y * stride + rowSize <= bytes; y++)
            {
                Buffer.BlockCopy(raw, y * stride, p.data, y * rowSize, rowSize);
            }
            StbImageWriteSharp.ColorComponents comp = ComponentsFor(tf);
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(TopDown(p, comp), p.width, p.height, comp, stream);
                return stream.ToArray();
            }
        }

        static void Attribute(BinaryWriter w, string name, string type, int size)
        {
            w.Write(Encoding.ASCII.GetBytes(name + "\0" + type + "\0"));
            w.Write(size);
        }

        static StbImageWriteSharp.ColorComponents ComponentsFor(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.R8:
                case TextureFormat.Alpha8:
                case TextureFormat.R16:
                    return StbImageWriteSharp.ColorComponents.Grey;
                case TextureFormat.RGB24:
                case TextureFormat.RGB48:
                case TextureFormat.RGB565:
                    return StbImageWriteSharp.ColorComponents.RedGreenBlue;
                default:
                    return StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            }
        }

        // 8-bit pixels in the given component layout, rows from the top down as image files store them.
        static byte[] TopDown(PixelBuffer p, StbImageWriteSharp.ColorComponents comp)
        {
            int n = comp == StbImageWriteSharp.ColorComponents.Grey ? 1 : comp == StbImageWriteSharp.ColorComponents.RedGreenBlue ? 3 : 4;
            byte[] result = new byte[p.width * p.height * n];
            int i = 0;
            for (int y = p.height - 1; y >= 0; y--)
            {
                for (int x = 0; x < p.width; x++)
                {
                    Color32 c = p.Get32(x, y);
                    if (n == 1)
                    {
                        result[i++] = p.format == TextureFormat.Alpha8 ? c.a : c.r;
                        continue;
                    }
                    result[i++] = c.r;
                    result[i++] = c.g;
                    result[i++] = c.b;
                    if (n == 4)
                    {
                        result[i++] = c.a;
                    }
                }
            }
            return result;
        }
    }
}
