// Pixel storage of the Unity stand-in's textures: one image level in a TextureFormat's byte layout, rows from the bottom up.
using System;

namespace UnityEngine
{
    internal sealed class PixelBuffer
    {
        public readonly int width;
        public readonly int height;
        public readonly TextureFormat format;
        public readonly int bytesPerPixel;
        public byte[] data;

        public PixelBuffer(int width, int height, TextureFormat format)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            this.format = StorageFormat(format);
            bytesPerPixel = BytesPerPixel(this.format);
            data = new byte[this.width * this.height * bytesPerPixel];
        }

        // Compressed and packed formats are kept as RGBA32; the others in their own layout.
        public static TextureFormat StorageFormat(TextureFormat format)
        {
            // For these formats, data then holds four bytes per pixel, while a Unity texture in a
            // compressed format keeps its compressed blocks.
            return BytesPerPixel(format) == 0 ? TextureFormat.RGBA32 : format;
        }

        public static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.RG16:
                case TextureFormat.R16:
                case TextureFormat.RHalf:
                case TextureFormat.RGB565:
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                case TextureFormat.RGHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RG32:
                case TextureFormat.RGB9e5Float:
                    return 4;
                case TextureFormat.RGB48:
                    return 6;
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBA64:
                    return 8;
                case TextureFormat.RGBAFloat:
                    return 16;
                default:
                    return 0;
            }
        }

        public int Offset(int x, int y)
        {
            return (y * width + x) * bytesPerPixel;
        }

        public PixelBuffer Clone()
        {
            PixelBuffer copy = new PixelBuffer(width, height, format);
            Buffer.BlockCopy(data, 0, copy.data, 0, data.Length);
            return copy;
        }

        public Color Get(int x, int y)
        {
            return Read(data, Offset(x, y), format);
        }

        public void Set(int x, int y, Color c)
        {
            Write(data, Offset(x, y), format, c);
        }

        public Color32 Get32(int x, int y)
        {
            int o = Offset(x, y);
            switch (format)
            {
                case TextureFormat.RGBA32:
                    return new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                case TextureFormat.ARGB32:
                    return new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                case TextureFormat.RGB24:
                    return new Color32(data[o], data[o + 1], data[o + 2], 255);
                default:
                    return Read(data, o, format);
            }
        }

        public void Set32(int x, int y, Color32 c)
        {
            int o = Offset(x, y);
            switch (format)
            {
                case TextureFormat.RGBA32:
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    data[o + 3] = c.a;
                    break;
                case TextureFormat.ARGB32:
                    data[o] = c.a;
                    data[o + 1] = c.r;
                    data[o + 2] = c.g;
                    data[o + 3] = c.b;
                    break;
                case TextureFormat.RGB24:
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    break;
                default:
                    Write(data, o, format, c);
                    break;
            }
        }

        public void Fill(Color c)
        {
            if (data.Length == 0)
            {
                return;
            }
            Write(data, 0, format, c);
            for (int filled = bytesPerPixel; filled < data.Length; filled *= 2)
            {
                Buffer.BlockCopy(data, 0, data, filled, Math.Min(filled, data.Length - filled));
            }
        }

        // Reads with the texture's wrap rule for coordinates outside the image.
        public Color GetWrapped(int x, int y, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            return Get(Wrap(x, width, wrapU), Wrap(y, height, wrapV));
        }

        public static int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                    int period = size * 2;
                    i %= period;
                    if (i < 0)
                    {
                        i += period;
                    }
                    return i < size ? i : period - 1 - i;
                case TextureWrapMode.MirrorOnce:
                    i = i < 0 ? -i - 1 : i;
                    return Math.Min(i, size - 1);
                default:
                    return Math.Max(0, Math.Min(size - 1, i));
            }
        }

        public Color Bilinear(float u, float v, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            float fx = u * width - 0.5f;
            float fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color a = GetWrapped(x0, y0, wrapU, wrapV);
            Color b = GetWrapped(x0 + 1, y0, wrapU, wrapV);
            Color c = GetWrapped(x0, y0 + 1, wrapU, wrapV);
            Color d = GetWrapped(x0 + 1, y0 + 1, wrapU, wrapV);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
        }

        // The box-filtered level `level` below this one (level 0 is this image).
        public PixelBuffer MipLevel(int level)
        {
            PixelBuffer current = this;
            for (int l = 0; l < level; l++)
            {
                PixelBuffer next = new PixelBuffer(Math.Max(1, current.width / 2), Math.Max(1, current.height / 2), format);
                for (int y = 0; y < next.height; y++)
                {
                    for (int x = 0; x < next.width; x++)
                    {
                        int x0 = Math.Min(x * 2, current.width - 1), x1 = Math.Min(x * 2 + 1, current.width - 1);
                        int y0 = Math.Min(y * 2, current.height - 1), y1 = Math.Min(y * 2 + 1, current.height - 1);
                        Color sum = current.Get(x0, y0) + current.Get(x1, y0) + current.Get(x0, y1) + current.Get(x1, y1);
                        next.Set(x, y, sum * 0.25f);
                    }
                }
                current = next;
            }
            return current;
        }

        public static void Copy(PixelBuffer src, int srcX, int srcY, int w, int h, PixelBuffer dst, int dstX, int dstY)
        {
            if (srcX < 0) { w += srcX; dstX -= srcX; srcX = 0; }
            if (srcY < 0) { h += srcY; dstY -= srcY; srcY = 0; }
            if (dstX < 0) { w += dstX; srcX -= dstX; dstX = 0; }
            if (dstY < 0) { h += dstY; srcY -= dstY; dstY = 0; }
            w = Math.Min(w, Math.Min(src.width - srcX, dst.width - dstX));
            h = Math.Min(h, Math.Min(src.height - srcY, dst.height - dstY));
            if (w <= 0 || h <= 0)
            {
                return;
            }
            // Between two formats of four 8-bit channels a copy moves bytes, with no float round trip.
            bool bytes = FourBytes(src.format) && FourBytes(dst.format);
            for (int y = 0; y < h; y++)
            {
                if (src.format == dst.format)
                {
                    Buffer.BlockCopy(src.data, src.Offset(srcX, srcY + y), dst.data, dst.Offset(dstX, dstY + y), w * src.bytesPerPixel);
                    continue;
                }
                if (bytes)
                {
                    for (int x = 0; x < w; x++)
                    {
                        dst.Set32(dstX + x, dstY + y, src.Get32(srcX + x, srcY + y));
                    }
                    continue;
                }
                for (int x = 0; x < w; x++)
                {
                    dst.Set(dstX + x, dstY + y, src.Get(srcX + x, srcY + y));
                }
            }
        }

        static bool FourBytes(TextureFormat f)
        {
            return f == TextureFormat.RGBA32 || f == TextureFormat.ARGB32 || f == TextureFormat.BGRA32;
        }

        // Scales src over the whole of this buffer with bilinear filtering, as a plain blit does.
        public void ResampleFrom(PixelBuffer src)
        {
            if (src.width == width && src.height == height)
            {
                Copy(src, 0, 0, width, height, this, 0, 0);
                return;
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Set(x, y, src.Bilinear((x + 0.5f) / width, (y + 0.5f) / height, TextureWrapMode.Clamp, TextureWrapMode.Clamp));
                }
            }
        }

        static float Unorm8(byte b)
        {
            return b / 255f;
        }

        static byte ToUnorm8(float v)
        {
            return (byte)Math.Round((v < 0f ? 0f : v > 1f ? 1f : v) * 255f);
        }

        static ushort ToUnorm16(float v)
        {
            return (ushort)Math.Round((v < 0f ? 0f : v > 1f ? 1f : v) * 65535f);
        }

        static float Half(byte[] d, int o)
        {
            return HalfConverter.ToFloat(BitConverter.ToUInt16(d, o));
        }

        static void PutHalf(byte[] d, int o, float v)
        {
            ushort h = HalfConverter.FromFloat(v);
            d[o] = (byte)h;
            d[o + 1] = (byte)(h >> 8);
        }

        static void PutFloat(byte[] d, int o, float v)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(v), 0, d, o, 4);
        }

        static void PutU16(byte[] d, int o, ushort v)
        {
            d[o] = (byte)v;
            d[o + 1] = (byte)(v >> 8);
        }

        public static Color Read(byte[] d, int o, TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, Unorm8(d[o]));
                case TextureFormat.R8:
                    return new Color(Unorm8(d[o]), 0f, 0f, 1f);
                case TextureFormat.RG16:
                    return new Color(Unorm8(d[o]), Unorm8(d[o + 1]), 0f, 1f);
                case TextureFormat.RGB24:
                    return new Color(Unorm8(d[o]), Unorm8(d[o + 1]), Unorm8(d[o + 2]), 1f);
                case TextureFormat.ARGB32:
                    return new Color(Unorm8(d[o + 1]), Unorm8(d[o + 2]), Unorm8(d[o + 3]), Unorm8(d[o]));
                case TextureFormat.BGRA32:
                    return new Color(Unorm8(d[o + 2]), Unorm8(d[o + 1]), Unorm8(d[o]), Unorm8(d[o + 3]));
                case TextureFormat.R16:
                    return new Color(BitConverter.ToUInt16(d, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RG32:
                    return new Color(BitConverter.ToUInt16(d, o) / 65535f, BitConverter.ToUInt16(d, o + 2) / 65535f, 0f, 1f);
                case TextureFormat.RGB48:
                    return new Color(BitConverter.ToUInt16(d, o) / 65535f, BitConverter.ToUInt16(d, o + 2) / 65535f, BitConverter.ToUInt16(d, o + 4) / 65535f, 1f);
                case TextureFormat.RGBA64:
                    return new Color(BitConverter.ToUInt16(d, o) / 65535f, BitConverter.ToUInt16(d, o + 2) / 65535f, BitConverter.ToUInt16(d, o + 4) / 65535f, BitConverter.ToUInt16(d, o + 6) / 65535f);
                case TextureFormat.RHalf:
                    return new Color(Half(d, o), 0f, 0f, 1f);
                case TextureFormat.RGHalf:
                    return new Color(Half(d, o), Half(d, o + 2), 0f, 1f);
                case TextureFormat.RGBAHalf:
                    return new Color(Half(d, o), Half(d, o + 2), Half(d, o + 4), Half(d, o + 6));
                case TextureFormat.RFloat:
                    return new Color(BitConverter.ToSingle(d, o), 0f, 0f, 1f);
                case TextureFormat.RGFloat:
                    return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), 0f, 1f);
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
                case TextureFormat.RGB565:
                    {
                        int v = BitConverter.ToUInt16(d, o);
                        return new Color((v >> 11) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1f);
                    }
                case TextureFormat.ARGB4444:
                    {
                        int v = BitConverter.ToUInt16(d, o);
                        return new Color(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, (v >> 12) / 15f);
                    }
                case TextureFormat.RGBA4444:
                    {
                        int v = BitConverter.ToUInt16(d, o);
                        return new Color((v >> 12) / 15f, ((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f);
                    }
                case TextureFormat.RGB9e5Float:
                    {
                        uint v = BitConverter.ToUInt32(d, o);
                        float scale = (float)Math.Pow(2, (int)(v >> 27) - 15 - 9);
                        return new Color((v & 511) * scale, ((v >> 9) & 511) * scale, ((v >> 18) & 511) * scale, 1f);
                    }
                default:
                    return new Color(Unorm8(d[o]), Unorm8(d[o + 1]), Unorm8(d[o + 2]), Unorm8(d[o + 3]));
            }
        }

        public static void Write(byte[] d, int o, TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.Alpha8:
                    d[o] = ToUnorm8(c.a);
                    break;
                case TextureFormat.R8:
                    d[o] = ToUnorm8(c.r);
                    break;
                case TextureFormat.RG16:
                    d[o] = ToUnorm8(c.r);
                    d[o + 1] = ToUnorm8(c.g);
                    break;
                case TextureFormat.RGB24:
                    d[o] = ToUnorm8(c.r);
                    d[o + 1] = ToUnorm8(c.g);
                    d[o + 2] = ToUnorm8(c.b);
                    break;
                case TextureFormat.ARGB32:
                    d[o] = ToUnorm8(c.a);
                    d[o + 1] = ToUnorm8(c.r);
                    d[o + 2] = ToUnorm8(c.g);
                    d[o + 3] = ToUnorm8(c.b);
                    break;
                case TextureFormat.BGRA32:
                    d[o] = ToUnorm8(c.b);
                    d[o + 1] = ToUnorm8(c.g);
                    d[o + 2] = ToUnorm8(c.r);
                    d[o + 3] = ToUnorm8(c.a);
                    break;
                case TextureFormat.R16:
                    PutU16(d, o, ToUnorm16(c.r));
                    break;
                case TextureFormat.RG32:
                    PutU16(d, o, ToUnorm16(c.r));
                    PutU16(d, o + 2, ToUnorm16(c.g));
                    break;
                case TextureFormat.RGB48:
                    PutU16(d, o, ToUnorm16(c.r));
                    PutU16(d, o + 2, ToUnorm16(c.g));
                    PutU16(d, o + 4, ToUnorm16(c.b));
                    break;
                case TextureFormat.RGBA64:
                    PutU16(d, o, ToUnorm16(c.r));
                    PutU16(d, o + 2, ToUnorm16(c.g));
                    PutU16(d, o + 4, ToUnorm16(c.b));
                    PutU16(d, o + 6, ToUnorm16(c.a));
                    break;
                case TextureFormat.RHalf:
                    PutHalf(d, o, c.r);
                    break;
                case TextureFormat.RGHalf:
                    PutHalf(d, o, c.r);
                    PutHalf(d, o + 2, c.g);
                    break;
                case TextureFormat.RGBAHalf:
                    PutHalf(d, o, c.r);
                    PutHalf(d, o + 2, c.g);
                    PutHalf(d, o + 4, c.b);
                    PutHalf(d, o + 6, c.a);
                    break;
                case TextureFormat.RFloat:
                    PutFloat(d, o, c.r);
                    break;
                case TextureFormat.RGFloat:
                    PutFloat(d, o, c.r);
                    PutFloat(d, o + 4, c.g);
                    break;
                case TextureFormat.RGBAFloat:
                    PutFloat(d, o, c.r);
                    PutFloat(d, o + 4, c.g);
                    PutFloat(d, o + 8, c.b);
                    PutFloat(d, o + 12, c.a);
                    break;
                case TextureFormat.RGB565:
                    PutU16(d, o, (ushort)((Quant(c.r, 31) << 11) | (Quant(c.g, 63) << 5) | Quant(c.b, 31)));
                    break;
                case TextureFormat.ARGB4444:
                    PutU16(d, o, (ushort)((Quant(c.a, 15) << 12) | (Quant(c.r, 15) << 8) | (Quant(c.g, 15) << 4) | Quant(c.b, 15)));
                    break;
                case TextureFormat.RGBA4444:
                    PutU16(d, o, (ushort)((Quant(c.r, 15) << 12) | (Quant(c.g, 15) << 8) | (Quant(c.b, 15) << 4) | Quant(c.a, 15)));
                    break;
                case TextureFormat.RGB9e5Float:
                    {
                        float max = Math.Max(0f, Math.Max(c.r, Math.Max(c.g, c.b)));
                        int exp = max <= 0f ? 0 : Math.Max(0, Math.Min(31, (int)Math.Floor(Math.Log(max, 2)) + 1 + 15));
                        double scale = Math.Pow(2, exp - 15 - 9);
                        uint r = (uint)Math.Min(511, Math.Round(Math.Max(0f, c.r) / scale));
                        uint g = (uint)Math.Min(511, Math.Round(Math.Max(0f, c.g) / scale));
                        uint b = (uint)Math.Min(511, Math.Round(Math.Max(0f, c.b) / scale));
                        Buffer.BlockCopy(BitConverter.GetBytes(r | (g << 9) | (b << 18) | ((uint)exp << 27)), 0, d, o, 4);
                        break;
                    }
                default:
                    d[o] = ToUnorm8(c.r);
                    d[o + 1] = ToUnorm8(c.g);
                    d[o + 2] = ToUnorm8(c.b);
                    d[o + 3] = ToUnorm8(c.a);
                    break;
            }
        }

        static int Quant(float v, int max)
        {
            return (int)Math.Round((v < 0f ? 0f : v > 1f ? 1f : v) * max);
        }
    }
}
