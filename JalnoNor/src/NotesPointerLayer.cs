// The Notes tool's pointer layer that places and picks notes in the viewport.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Aims a note's green arrow at the model. A note window's arrow handle is pressed and let go over the
/// model: a ray from the view camera through the release point finds the spot, kept in the model's own
/// space (<see cref="NoteData.anchorLocal"/>) so the arrow stays on it when the model is moved or
/// rescaled, and the note is marked as having an aimed pointer. Let go off the model, the note loses its
/// arrow. A click-through surface under the note windows draws each open note's arrow to its spot.
/// </summary>
public class NotesPointerLayer : MonoBehaviour
{
    public NotesController controller;
    public Color arrowColor = new Color(0.32f, 0.86f, 0.38f, 1f);
    public float arrowWidth = 2.5f;

    private VisualElement surface;
    private NoteData aiming;
    private Vector2 aimPanel;

    public void Initialize(NotesController owner)
    {
        controller = owner;
        VisualElement host = owner != null ? owner.OverlayHost() : null;
        if (host == null || surface != null) return;
        surface = new VisualElement();
        surface.name = "notes-pointer-layer";
        surface.pickingMode = PickingMode.Ignore;
        surface.style.position = Position.Absolute;
        surface.style.left = surface.style.top = surface.style.right = surface.style.bottom = 0f;
        surface.generateVisualContent += Draw;
        // Under the note windows, so the arrows run behind them.
        host.Insert(0, surface);
    }

    /// <summary>Makes an element of a note's window the handle its arrow is dragged out by.</summary>
    public void AttachAimHandle(VisualElement handle, NoteData n)
    {
        handle.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.button != 0) return;
            aiming = n;
            aimPanel = e.position;
            handle.CapturePointer(e.pointerId);
            e.StopPropagation();
        });
        handle.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (aiming != n) return;
            aimPanel = e.position;
            if (surface != null) surface.MarkDirtyRepaint();
        });
        handle.RegisterCallback<PointerUpEvent>(e =>
        {
            if (aiming != n) return;
            aiming = null;
            if (handle.HasPointerCapture(e.pointerId)) handle.ReleasePointer(e.pointerId);
            AimAt(n, e.position);
            e.StopPropagation();
        });
    }

    /// <summary>Aims the note's arrow at the model under a panel point; false (and no arrow) when it misses.</summary>
    public bool AimAt(NoteData n, Vector2 panelPos)
    {
        if (n == null) return false;
        Transform root = controller != null ? controller.ModelRoot() : null;
        Camera cam = controller != null ? controller.ResolveCamera() : null;
        bool hitModel = false;
        if (root != null && cam != null)
        {
            float nearest = float.MaxValue;
            Ray ray = cam.ScreenPointToRay(PanelToScreen(panelPos));
            foreach (RaycastHit hit in Physics.RaycastAll(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            {
                if (hit.distance >= nearest || !hit.transform.IsChildOf(root)) continue;
                nearest = hit.distance;
                n.anchorLocal = root.InverseTransformPoint(hit.point);
                hitModel = true;
            }
        }
        n.hasPointer = hitModel;
        n.pointerAimed = hitModel;
        if (!hitModel) n.showMarker = false;
        if (controller != null && controller.store != null) controller.store.Changed();
        Refresh();
        return hitModel;
    }

    /// <summary>The anchor of an aimed note in the overlay's space; false when there is none or it is behind the view.</summary>
    public bool AnchorInOverlay(NoteData n, out Vector2 local)
    {
        local = Vector2.zero;
        Transform root = controller != null ? controller.ModelRoot() : null;
        Camera cam = controller != null ? controller.ResolveCamera() : null;
        VisualElement host = controller != null ? controller.OverlayHost() : null;
        if (n == null || !n.CanMinimizeToAnchor() || root == null || cam == null || host == null || host.panel == null) return false;
        Vector3 screen = cam.WorldToScreenPoint(root.TransformPoint(n.anchorLocal));
        if (screen.z <= 0f) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(host.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = host.WorldToLocal(panelPos);
        return true;
    }

    public void Refresh()
    {
        if (surface != null) surface.MarkDirtyRepaint();
    }

    private void LateUpdate()
    {
        // The camera or the model may have moved; arrows are redrawn while any is shown.
        if (surface == null || controller == null || controller.store == null || !controller.IsActive) return;
        foreach (NoteData n in controller.store.items)
        {
            if (n != null && !n.collapsed && n.hasPointer) { surface.MarkDirtyRepaint(); return; }
        }
    }

    private Vector2 PanelToScreen(Vector2 panelPos)
    {
        IPanel panel = surface != null ? surface.panel : null;
        Vector2 one = panel != null ? RuntimePanelUtils.ScreenToPanel(panel, Vector2.one) : Vector2.one;
        float scale = one.x > 1e-6f ? 1f / one.x : 1f;
        return new Vector2(panelPos.x * scale, Screen.height - panelPos.y * scale);
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (controller == null || controller.store == null) return;
        Painter2D p = ctx.painter2D;
        p.strokeColor = arrowColor;
        p.fillColor = arrowColor;
        p.lineWidth = arrowWidth;
        foreach (NoteData n in controller.store.items)
        {
            if (n == null || n.collapsed) continue;
            Vector2 from = new Vector2(n.windowX + n.windowW * 0.5f, n.windowY + n.windowH);
            Vector2 to;
            if (n == aiming) to = surface.WorldToLocal(aimPanel);
            else if (!AnchorInOverlay(n, out to)) continue;
            p.BeginPath();
            p.MoveTo(from);
            p.LineTo(to);
            p.Stroke();
            // The head: a small triangle on the spot.
            Vector2 dir = (to - from).sqrMagnitude > 1e-4f ? (to - from).normalized : Vector2.up;
            Vector2 side = new Vector2(-dir.y, dir.x) * 5f;
            p.BeginPath();
            p.MoveTo(to);
            p.LineTo(to - dir * 12f + side);
            p.LineTo(to - dir * 12f - side);
            p.ClosePath();
            p.Fill();
        }
    }
}
