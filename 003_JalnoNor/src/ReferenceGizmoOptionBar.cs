// The reference mesh gizmo's option bar.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Callers so far only wire its collaborators; it carries no other members until one uses them.</summary>
public class ReferenceGizmoOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public ReferenceGizmoController gizmo;
}
