// Settings for the normal map made from height.

namespace JalnoNor.PBR.Photo
{
    /// <summary>strength scales the slopes; flipY writes green pointing down (DirectX style).</summary>
    [System.Serializable]
    public class PhotoNormalParams
    {
        public float strength = 4f;
        public bool flipY;
    }
}
