// Settings for the albedo and metallic the pipeline hands back.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// mode: "source" (albedo is the prepared photo) | "delit" (broad shading divided out of the
    /// albedo). metallic is the constant metallic value written everywhere.
    /// </summary>
    [System.Serializable]
    public class PhotoOutputParams
    {
        public string mode = "delit";
        public float delightRadius = 48f;
        public float metallic = 0f;
    }
}
