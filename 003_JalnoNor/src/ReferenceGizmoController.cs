// The 3D move / turn / size gizmo for the Multiverse reference mesh, and the pointer-angle rule it shares with the part gizmo.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Callers so far wire its collaborators and use AngleAround; it carries no other members until one uses them.
/// </summary>
public class ReferenceGizmoController : MonoBehaviour
{
    public ReferenceFit fit;
    public ReferenceMeshLoader loader;
    public ReferenceMeshRenderer ghost;
    public ReferenceMeshPanel panel;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public StatusBarController statusBar;
    public UIDocument uiDocument;
    public ReferenceGizmoOverlay overlay;
    public ReferenceGizmoOptionBar optionBar;

    /// <summary>
    /// The pointer's angle around the gizmo origin in panel space, in degrees: 0 to the right, growing clockwise
    /// on screen (panel y grows downward), the way a positive turn about an axis pointing into the screen looks.
    /// A turn drag applies the change of this angle.
    /// </summary>
    public static float AngleAround(Vector2 originPanel, Vector2 pointerPanel)
    {
        Vector2 d = pointerPanel - originPanel;
        return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
    }
}
