// Stand-in for UnityEngine.Texture2D (Unity engine, not available here).
using System;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        [Flags]
        public enum EXRFlags
        {
            None = 0,
            OutputAsFloat = 1,
            CompressZIP = 2,
            CompressRLE = 4,
            CompressPIZ = 8
        }

        static Texture2D white;
        static Texture2D black;
        static Texture2D gray;
        static Texture2D linearGray;
        static Texture2D normal;
        static Texture2D red;

        PixelBuffer pixels;
        Array pixelView;
        TextureFormat textureFormat;
        int mipCount;
        bool linearData;
        bool readable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            linearData = linear;
            Init(width, height, textureFormat, mipCount);
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, format, (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1, flags)
        {
        }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            linearData = !GraphicsFormatUtility.IsSRGBFormat(format);
            Init(width, height, GraphicsFormatUtility.GetTextureFormat(format), mipCount);
        }

        public static Texture2D whiteTexture
        {
            get { return white ?? (white = Solid("UnityWhite", Color.white)); }
        }

        public static Texture2D blackTexture
        {
            get { return black ?? (black = Solid("UnityBlack", new Color(0f, 0f, 0f, 1f))); }
        }

        public static Texture2D grayTexture
        {
            get { return gray ?? (gray = Solid("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f))); }
        }

        public static Texture2D linearGrayTexture
        {
            get { return linearGray ?? (linearGray = Solid("UnityLinearGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f))); }
        }

        public static Texture2D normalTexture
        {
            get { return normal ?? (normal = Solid("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f))); }
        }

        public static Texture2D redTexture
        {
            get { return red ?? (red = Solid("UnityRed", Color.red)); }
        }

        public TextureFormat format
        {
            get { return textureFormat; }
        }

        internal override GraphicsFormat GraphicsFormatGet()
        {
            return GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linearData);
        }

        public override bool isReadable
        {
            get { return readable; }
        }

        public override int mipmapCount
        {
            get { return mipCount; }
        }

        public bool alphaIsTransparency { get; set; }

        public int requestedMipmapLevel { get; set; }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>
        /// This only marks the texture updated. The updateMipmaps argument is ignored.
        /// makeNoLongerReadable only clears a flag, and no pixel read in this stub checks that
        /// flag. Unity, by contrast, regenerates the mip chain when asked and refuses pixel reads
        /// from a texture that is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                readable = false;
            }
            MarkUpdated();
        }

        public bool Reinitialize(int width, int height)
        {
            return Reinitialize(width, height, textureFormat, mipCount > 1);
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Init(width, height, format, hasMipMap ? -1 : 1);
            return true;
        }

        public bool Reinitialize(int width, int height, GraphicsFormat format, bool hasMipMap)
        {
            linearData = !GraphicsFormatUtility.IsSRGBFormat(format);
            return Reinitialize(width, height, GraphicsFormatUtility.GetTextureFormat(format), hasMipMap);
        }

        public bool Resize(int width, int height)
        {
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            return Reinitialize(width, height, format, hasMipMap);
        }

        // Single pixels

        public Color GetPixel(int x, int y)
        {
            return Pixels.GetWrapped(x, y, wrapModeU, wrapModeV);
        }

        public Color GetPixel(int x, int y, int mipLevel)
        {
            return Level(mipLevel).GetWrapped(x, y, wrapModeU, wrapModeV);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            return Pixels.Bilinear(u, v, wrapModeU, wrapModeV);
        }

        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            return Level(mipLevel).Bilinear(u, v, wrapModeU, wrapModeV);
        }

        public void SetPixel(int x, int y, Color color)
        {
            SetPixel(x, y, color, 0);
        }

        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            // Only level 0 is written, and coordinates outside the texture are silently dropped.
            // Unity writes the requested mip level and clamps or repeats out-of-range coordinates
            // according to the wrap mode.
            if (mipLevel == 0 && x >= 0 && y >= 0 && x < Pixels.width && y < Pixels.height)
            {
                Pixels.Set(x, y, color);
            }
        }

        // Blocks of pixels

        public Color[] GetPixels()
        {
            return GetPixels(0);
        }

        public Color[] GetPixels(int miplevel)
        {
            PixelBuffer p = Level(miplevel);
            return GetPixels(p, 0, 0, p.width, p.height);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            return GetPixels(Pixels, x, y, blockWidth, blockHeight);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            return GetPixels(Level(miplevel), x, y, blockWidth, blockHeight);
        }

        public Color32[] GetPixels32()
        {
            return GetPixels32(0);
        }

        public Color32[] GetPixels32(int miplevel)
        {
            PixelBuffer p = Level(miplevel);
            if (p.format == TextureFormat.RGBA32)
            {
                return FromBytes<Color32>(p.data);
            }
            Color32[] result = new Color32[p.width * p.height];
            int i = 0;
            for (int y = 0; y < p.height; y++)
            {
                for (int x = 0; x < p.width; x++)
                {
                    result[i++] = p.Get32(x, y);
                }
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, Pixels.width, Pixels.height, colors, 0);
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            PixelBuffer p = Level(miplevel);
            SetPixels(0, 0, p.width, p.height, colors, miplevel);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors == null ? 0 : colors.Length, miplevel);
            // Blocks for other mip levels are range-checked by CheckBlock but never stored, unlike
            // Unity, which writes that level.
            if (miplevel != 0)
            {
                return;
            }
            int i = 0;
            for (int j = 0; j < blockHeight; j++)
            {
                for (int k = 0; k < blockWidth; k++)
                {
                    Pixels.Set(x + k, y + j, colors[i++]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(0, 0, Pixels.width, Pixels.height, colors, 0);
        }

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            PixelBuffer p = Level(miplevel);
            SetPixels32(0, 0, p.width, p.height, colors, miplevel);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            SetPixels32(x, y, blockWidth, blockHeight, colors, 0);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors == null ? 0 : colors.Length, miplevel);
            // As in SetPixels, blocks for any level other than 0 are checked and then dropped.
            if (miplevel != 0)
            {
                return;
            }
            if (x == 0 && y == 0 && blockWidth == Pixels.width && blockHeight == Pixels.height && Pixels.format == TextureFormat.RGBA32)
            {
                CopyToBytes(colors, Pixels.data);
                return;
            }
            int i = 0;
            for (int j = 0; j < blockHeight; j++)
            {
                for (int k = 0; k < blockWidth; k++)
                {
                    Pixels.Set32(x + k, y + j, colors[i++]);
                }
            }
        }

        // Raw data in the texture's format

        public byte[] GetRawTextureData()
        {
            // This returns only the level-0 pixels even when the texture has mipmaps, unlike
            // Unity, whose raw data holds the whole mip chain after level 0.
            return (byte[])Pixels.data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            // Only the level-0 size is required and copied, whereas Unity expects data for the
            // whole mip chain when the texture has mipmaps.
            if (data == null || data.Length < Pixels.data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            Buffer.BlockCopy(data, 0, Pixels.data, 0, Pixels.data.Length);
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size < Pixels.data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            Marshal.Copy(data, Pixels.data, 0, Pixels.data.Length);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for any level other than 0 is dropped, unlike Unity, which writes that level.
            if (mipLevel != 0)
            {
                return;
            }
            int size = Marshal.SizeOf(typeof(T));
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                long start = handle.AddrOfPinnedObject().ToInt64() + (long)sourceDataStartIndex * size;
                int count = Math.Min(Pixels.data.Length, (data.Length - sourceDataStartIndex) * size);
                Marshal.Copy(new IntPtr(start), Pixels.data, 0, count);
            }
            finally
            {
                handle.Free();
            }
        }

        // Reads from RenderTexture.active (the screen, which draws nothing, when none is set).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (active == null)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int dx = destX + x, dy = destY + y;
                        if (dx >= 0 && dy >= 0 && dx < Pixels.width && dy < Pixels.height)
                        {
                            Pixels.Set(dx, dy, new Color(0f, 0f, 0f, 1f));
                        }
                    }
                }
                return;
            }
            PixelBuffer.Copy(active.GetPixelBuffer(0), sx, sy, w, h, Pixels, destX, destY);
        }

        // Image files

        public bool LoadImage(byte[] data)
        {
            return ImageConversion.LoadImage(this, data, false);
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            return ImageConversion.LoadImage(this, data, markNonReadable);
        }

        public byte[] EncodeToPNG()
        {
            return ImageConversion.EncodeToPNG(this);
        }

        public byte[] EncodeToJPG()
        {
            return ImageConversion.EncodeToJPG(this);
        }

        public byte[] EncodeToJPG(int quality)
        {
            return ImageConversion.EncodeToJPG(this, quality);
        }

        public byte[] EncodeToTGA()
        {
            return ImageConversion.EncodeToTGA(this);
        }

        public byte[] EncodeToEXR()
        {
            return ImageConversion.EncodeToEXR(this, EXRFlags.None);
        }

        public byte[] EncodeToEXR(EXRFlags flags)
        {
            return ImageConversion.EncodeToEXR(this, flags);
        }

        internal override PixelBuffer GetPixelBuffer(int element)
        {
            return Pixels;
        }

        // Replaces the image after a file load; keeps the mip setting.
        internal void SetLoadedImage(PixelBuffer image, TextureFormat loadedFormat)
        {
            pixelView = null;
            textureFormat = loadedFormat;
            texWidth = image.width;
            texHeight = image.height;
            pixels = image;
            mipCount = mipCount > 1 ? FullMipCount(image.width, image.height) : 1;
        }

        internal void MarkNonReadable()
        {
            readable = false;
        }

        internal override Object InstantiateCopy()
        {
            Texture2D copy = (Texture2D)base.InstantiateCopy();
            copy.pixels = Pixels.Clone();
            copy.pixelView = null;
            return copy;
        }

        void Init(int width, int height, TextureFormat format, int mips)
        {
            if (width <= 0 || height <= 0)
            {
                throw new UnityException("Failed to create texture because of invalid parameters.");
            }
            pixelView = null;
            textureFormat = format;
            texWidth = width;
            texHeight = height;
            pixels = new PixelBuffer(width, height, format);
            mipCount = mips < 0 ? FullMipCount(width, height) : Math.Max(1, Math.Min(mips, FullMipCount(width, height)));
        }

        internal static int FullMipCount(int width, int height)
        {
            int size = Math.Max(width, height);
            int count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }

        PixelBuffer Level(int mipLevel)
        {
            if (mipLevel < 0 || mipLevel >= mipCount)
            {
                throw new ArgumentException("Invalid mip level " + mipLevel + ".");
            }
            return mipLevel == 0 ? Pixels : Pixels.MipLevel(mipLevel);
        }

        void CheckBlock(int x, int y, int w, int h, int count, int mipLevel)
        {
            PixelBuffer p = Level(mipLevel);
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > p.width || y + h > p.height)
            {
                throw new ArgumentException("Texture2D: the block " + x + "," + y + " " + w + "x" + h + " lies outside the " + p.width + "x" + p.height + " texture.");
            }
            if (count < w * h)
            {
                throw new ArgumentException("Texture2D: the array holds " + count + " pixels; the block needs " + (w * h) + ".");
            }
        }

        static Color[] GetPixels(PixelBuffer p, int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || x + w > p.width || y + h > p.height)
            {
                throw new ArgumentException("Texture2D.GetPixels: the block lies outside the texture.");
            }
            Color[] result = new Color[w * h];
            int i = 0;
            for (int j = 0; j < h; j++)
            {
                for (int k = 0; k < w; k++)
                {
                    result[i++] = p.Get(x + k, y + j);
                }
            }
            return result;
        }

        static Texture2D Solid(string name, Color color)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.Pixels.Fill(color);
            return t;
        }
    }
}
