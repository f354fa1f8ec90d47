// Stand-in for UnityEngine.UI.AspectRatioFitter (Unity UI package, not available here): keeps its mode and ratio; nothing is laid out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}
