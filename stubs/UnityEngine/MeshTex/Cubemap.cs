// Stand-in for UnityEngine.Cubemap (Unity engine, not available here).
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Cubemap : Texture
    {
        readonly PixelBuffer[] faces = new PixelBuffer[6];
        readonly TextureFormat textureFormat;
        readonly int mipCount;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = width;
            texHeight = width;
            this.textureFormat = textureFormat;
            mipCount = mipChain ? Texture2D.FullMipCount(width, width) : 1;
            for (int i = 0; i < 6; i++)
            {
                faces[i] = new PixelBuffer(width, width, textureFormat);
            }
        }

        public TextureFormat format
        {
            get { return textureFormat; }
        }

        public override TextureDimension dimension
        {
            get { return TextureDimension.Cube; }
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
            return GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false);
        }

        public Color GetPixel(CubemapFace face, int x, int y)
        {
            PixelBuffer p = faces[(int)face];
            return p.GetWrapped(x, y, TextureWrapMode.Clamp, TextureWrapMode.Clamp);
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color)
        {
            PixelBuffer p = faces[(int)face];
            if (x >= 0 && y >= 0 && x < p.width && y < p.height)
            {
                p.Set(x, y, color);
            }
        }

        public Color[] GetPixels(CubemapFace face, int miplevel = 0)
        {
            PixelBuffer p = miplevel == 0 ? faces[(int)face] : faces[(int)face].MipLevel(miplevel);
            Color[] result = new Color[p.width * p.height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = p.Get(i % p.width, i / p.width);
            }
            return result;
        }

        // Only the top level is kept; lower levels are made from it when read.
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            // Unity would write these colours into the given mip level; this stub drops them
            // without any error.
            if (miplevel != 0)
            {
                return;
            }
            PixelBuffer p = faces[(int)face];
            for (int i = 0; i < p.width * p.height && i < colors.Length; i++)
            {
                p.Set(i % p.width, i / p.width, colors[i]);
            }
        }

        /// <summary>
        /// Unity uploads the pixels here, and with makeNoLongerReadable set it frees the CPU copy
        /// so later reads throw; this stub ignores both arguments and stays readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            MarkUpdated();
        }

        internal override PixelBuffer GetPixelBuffer(int element)
        {
            return element >= 0 && element < 6 ? faces[element] : null;
        }
    }
}
