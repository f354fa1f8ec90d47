// Stand-in for UnityEngine.GUIContent (Unity engine, not available here).
namespace UnityEngine
{
    /// <summary>
    /// Holds a label's text, image and tooltip. A null text or tooltip becomes empty, and the copy
    /// constructor takes src's three values.
    /// </summary>
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent()
        {
            text = "";
            tooltip = "";
        }

        public GUIContent(string text) : this(text, null, "")
        {
        }

        public GUIContent(string text, string tooltip) : this(text, null, tooltip)
        {
        }

        public GUIContent(Texture image) : this("", image, "")
        {
        }

        public GUIContent(string text, Texture image) : this(text, image, "")
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text ?? "";
            this.image = image;
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(GUIContent src) : this(src.text, src.image, src.tooltip)
        {
        }

        public string text { get; set; }

        public Texture image { get; set; }

        public string tooltip { get; set; }
    }
}
