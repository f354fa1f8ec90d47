// Stand-in for UnityEngine.GUISkin (Unity engine, not available here).
namespace UnityEngine
{
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };

        internal GUIStyle Find(string styleName)
        {
            foreach (GUIStyle s in new[] { label, box, button, textField })
            {
                if (string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }
    }
}
