// Stand-in for UnityEngine.GUILayoutUtility (Unity engine, not available here). IMGUI is never laid out: a rect is
// the size asked for, at the origin.
namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height)
        {
            return new Rect(0f, 0f, width, height);
        }

        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            return new Rect(0f, 0f, width, height);
        }
    }
}
