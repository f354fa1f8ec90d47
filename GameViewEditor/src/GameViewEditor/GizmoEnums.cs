/*
 * Enumerations for a gizmo's coordinate space and its active tool.
 */
namespace GameViewEditor
{
    public enum GizmoSpace
    {
        Local = 0,
        World = 1,
    }

    public enum GizmoTool
    {
        None = 0,
        Move = 1,
        Rotate = 2,
        Scale = 3,
    }
}
