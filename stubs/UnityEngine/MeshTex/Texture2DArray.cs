// Stand-in for UnityEngine.Texture2DArray (Unity engine, not available here).
using System;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Texture2DArray : Texture
    {
        readonly PixelBuffer[] slices;
        readonly TextureFormat textureFormat;
        readonly int mipCount;
        readonly bool linearData;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : this(width, height, depth, textureFormat, mipChain, false)
        {
        }

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            texWidth = width;
            texHeight = height;
            this.textureFormat = textureFormat;
            linearData = linear;
            mipCount = mipChain ? Texture2D.FullMipCount(width, height) : 1;
            slices = new PixelBuffer[depth];
            for (int i = 0; i < depth; i++)
            {
                slices[i] = new PixelBuffer(width, height, textureFormat);
            }
        }

        public int depth
        {
            get { return slices.Length; }
        }

        public TextureFormat format
        {
            get { return textureFormat; }
        }

        public override TextureDimension dimension
        {
            get { return TextureDimension.Tex2DArray; }
        }

        public override int mipmapCount
        {
            get { return mipCount; }
        }

        public override bool isReadable
        {
            get { return true; }
        }

        internal override GraphicsFormat GraphicsFormatGet()
        {
            return GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linearData);
        }

        public Color[] GetPixels(int arrayElement, int miplevel = 0)
        {
            PixelBuffer p = miplevel == 0 ? slices[arrayElement] : slices[arrayElement].MipLevel(miplevel);
            Color[] result = new Color[p.width * p.height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = p.Get(i % p.width, i / p.width);
            }
            return result;
        }

        public void SetPixels(Color[] colors, int arrayElement, int miplevel = 0)
        {
            // Colors for any level other than 0 are dropped, unlike Unity, which writes that
            // level.
            if (miplevel != 0)
            {
                return;
            }
            PixelBuffer p = slices[arrayElement];
            for (int i = 0; i < p.width * p.height && i < colors.Length; i++)
            {
                p.Set(i % p.width, i / p.width, colors[i]);
            }
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            // As in SetPixels, only level 0 is ever written.
            if (mipLevel != 0)
            {
                return;
            }
            byte[] target = slices[element].data;
            int size = Marshal.SizeOf(typeof(T));
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                long start = handle.AddrOfPinnedObject().ToInt64() + (long)sourceDataStartIndex * size;
                Marshal.Copy(new IntPtr(start), target, 0, Math.Min(target.Length, (data.Length - sourceDataStartIndex) * size));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// This only marks the array updated and ignores both arguments, so isReadable stays true.
        /// Unity regenerates mipmaps and makes the array non-readable when asked.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            MarkUpdated();
        }

        internal override PixelBuffer GetPixelBuffer(int element)
        {
            return element >= 0 && element < slices.Length ? slices[element] : null;
        }
    }
}
