// Stand-in for UnityEngine.Texture3D (Unity engine, not available here).
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Texture3D : Texture
    {
        readonly PixelBuffer[] layers;
        readonly TextureFormat textureFormat;

        /// <summary>
        /// The mipChain argument is ignored, so mipmapCount stays 1, unlike Unity, which gives the
        /// texture a full mip chain when it is true.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = width;
            texHeight = height;
            this.textureFormat = textureFormat;
            layers = new PixelBuffer[depth];
            for (int i = 0; i < depth; i++)
            {
                layers[i] = new PixelBuffer(width, height, textureFormat);
            }
        }

        public int depth
        {
            get { return layers.Length; }
        }

        public TextureFormat format
        {
            get { return textureFormat; }
        }

        public override TextureDimension dimension
        {
            get { return TextureDimension.Tex3D; }
        }

        public override bool isReadable
        {
            get { return true; }
        }

        internal override GraphicsFormat GraphicsFormatGet()
        {
            return GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false);
        }

        /// <summary>
        /// The miplevel argument is ignored and level 0 is always returned, unlike Unity, which
        /// returns the pixels of the requested level.
        /// </summary>
        public Color[] GetPixels(int miplevel = 0)
        {
            Color[] result = new Color[texWidth * texHeight * layers.Length];
            int i = 0;
            foreach (PixelBuffer layer in layers)
            {
                for (int y = 0; y < texHeight; y++)
                {
                    for (int x = 0; x < texWidth; x++)
                    {
                        result[i++] = layer.Get(x, y);
                    }
                }
            }
            return result;
        }

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (miplevel != 0)
            {
                return;
            }
            int i = 0;
            foreach (PixelBuffer layer in layers)
            {
                for (int y = 0; y < texHeight; y++)
                {
                    for (int x = 0; x < texWidth && i < colors.Length; x++)
                    {
                        layer.Set(x, y, colors[i++]);
                    }
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            MarkUpdated();
        }

        internal override PixelBuffer GetPixelBuffer(int element)
        {
            return element >= 0 && element < layers.Length ? layers[element] : null;
        }
    }
}
