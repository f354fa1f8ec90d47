// Stand-in for UnityEngine.Cursor, CursorMode and CursorLockMode (Unity engine, not available here): there is no pointer to show; the settings are kept.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        internal static Texture2D texture { get; private set; }

        internal static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }
}
