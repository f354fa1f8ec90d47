// Stand-in for UnityEngine.RenderTexture (Unity engine, not available here): a render target that holds pixels; nothing is drawn into it by the GPU.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Render target backed by a CPU PixelBuffer that is made on Create or on the first pixel read.
    /// A static pool shared by all instances serves GetTemporary, and active is a plain static
    /// field with no GPU side.
    /// </summary>
    public class RenderTexture : Texture
    {
        const int PoolLimit = 32;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static RenderTexture activeTexture;

        RenderTextureDescriptor desc;
        PixelBuffer pixels;
        bool created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(MakeDescriptor(width, height, depth, format, readWrite))
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount)
            : this(new RenderTextureDescriptor(width, height, format, depth, mipCount) { useMipMap = mipCount != 1 })
        {
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        /// <summary>
        /// Any depth-stencil format other than None becomes a 24-bit depth buffer here; Unity keeps
        /// the requested depth-stencil format.
        /// </summary>
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat)
            : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat == GraphicsFormat.None ? 0 : 24))
        {
        }

        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.descriptor)
        {
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0)
            {
                throw new ArgumentException("RenderTexture: width and height must be larger than 0.");
            }
            this.desc = desc;
            texWidth = desc.width;
            texHeight = desc.height;
        }

        public static RenderTexture active
        {
            get { return activeTexture; }
            set { activeTexture = value; }
        }

        public RenderTextureDescriptor descriptor
        {
            get { return desc; }
            set
            {
                if (!CanChange())
                {
                    return;
                }
                desc = value;
                texWidth = value.width;
                texHeight = value.height;
            }
        }

        public override int width
        {
            get { return desc.width; }
            set
            {
                if (!CanChange())
                {
                    return;
                }
                desc.width = value;
                texWidth = value;
            }
        }

        public override int height
        {
            get { return desc.height; }
            set
            {
                if (!CanChange())
                {
                    return;
                }
                desc.height = value;
                texHeight = value;
            }
        }

        public override TextureDimension dimension
        {
            get { return desc.dimension; }
            set { desc.dimension = value; }
        }

        public new GraphicsFormat graphicsFormat
        {
            get { return desc.graphicsFormat; }
            set
            {
                if (!CanChange())
                {
                    return;
                }
                desc.graphicsFormat = value;
            }
        }

        internal override GraphicsFormat GraphicsFormatGet()
        {
            return desc.graphicsFormat;
        }

        public override int mipmapCount
        {
            // The chain length comes only from width and height, ignoring desc.mipCount; Unity
            // limits the chain to mipCount when it is set.
            get { return desc.useMipMap ? Texture2D.FullMipCount(desc.width, desc.height) : 1; }
        }

        public override bool isReadable
        {
            get { return false; }
        }

        public RenderTextureFormat format
        {
            get { return desc.colorFormat; }
            set
            {
                if (!CanChange())
                {
                    return;
                }
                desc.colorFormat = value;
            }
        }

        public int depth
        {
            get { return desc.depthBufferBits; }
            // This setter, and those for dimension, useMipMap and antiAliasing, skips CanChange,
            // so a created texture changes without any error; Unity refuses such changes with an
            // error.
            set { desc.depthBufferBits = value; }
        }

        public bool sRGB
        {
            get { return desc.sRGB; }
        }

        public bool useMipMap
        {
            get { return desc.useMipMap; }
            set { desc.useMipMap = value; }
        }

        public bool autoGenerateMips
        {
            get { return desc.autoGenerateMips; }
            set { desc.autoGenerateMips = value; }
        }

        public bool enableRandomWrite
        {
            get { return desc.enableRandomWrite; }
            set { desc.enableRandomWrite = value; }
        }

        public int antiAliasing
        {
            get { return desc.msaaSamples; }
            set { desc.msaaSamples = Math.Max(1, value); }
        }

        public int volumeDepth
        {
            get { return desc.volumeDepth; }
            set { desc.volumeDepth = value; }
        }

        public bool useDynamicScale
        {
            get { return desc.useDynamicScale; }
            set { desc.useDynamicScale = value; }
        }

        public RenderTextureMemoryless memorylessMode
        {
            get { return desc.memoryless; }
            set { desc.memoryless = value; }
        }

        public bool isPowerOfTwo
        {
            get { return IsPow2(desc.width) && IsPow2(desc.height); }
            set { }
        }

        /// <summary>
        /// Always returns true here; Unity returns false when the GPU texture cannot be made.
        /// </summary>
        public bool Create()
        {
            if (pixels == null)
            {
                pixels = new PixelBuffer(desc.width, desc.height, StorageFormat(desc.colorFormat));
            }
            created = true;
            return true;
        }

        public void Release()
        {
            pixels = null;
            created = false;
        }

        public bool IsCreated()
        {
            return created;
        }

        /// <summary>
        /// Empty in this stub, so the pixel buffer is kept; Unity marks the contents as discarded.
        /// </summary>
        public void DiscardContents()
        {
        }

        public void DiscardContents(bool discardColor, bool discardDepth)
        {
        }

        /// <summary>
        /// Does nothing here; Unity fills the lower mip levels from the top level.
        /// </summary>
        public void GenerateMips()
        {
        }

        public void MarkRestoreExpected()
        {
        }

        /// <summary>
        /// Searches the newest pooled textures first and reuses one only when Same matches every
        /// compared field; otherwise it makes and creates a new texture. Unlike Unity, which frees
        /// temporaries left unused for a few frames, ReleaseTemporary keeps at most PoolLimit
        /// textures and releases the oldest.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                RenderTexture rt = pool[i];
                if (rt == null)
                {
                    pool.RemoveAt(i);
                    continue;
                }
                if (Same(rt.desc, desc))
                {
                    pool.RemoveAt(i);
                    return rt;
                }
            }
            RenderTexture created = new RenderTexture(desc) { name = "TempBuffer" };
            created.Create();
            return created;
        }

        public static RenderTexture GetTemporary(int width, int height)
        {
            return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            RenderTextureDescriptor d = MakeDescriptor(width, height, depthBuffer, format, readWrite);
            d.msaaSamples = Math.Max(1, antiAliasing);
            return GetTemporary(d);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format)
        {
            return GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || pool.Contains(temp))
            {
                return;
            }
            if (activeTexture == temp)
            {
                activeTexture = null;
            }
            pool.Add(temp);
            while (pool.Count > PoolLimit)
            {
                RenderTexture old = pool[0];
                pool.RemoveAt(0);
                old.Release();
            }
        }

        internal override PixelBuffer GetPixelBuffer(int element)
        {
            if (pixels == null)
            {
                Create();
            }
            return pixels;
        }

        internal override Object InstantiateCopy()
        {
            RenderTexture copy = (RenderTexture)base.InstantiateCopy();
            copy.pixels = pixels?.Clone();
            return copy;
        }

        internal override void DestroyNow()
        {
            Release();
            if (activeTexture == this)
            {
                activeTexture = null;
            }
            base.DestroyNow();
        }

        // The TextureFormat whose layout holds this render format's pixels.
        internal static TextureFormat StorageFormat(RenderTextureFormat format)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR:
                case RenderTextureFormat.RGB111110Float:
                    return TextureFormat.RGBAHalf;
                case RenderTextureFormat.ARGBFloat:
                case RenderTextureFormat.ARGBInt:
                    return TextureFormat.RGBAFloat;
                case RenderTextureFormat.RGFloat:
                case RenderTextureFormat.RGInt:
                    return TextureFormat.RGFloat;
                case RenderTextureFormat.RGHalf:
                    return TextureFormat.RGHalf;
                case RenderTextureFormat.RFloat:
                case RenderTextureFormat.RInt:
                case RenderTextureFormat.Depth:
                case RenderTextureFormat.Shadowmap:
                    return TextureFormat.RFloat;
                case RenderTextureFormat.RHalf:
                    return TextureFormat.RHalf;
                case RenderTextureFormat.R8:
                    return TextureFormat.R8;
                case RenderTextureFormat.R16:
                    return TextureFormat.R16;
                case RenderTextureFormat.RG16:
                    return TextureFormat.RG16;
                case RenderTextureFormat.RG32:
                    return TextureFormat.RG32;
                case RenderTextureFormat.ARGB64:
                case RenderTextureFormat.RGBAUShort:
                case RenderTextureFormat.ARGB2101010:
                    return TextureFormat.RGBA64;
                default:
                    return TextureFormat.RGBA32;
            }
        }

        internal static RenderTextureFormat FormatOf(GraphicsFormat format)
        {
            switch (GraphicsFormatUtility.GetTextureFormat(format))
            {
                case TextureFormat.RGBAHalf:
                    return RenderTextureFormat.ARGBHalf;
                case TextureFormat.RGBAFloat:
                    return RenderTextureFormat.ARGBFloat;
                case TextureFormat.RGFloat:
                    return RenderTextureFormat.RGFloat;
                case TextureFormat.RGHalf:
                    return RenderTextureFormat.RGHalf;
                case TextureFormat.RFloat:
                    return RenderTextureFormat.RFloat;
                case TextureFormat.RHalf:
                    return RenderTextureFormat.RHalf;
                case TextureFormat.R8:
                    return RenderTextureFormat.R8;
                case TextureFormat.R16:
                    return RenderTextureFormat.R16;
                case TextureFormat.RG16:
                    return RenderTextureFormat.RG16;
                case TextureFormat.RG32:
                    return RenderTextureFormat.RG32;
                case TextureFormat.RGBA64:
                    return RenderTextureFormat.ARGB64;
                case TextureFormat.BGRA32:
                    return RenderTextureFormat.BGRA32;
                default:
                    return RenderTextureFormat.ARGB32;
            }
        }

        // The project renders in linear colour space, where Default means sRGB for 8-bit colour formats.
        internal static bool DefaultSRGB(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (readWrite == RenderTextureReadWrite.Linear)
            {
                return false;
            }
            return format == RenderTextureFormat.ARGB32 || format == RenderTextureFormat.BGRA32 || format == RenderTextureFormat.Default;
        }

        static RenderTextureDescriptor MakeDescriptor(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTextureDescriptor d = new RenderTextureDescriptor(width, height, format, depth);
            d.sRGB = DefaultSRGB(format, readWrite);
            return d;
        }

        static bool Same(RenderTextureDescriptor a, RenderTextureDescriptor b)
        {
            return a.width == b.width && a.height == b.height && a.colorFormat == b.colorFormat && a.sRGB == b.sRGB
                && a.depthBufferBits == b.depthBufferBits && a.msaaSamples == b.msaaSamples && a.useMipMap == b.useMipMap
                && a.autoGenerateMips == b.autoGenerateMips && a.enableRandomWrite == b.enableRandomWrite
                && a.dimension == b.dimension && a.volumeDepth == b.volumeDepth;
        }

        static bool IsPow2(int v)
        {
            return v > 0 && (v & (v - 1)) == 0;
        }

        // Unity refuses, with an error, to change the layout of a render texture that is already created.
        bool CanChange()
        {
            if (created)
            {
                Debug.LogError("Setting this property of a RenderTexture that is already created is not supported; release it first.");
                return false;
            }
            return true;
        }
    }
}
