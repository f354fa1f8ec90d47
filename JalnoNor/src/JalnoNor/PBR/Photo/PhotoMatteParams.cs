// Settings for cutting the subject out of its background.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// mode: "off" (the whole photo is the material) | "auto" (background colour read from the
    /// border). tolerance is the colour distance still counted as background; feather is the soft
    /// edge in pixels.
    /// </summary>
    [System.Serializable]
    public class PhotoMatteParams
    {
        public string mode = "off";
        public float tolerance = 0.2f;
        public int feather = 4;
    }
}
