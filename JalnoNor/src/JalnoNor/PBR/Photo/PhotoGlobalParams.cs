// Settings applied to the whole photo before any map is made.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// seamless: "off" | "wrap" (already tiles, filters wrap) | "make" (blend the edges so it tiles);
    /// feather is the make-seamless blend width in pixels (0 = a quarter of the side); flatten removes
    /// broad lighting; preBlur is a denoise radius in pixels mixed in by preBlurAmount.
    /// </summary>
    [System.Serializable]
    public class PhotoGlobalParams
    {
        public string seamless = "off";
        public int feather = 0;
        public bool flatten = true;
        public float preBlur = 0f;
        public float preBlurAmount = 1f;
    }
}
