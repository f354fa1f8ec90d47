// Stand-in for UnityEngine.UIElements.Background (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public struct Background
    {
        /// <summary>
        /// Setting one image here leaves the other three as they are, whereas Unity's Background
        /// clears them.
        /// </summary>
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };

        public Object GetSelectedImage()
        {
            if (texture != null)
            {
                return texture;
            }
            if (sprite != null)
            {
                return sprite;
            }
            if (renderTexture != null)
            {
                return renderTexture;
            }
            return vectorImage;
        }

        public bool IsEmpty() => GetSelectedImage() == null;
    }
}
