// Stand-in for UnityEngine.UIElements.PanelSettings and PanelTextSettings (Unity UI Toolkit, not available here): the panel's scaling and target settings are kept and used for the panel's scale.
namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelTextSettings textSettings { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public float referenceDpi { get; set; } = 96f;
        public float fallbackDpi { get; set; } = 96f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public bool clearDepthStencil { get; set; } = true;
    }

    public class PanelTextSettings : ScriptableObject
    {
    }
}
