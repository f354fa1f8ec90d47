// Stand-in for UnityEngine.GUIUtility and FocusType (Unity engine, not available here): control ids and hot/keyboard
// control are kept as state; the copy buffer is kept by the process.
namespace UnityEngine
{
    public static class GUIUtility
    {
        static int lastControlId;

        public static int hotControl { get; set; }

        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(FocusType focus)
        {
            return ++lastControlId;
        }

        public static int GetControlID(FocusType focus, Rect position)
        {
            return ++lastControlId;
        }

        public static int GetControlID(int hint, FocusType focus)
        {
            return ++lastControlId;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 toPivot = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = toPivot * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one) * back * GUI.matrix;
        }
    }

    public enum FocusType
    {
        Native = 0,
        Keyboard = 1,
        Passive = 2
    }
}
