// Settings for building a height map from a photo.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// How a photo becomes height: the fine detail (detailMode "integrate" sums gradients, anything else
    /// reads brightness), how much broad macro shape is mixed in, the edge fade in pixels, the height range,
    /// and tilt removal ("off" | "plane" | "quadratic").
    /// </summary>
    [System.Serializable]
    public class PhotoHeightParams
    {
        public string detailMode = "integrate";
        public float macroAmount = 0.5f;
        public int edgeFade = 8;
        public float maxHeight = 1f;
        public bool invert;
        public string detilt = "plane";
        public float detiltAmount = 1f;
    }
}
