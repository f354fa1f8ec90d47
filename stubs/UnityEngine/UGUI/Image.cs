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
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
    }
}
