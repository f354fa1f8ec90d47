// Stand-in for UnityEngine.UIElements.PanelSettings (Unity UI Toolkit, not available here): the panel's scaling and target settings are kept and used for the panel's scale.
namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
    }
}
