// Stand-in for UnityEngine.UI.Image (Unity UI package, not available here): keeps its sprite and fill settings.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
    }
}
