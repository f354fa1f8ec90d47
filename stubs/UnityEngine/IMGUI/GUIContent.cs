// Stand-in for UnityEngine.GUIContent (Unity engine, not available here).
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }
}
