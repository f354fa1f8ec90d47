// Settings for the roughness made from the photo.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// baseValue is the mean roughness; detailAmount how far local texture moves it (darker,
    /// busier areas rougher); invert writes smoothness instead.
    /// </summary>
    [System.Serializable]
    public class PhotoRoughnessParams
    {
        public float baseValue = 0.6f;
        public float detailAmount = 0.5f;
        public bool invert;
    }
}
