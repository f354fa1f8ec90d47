// Settings for where the photo's broad shape comes from.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// mode: "off" (brightness only) | "model" (a depth model's map, when one is loaded). size is the
    /// longest edge the model is given; amount is how much of the depth map enters the height.
    /// </summary>
    [System.Serializable]
    public class PhotoDepthParams
    {
        public string mode = "off";
        public int size = 518;
        public string modelPath = "";
        public float amount = 1f;
    }
}
