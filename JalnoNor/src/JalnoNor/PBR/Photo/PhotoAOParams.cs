// Settings for the ambient occlusion made from height.

namespace JalnoNor.PBR.Photo
{
    /// <summary>strength darkens the cavities; radius is the widest cavity measured, in pixels.</summary>
    [System.Serializable]
    public class PhotoAOParams
    {
        public float strength = 1f;
        public float radius = 16f;
    }
}
