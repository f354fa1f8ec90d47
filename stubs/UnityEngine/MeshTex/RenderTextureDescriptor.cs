// Stand-in for UnityEngine.RenderTextureDescriptor (Unity engine, not available here).
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// graphicsFormat is rebuilt from colorFormat and sRGB rather than stored as in Unity, so a
    /// format that FormatOf has no case for reads back as the ARGB32 form.
    /// </summary>
    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool sRGB { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }

        public RenderTextureDescriptor(int width, int height)
            : this(width, height, RenderTextureFormat.Default, 0)
        {
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat)
            : this(width, height, colorFormat, 0)
        {
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
            : this(width, height, colorFormat, depthBufferBits, 1)
        {
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
            : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
            msaaSamples = 1;
            volumeDepth = 1;
            dimension = TextureDimension.Tex2D;
            autoGenerateMips = true;
            sRGB = RenderTexture.DefaultSRGB(colorFormat, RenderTextureReadWrite.Default);
        }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
            : this(width, height, RenderTexture.FormatOf(colorFormat), depthBufferBits, 1)
        {
            sRGB = GraphicsFormatUtility.IsSRGBFormat(colorFormat);
        }

        public GraphicsFormat graphicsFormat
        {
            get { return GraphicsFormatUtility.GetGraphicsFormat(colorFormat, sRGB); }
            set
            {
                colorFormat = RenderTexture.FormatOf(value);
                sRGB = GraphicsFormatUtility.IsSRGBFormat(value);
            }
        }
    }
}
