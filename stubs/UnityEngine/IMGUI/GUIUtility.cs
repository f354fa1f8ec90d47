// Stand-in for UnityEngine.GUIUtility (Unity engine, not available here): the copy buffer is kept inside the process; no OS clipboard is reached.
namespace UnityEngine
{
    public class GUIUtility
    {
        static int nextControlId;

        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus, Rect position)
        {
            return ++nextControlId;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public enum FocusType
    {
        Native,
        Keyboard,
        Passive
    }
}
