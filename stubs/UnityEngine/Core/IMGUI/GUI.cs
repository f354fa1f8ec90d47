// Stand-in for UnityEngine.GUI, the immediate-mode GUI (Unity engine, not available here): nothing is drawn and no input arrives,
// so controls return their current value and buttons are never pressed; its state (colors, matrix, skin) is kept.
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        /// <summary>
        /// No control here ever reports a change, so this flag moves only when code sets it, while
        /// in Unity a control sets it when the user edits its value.
        /// </summary>
        public static bool changed { get; set; }

        public static int depth { get; set; }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (currentSkin == null)
                {
                    currentSkin = ScriptableObject.CreateInstance<GUISkin>();
                }
                return currentSkin;
            }
            set { currentSkin = value; }
        }

        static string focusedControl = "";

        /// <summary>IMGUI controls are never drawn, so there is no control to carry the name.</summary>
        public static void SetNextControlName(string name)
        {
        }

        public static void FocusControl(string name)
        {
            // Any name is stored and later returned by GetNameOfFocusedControl, whether or not a
            // control carries it, while Unity moves focus only to a control given that name.
            focusedControl = name ?? "";
        }

        public static string GetNameOfFocusedControl()
        {
            return focusedControl;
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Label(Rect position, GUIContent content)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void Label(Rect position, Texture image)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static bool Button(Rect position, string text)
        {
            return false;
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return false;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            return value;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return value;
        }

        public static string TextField(Rect position, string text)
        {
            return text;
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            // The window function is never called and the rectangle comes back unchanged, while
            // Unity calls the function to draw the window's contents.
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            return clientRect;
        }

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }
}
