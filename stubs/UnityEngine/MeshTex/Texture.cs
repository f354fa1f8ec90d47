// Stand-in for UnityEngine.Texture (Unity engine, not available here).
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int texWidth;
        internal int texHeight;
        TextureWrapMode wrapU;
        TextureWrapMode wrapV;
        TextureWrapMode wrapW;
        uint updates;

        protected Texture()
        {
            filterMode = FilterMode.Bilinear;
            anisoLevel = 1;
        }

        public virtual int width
        {
            get { return texWidth; }
            set { throw new NotSupportedException("Texture width can't be set on this texture type."); }
        }

        public virtual int height
        {
            get { return texHeight; }
            set { throw new NotSupportedException("Texture height can't be set on this texture type."); }
        }

        public virtual TextureDimension dimension
        {
            get { return TextureDimension.Tex2D; }
            set { throw new NotSupportedException("Texture dimension can't be set on this texture type."); }
        }

        public GraphicsFormat graphicsFormat
        {
            get { return GraphicsFormatGet(); }
        }

        internal virtual GraphicsFormat GraphicsFormatGet()
        {
            return GraphicsFormat.R8G8B8A8_UNorm;
        }

        public virtual bool isReadable
        {
            get { return false; }
        }

        public virtual bool isDataSRGB
        {
            get { return GraphicsFormatUtility.IsSRGBFormat(graphicsFormat); }
        }

        public virtual int mipmapCount
        {
            get { return 1; }
        }

        public FilterMode filterMode { get; set; }

        public int anisoLevel { get; set; }

        public float mipMapBias { get; set; }

        public TextureWrapMode wrapMode
        {
            get { return wrapU; }
            set
            {
                wrapU = value;
                wrapV = value;
                wrapW = value;
            }
        }

        public TextureWrapMode wrapModeU
        {
            get { return wrapU; }
            set { wrapU = value; }
        }

        public TextureWrapMode wrapModeV
        {
            get { return wrapV; }
            set { wrapV = value; }
        }

        public TextureWrapMode wrapModeW
        {
            get { return wrapW; }
            set { wrapW = value; }
        }

        public Vector2 texelSize
        {
            get { return new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height)); }
        }

        public uint updateCount
        {
            get { return updates; }
        }

        public void IncrementUpdateCount()
        {
            updates++;
        }

        public IntPtr GetNativeTexturePtr()
        {
            // This stub always returns IntPtr.Zero because it has no GPU texture behind it, unlike
            // Unity, which returns the graphics API's native resource pointer.
            return IntPtr.Zero;
        }

        // The pixels of one element (array slice, cube face) of this texture, or null where it holds none.
        internal virtual PixelBuffer GetPixelBuffer(int element)
        {
            return null;
        }

        internal void MarkUpdated()
        {
            updates++;
        }

        // Copies a region between two textures' pixels (the work behind Graphics.CopyTexture).
        internal static bool CopyPixels(Texture src, int srcElement, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstX, int dstY)
        {
            PixelBuffer s = src == null ? null : src.GetPixelBuffer(srcElement);
            PixelBuffer d = dst == null ? null : dst.GetPixelBuffer(dstElement);
            if (s == null || d == null)
            {
                return false;
            }
            PixelBuffer.Copy(s, srcX, srcY, srcWidth, srcHeight, d, dstX, dstY);
            dst.MarkUpdated();
            return true;
        }

        internal static bool CopyPixels(Texture src, int srcElement, Texture dst, int dstElement)
        {
            return CopyPixels(src, srcElement, 0, 0, int.MaxValue, int.MaxValue, dst, dstElement, 0, 0);
        }

        // Scales the whole of src over the whole of dst with bilinear filtering (a blit with no shader work).
        internal static bool BlitPixels(Texture src, Texture dst)
        {
            PixelBuffer s = src == null ? null : src.GetPixelBuffer(0);
            PixelBuffer d = dst == null ? null : dst.GetPixelBuffer(0);
            if (s == null || d == null)
            {
                return false;
            }
            d.ResampleFrom(s);
            dst.MarkUpdated();
            return true;
        }

        // Sets every pixel of the texture (e.g. GL.Clear or a clear of a render target).
        internal void FillPixels(Color color)
        {
            PixelBuffer p = GetPixelBuffer(0);
            if (p != null)
            {
                p.Fill(color);
                MarkUpdated();
            }
        }
    }
}
