// Stand-in for UnityEngine.GUILayout (Unity engine, not available here): nothing is laid out or drawn and no input reaches it, so controls return the values they were given.
namespace UnityEngine
{
    public class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption("width", width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption("height", height);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return false;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return false;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            return selected;
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }
}
