// The 3D move / turn / size gizmo for the Multiverse reference mesh, and the pointer-angle rule it shares with the part gizmo.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Moves, turns and sizes the loaded reference mesh by hand after <see cref="ReferenceFit"/> has put it
/// over the model. Armed from the Reference Mesh section's gizmo button, it draws arrows, rings or a size
/// box (<see cref="ReferenceGizmoGeometry"/>) about the reference's centre, claims presses on them from
/// the orbit camera and keeps paint off while it is out. A drag slides the reference along a world axis,
/// turns it about one around its centre, or sizes it evenly about its centre; Shift snaps.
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

    public bool armed;
    public ReferenceGizmoGeometry.Mode mode;
    public ReferenceGizmoGeometry.HandleId hovered = ReferenceGizmoGeometry.HandleId.None;
    public ReferenceGizmoGeometry.HandleId grabbed = ReferenceGizmoGeometry.HandleId.None;

    /// <summary>The gizmo as built this frame.</summary>
    public ReferenceGizmoGeometry.Frame frame;

    public float grabRadiusPanel = 13f;
    public float snapTurnDegrees = 15f;
    public float snapSizeStep = 0.1f;

    /// <summary>What the last drag changed, shown in the option bar's readout.</summary>
    public Vector3 lastMoveDelta;
    public float lastTurnDegrees;
    public float lastSizeRatio = 1f;

    Transform dragTarget;
    Vector2 pressPanel;
    Vector3 startPos, startScale, startCenter;
    Quaternion startRot;
    float startGrabDistance, startGrabAngle, moveSnapUnits;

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

    /// <summary>The reference's root, or null while none is loaded.</summary>
    public Transform Target()
    {
        return loader != null && loader.reference != null ? loader.reference.transform : null;
    }

    /// <summary>The gizmo button: arms the gizmo, or puts it away.</summary>
    public void Toggle()
    {
        if (armed) Disarm();
        else Arm();
    }

    public bool Arm()
    {
        if (Target() == null)
        {
            Say("Load a reference mesh first (File > Open Reference Mesh).");
            return false;
        }
        armed = true;
        grabbed = hovered = ReferenceGizmoGeometry.HandleId.None;
        if (ghost != null) ghost.SetVisible(true);
        if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
        if (paintInputBlocker != null) paintInputBlocker.referenceGizmoActive = true;
        if (optionBar != null) optionBar.SetOpen(true);
        if (panel != null) panel.RefreshGizmoButton();
        Say("Reference: drag an arrow to move it, a ring to turn it, the box to size it. Shift snaps.");
        return true;
    }

    public void Disarm()
    {
        if (grabbed != ReferenceGizmoGeometry.HandleId.None) CommitDrag();
        armed = false;
        frame = null;
        hovered = ReferenceGizmoGeometry.HandleId.None;
        if (orbitCamera != null) orbitCamera.RemoveHandleClaim(ClaimsPress);
        if (paintInputBlocker != null) paintInputBlocker.referenceGizmoActive = false;
        if (optionBar != null) optionBar.SetOpen(false);
        if (overlay != null) overlay.Repaint();
        if (panel != null) panel.RefreshGizmoButton();
    }

    /// <summary>The option bar's Move / Turn / Size switch; a held handle is committed first.</summary>
    public void SetMode(ReferenceGizmoGeometry.Mode m)
    {
        if (grabbed != ReferenceGizmoGeometry.HandleId.None) CommitDrag();
        mode = m;
        if (optionBar != null) optionBar.Refresh();
    }

    /// <summary>The option bar's Fit button: back over the model, as on loading.</summary>
    public void Refit()
    {
        if (fit == null || !fit.Fit()) { Say("Nothing to fit: load a model and a reference mesh."); return; }
        lastMoveDelta = Vector3.zero;
        lastTurnDegrees = 0f;
        lastSizeRatio = 1f;
        if (optionBar != null) optionBar.Refresh();
        Say("Reference fitted over the model.");
    }

    /// <summary>OrbitCamera asks this; true keeps a press on a handle from starting an orbit.</summary>
    public bool ClaimsPress(Vector2 screen)
    {
        if (!armed || frame == null || !frame.valid || uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel p = uiDocument.rootVisualElement.panel;
        if (p == null) return false;
        Vector2 panelPos = ToPanel(screen);
        if (p.Pick(panelPos) != null) return false;
        return ReferenceGizmoGeometry.Pick(frame, mode, panelPos, grabRadiusPanel) != ReferenceGizmoGeometry.HandleId.None;
    }

    void Update()
    {
        if (!armed) return;
        Transform target = Target();
        if (target == null)
        {
            Disarm();
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        Vector3 center;
        frame = null;
        // While a handle is held the frame follows the drag, so the handles and the drag agree.
        if (grabbed != ReferenceGizmoGeometry.HandleId.None)
            frame = ReferenceGizmoGeometry.Build(startCenter + (mode == ReferenceGizmoGeometry.Mode.Move ? lastMoveDelta : Vector3.zero), viewCamera, mode, ToPanel);
        else if (PartTransformController.TryPieceCenter(target, out center)) frame = ReferenceGizmoGeometry.Build(center, viewCamera, mode, ToPanel);

        if (PointerInput.HasDevice() && uiDocument != null && uiDocument.rootVisualElement != null && uiDocument.rootVisualElement.panel != null)
        {
            Vector2 pointer = ToPanel(PointerInput.Position());
            if (grabbed == ReferenceGizmoGeometry.HandleId.None)
            {
                bool overUI = uiDocument.rootVisualElement.panel.Pick(pointer) != null;
                hovered = overUI || frame == null || !frame.valid ? ReferenceGizmoGeometry.HandleId.None
                        : ReferenceGizmoGeometry.Pick(frame, mode, pointer, grabRadiusPanel);
                if (PointerInput.WasPressedThisFrame() && hovered != ReferenceGizmoGeometry.HandleId.None && !PointerInput.NavModifierHeld())
                    BeginDrag(hovered, pointer);
            }
            else if (!PointerInput.IsPressed() || PointerInput.WasReleasedThisFrame()) CommitDrag();
            else DragTo(pointer, PointerInput.ShiftHeld());
        }
        if (overlay != null) overlay.Repaint();
    }

    /// <summary>Takes hold of a handle at a panel point of the current frame.</summary>
    public bool BeginDrag(ReferenceGizmoGeometry.HandleId handle, Vector2 pointerPanel)
    {
        Transform target = Target();
        if (target == null || frame == null || !frame.valid || handle == ReferenceGizmoGeometry.HandleId.None) return false;
        grabbed = handle;
        dragTarget = target;
        pressPanel = pointerPanel;
        startPos = target.position;
        startRot = target.rotation;
        startScale = target.localScale;
        startCenter = frame.originWorld;
        startGrabDistance = Mathf.Max(Vector2.Distance(pointerPanel, frame.originPanel), 1f);
        startGrabAngle = AngleAround(frame.originPanel, pointerPanel);
        // Move snaps every 5% of the reference's height.
        Bounds b;
        moveSnapUnits = ModelPlacement.TryRendererBounds(target.gameObject, out b) ? Mathf.Max(b.size.y * 0.05f, 0.0001f) : 0.1f;
        lastMoveDelta = Vector3.zero;
        lastTurnDegrees = 0f;
        lastSizeRatio = 1f;
        return true;
    }

    /// <summary>Follows the held handle to a panel point, always measured from the press.</summary>
    public void DragTo(Vector2 pointerPanel, bool snap)
    {
        if (dragTarget == null || frame == null || !frame.valid) return;
        int axis = (int)grabbed;
        if (mode == ReferenceGizmoGeometry.Mode.Move && axis >= 0 && axis <= 2)
        {
            Vector2 along = frame.arrowTip[axis] - frame.originPanel;
            if (along.sqrMagnitude < 0.0001f) return;
            float units = Vector2.Dot(pointerPanel - pressPanel, along.normalized) / Mathf.Max(frame.panelPerWorld, 0.0001f);
            if (snap) units = Mathf.Round(units / moveSnapUnits) * moveSnapUnits;
            lastMoveDelta = ReferenceGizmoGeometry.Axis(axis) * units;
            dragTarget.position = startPos + lastMoveDelta;
        }
        else if (mode == ReferenceGizmoGeometry.Mode.Turn && axis >= 0 && axis <= 2)
        {
            Vector3 worldAxis = ReferenceGizmoGeometry.Axis(axis);
            float sign = viewCamera != null && Vector3.Dot(viewCamera.transform.forward, worldAxis) < 0f ? -1f : 1f;
            float degrees = Mathf.DeltaAngle(startGrabAngle, AngleAround(frame.originPanel, pointerPanel)) * sign;
            if (snap) degrees = Mathf.Round(degrees / snapTurnDegrees) * snapTurnDegrees;
            Quaternion turn = Quaternion.AngleAxis(degrees, worldAxis);
            dragTarget.rotation = turn * startRot;
            dragTarget.position = startCenter + turn * (startPos - startCenter);
            lastTurnDegrees = degrees;
        }
        else if (mode == ReferenceGizmoGeometry.Mode.Size)
        {
            float ratio = Mathf.Max(Vector2.Distance(pointerPanel, frame.originPanel), 1f) / startGrabDistance;
            if (snap) ratio = Mathf.Max(snapSizeStep, Mathf.Round(ratio / snapSizeStep) * snapSizeStep);
            ratio = Mathf.Clamp(ratio, 0.01f, 100f);
            dragTarget.localScale = startScale * ratio;
            dragTarget.position = startCenter + (startPos - startCenter) * ratio;
            lastSizeRatio = ratio;
        }
        if (optionBar != null) optionBar.Refresh();
    }

    public void CommitDrag()
    {
        grabbed = ReferenceGizmoGeometry.HandleId.None;
        dragTarget = null;
        if (optionBar != null) optionBar.Refresh();
    }

    public string Readout()
    {
        if (mode == ReferenceGizmoGeometry.Mode.Move)
            return "Move  X " + lastMoveDelta.x.ToString("0.###") + "   Y " + lastMoveDelta.y.ToString("0.###") + "   Z " + lastMoveDelta.z.ToString("0.###");
        if (mode == ReferenceGizmoGeometry.Mode.Turn)
            return "Turn  " + lastTurnDegrees.ToString("0.#") + " deg";
        return "Size  x" + lastSizeRatio.ToString("0.###");
    }

    public Vector2 ToPanel(Vector2 screen)
    {
        IPanel p = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.panel : null;
        if (p == null) return screen;
        return RuntimePanelUtils.ScreenToPanel(p, new Vector2(screen.x, Screen.height - screen.y));
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
