// Stand-in for UnityEngine.GUIContent (Unity engine, not available here).
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, Texture image) : this(text)
        {
            this.image = image;
        }

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }
}
