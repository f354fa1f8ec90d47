// Stand-in for UnityEngine.UI.RawImage (Unity UI package, not available here): keeps its texture and UV rect.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
