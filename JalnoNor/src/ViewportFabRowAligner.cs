using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Sets the bottom offset of the viewport's floating button rows from the
// orientation gizmo's cube, measured from the live layout and the gizmo's
// cube mesh. Re-aligns whenever the gizmo display's geometry changes.
public class ViewportFabRowAligner : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrientationGizmo gizmo;

    // Vertical distance between the bottom row and the upper row.
    public float rowStepPx = 38f;
    // Cube height as a fraction of the widget, used while the gizmo is
    // missing, not set up or has no usable ortho size.
    public float fallbackFaceFraction = 1.8f / 3.24f;
    public List<string> bottomRowNames = new List<string> { "camera-btn" };
    public List<string> upperRowNames = new List<string>
    {
        "lock-btn", "ortho-btn", "face-btn",
        "redo-btn", "undo-btn", "paste-btn", "reset-camera-btn",
    };

    public float bottomRowPx;
    public float upperRowPx;
    public bool aligned;

    private VisualElement root;
    private VisualElement gizmoDisplay;

    public event Action OnRowsMoved;

    // Bottom offset of the lowest row, as last aligned.
    public float ChipRowBottomPx { get { return bottomRowPx; } }

    public void Initialize()
    {
        if (uiDocument == null)
        {
            return;
        }
        root = uiDocument.rootVisualElement;
        if (root == null)
        {
            return;
        }
        gizmoDisplay = root.Q<VisualElement>("gizmo-display");
        if (gizmoDisplay == null)
        {
            return;
        }
        // Unregistering first keeps repeated Initialize calls from stacking duplicate handlers.
        gizmoDisplay.UnregisterCallback<GeometryChangedEvent>(OnGizmoGeometry);
        gizmoDisplay.RegisterCallback<GeometryChangedEvent>(OnGizmoGeometry);
        Align();
    }

    private void OnGizmoGeometry(GeometryChangedEvent evt)
    {
        Align();
    }

    // Repositions the two rows. Skips until both the gizmo and its panel have
    // a real layout height.
    public void Align()
    {
        if (root == null || gizmoDisplay == null)
        {
            return;
        }
        VisualElement panel = gizmoDisplay.parent;
        if (panel == null)
        {
            return;
        }

        float widgetH = gizmoDisplay.layout.height;
        // Layout reads NaN or near zero before the first layout pass; aligning then would place
        // the rows wrongly, so the next geometry change retries.
        if (widgetH <= 1f || float.IsNaN(widgetH))
        {
            return;
        }
        float panelH = panel.layout.height;
        if (panelH <= 1f || float.IsNaN(panelH))
        {
            return;
        }

        // Style bottom is measured from the parent's bottom edge, so this is
        // the widget's offset from it.
        float widgetBottom = panelH - gizmoDisplay.layout.yMax;

        float faceFraction = FaceFraction();
        // The space between the widget's bottom edge and the cube's bottom edge. With a 100px
        // widget and the default fraction of about 0.556, this is about 22px.
        float faceHalfHeight = widgetH * 0.5f * (1f - faceFraction);

        // The bottom row sits level with the cube's lower edge; the upper row sits one step above
        // it.
        bottomRowPx = widgetBottom + faceHalfHeight;
        upperRowPx = bottomRowPx + rowStepPx;

        ApplyBottom(bottomRowNames, bottomRowPx);
        ApplyBottom(upperRowNames, upperRowPx);

        // Listeners are told only after a complete alignment, never on the early returns above.
        aligned = true;
        if (OnRowsMoved != null)
        {
            OnRowsMoved.Invoke();
        }
    }

    // The cube's height as a fraction of the widget height: the mesh's local
    // half height over the gizmo camera's ortho size, clamped.
    public float FaceFraction()
    {
        if (gizmo == null || !gizmo.isSetUp)
        {
            // Both fallback and measured fractions are clamped to 0.05..1, so a bad inspector
            // value cannot push the rows outside the widget.
            return Mathf.Clamp(fallbackFaceFraction, 0.05f, 1f);
        }
        float ortho = gizmo.orthoSize;
        if (ortho <= 0.0001f)
        {
            return Mathf.Clamp(fallbackFaceFraction, 0.05f, 1f);
        }
        // Used when the cube has no mesh or a flat one, treating it as a unit cube.
        float localHalfHeight = 0.5f;
        if (gizmo.cubeObject != null)
        {
            MeshFilter mf = gizmo.cubeObject.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                float ey = mf.sharedMesh.bounds.extents.y;
                if (ey > 0.0001f)
                {
                    localHalfHeight = ey;
                }
            }
        }
        // Example: half height 0.5 over ortho size 0.9 gives about 0.556.
        return Mathf.Clamp(localHalfHeight / ortho, 0.05f, 1f);
    }

    // The gap between a parent's right edge and the named element's right edge.
    public bool TryGetRightOffset(string name, out float rightPx)
    {
        // Zero is returned with false whenever the root, the element, its parent or a real layout
        // is missing.
        rightPx = 0f;
        if (root == null)
        {
            return false;
        }
        VisualElement el = root.Q<VisualElement>(name);
        if (el == null || el.parent == null)
        {
            return false;
        }
        float panelW = el.parent.layout.width;
        if (panelW <= 1f || float.IsNaN(panelW))
        {
            return false;
        }
        float elRight = el.layout.xMax;
        if (float.IsNaN(elRight))
        {
            return false;
        }
        rightPx = panelW - elRight;
        return true;
    }

    private void ApplyBottom(List<string> names, float bottomPx)
    {
        if (names == null)
        {
            return;
        }
        for (int i = 0; i < names.Count; i++)
        {
            // Names with no matching element are skipped, so the lists may hold buttons that a
            // layout does not include.
            VisualElement el = root.Q<VisualElement>(names[i]);
            if (el == null)
            {
                continue;
            }
            el.style.bottom = bottomPx;
        }
    }
}
