/*
 * Places, moves and deletes viewport guides through a transparent element laid over the viewport.
 * Initialize fills in missing references, adds the element and wires its pointer callbacks.
 * SetActive makes the element ignore or receive the pointer, so the handlers fire only while the
 * tool is on. A left press grabs the nearest guide or adds one, captures the pointer and moves the
 * guide on each move; a release outside 0..1 deletes it. Positions are fractions of the element's
 * content size.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Guides tool. While active, a press on the viewport grabs the guide under the pointer (within
/// grabPixels) or starts a new one - horizontal unless the option bar says vertical, Shift picks the
/// other - and dragging moves it. Dropping a guide outside the viewport, or right-clicking it,
/// removes it.
/// </summary>
public class GuidesController : MonoBehaviour
{
    public GuidesStore store;
    public GuidesOverlay overlay;
    public GuidesOptionBar optionBar;
    public StatusBarController statusBar;

    public bool guidesActive;
    public bool newHorizontal = true;
    public float grabPixels = 6f;

    VisualElement capture;
    /// <summary>
    /// Non-null only between a left press and its release.
    /// </summary>
    GuideData dragging;

    public void Initialize(UIDocument doc)
    {
        if (store == null) store = FindObjectOfType<GuidesStore>(true);
        if (overlay == null) overlay = FindObjectOfType<GuidesOverlay>(true);
        if (optionBar == null) optionBar = FindObjectOfType<GuidesOptionBar>(true);
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
        // Starts out ignoring the pointer until SetActive(true).
        capture = new VisualElement { name = "guides-capture", pickingMode = PickingMode.Ignore };
        capture.style.position = Position.Absolute;
        capture.style.left = 0;
        capture.style.top = 0;
        capture.style.right = 0;
        capture.style.bottom = 0;
        capture.RegisterCallback<PointerDownEvent>(OnDown);
        capture.RegisterCallback<PointerMoveEvent>(OnMove);
        capture.RegisterCallback<PointerUpEvent>(OnUp);
        host.Add(capture);
        if (optionBar != null) optionBar.Initialize(doc, this);
    }

    public void SetActive(bool on)
    {
        guidesActive = on;
        if (capture != null) capture.pickingMode = on ? PickingMode.Position : PickingMode.Ignore;
        if (optionBar != null) optionBar.SetShown(on);
        // Switching off mid-drag drops the drag and its highlight; the guide stays where it was
        // last moved.
        if (!on) EndDrag();
        else Say("Guides: drag on the view to place a guide (Shift for the other direction); drag one off the view to remove it.");
    }

    public void ClearAll()
    {
        if (store != null) store.Clear();
        Say("Guides: all removed.");
    }

    void OnDown(PointerDownEvent e)
    {
        if (!guidesActive || store == null) return;
        Vector2 f = Fraction(e.localPosition);
        GuideData hit = Nearest(e.localPosition);
        // A right click removes the guide under the pointer, if any, and never starts a drag.
        if (e.button == 1)
        {
            if (hit != null) store.Remove(hit);
            e.StopPropagation();
            return;
        }
        // Other buttons pass through without being stopped.
        if (e.button != 0) return;
        // Editing brings hidden guides back into view.
        store.SetVisible(true);
        bool horizontal = e.shiftKey ? !newHorizontal : newHorizontal;
        // An existing guide wins over adding one. A new guide starts at the press; a press at y =
        // 150 in a view 600 high adds a horizontal guide at 0.25.
        dragging = hit ?? store.Add(horizontal, horizontal ? f.y : f.x);
        if (overlay != null) overlay.Highlight(dragging);
        // Capturing the pointer keeps move and up events coming even when the pointer leaves the
        // view, which the drop-off removal relies on.
        capture.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    void OnMove(PointerMoveEvent e)
    {
        if (dragging == null || store == null) return;
        Vector2 f = Fraction(e.localPosition);
        // Values outside 0..1 are passed through while dragging; the removal check only happens on
        // release.
        store.Move(dragging, dragging.horizontal ? f.y : f.x);
    }

    void OnUp(PointerUpEvent e)
    {
        if (dragging == null) return;
        Vector2 f = Fraction(e.localPosition);
        float v = dragging.horizontal ? f.y : f.x;
        // For example, releasing 20 pixels above the top gives a negative fraction, so the guide
        // is removed.
        if (v < 0f || v > 1f)
        {
            store.Remove(dragging);
            Say("Guides: guide removed.");
        }
        if (capture.HasPointerCapture(e.pointerId)) capture.ReleasePointer(e.pointerId);
        EndDrag();
    }

    void EndDrag()
    {
        dragging = null;
        if (overlay != null) overlay.Highlight(null);
    }

    Vector2 Fraction(Vector2 local)
    {
        Rect r = capture.contentRect;
        // A zero-size element maps every point to 0 instead of dividing by zero.
        return new Vector2(r.width > 0f ? local.x / r.width : 0f, r.height > 0f ? local.y / r.height : 0f);
    }

    GuideData Nearest(Vector2 local)
    {
        // Hidden guides can't be grabbed, so a press then adds a new guide.
        if (store == null || !store.visible) return null;
        Rect r = capture.contentRect;
        GuideData best = null;
        // Starting at grabPixels limits grabbing to that radius; with <=, a later guide wins a
        // tie. With height 600, a guide at 0.5 sits at 300 px, and a press at y = 304 (d = 4)
        // grabs it.
        float bestDist = grabPixels;
        for (int i = 0; i < store.guides.Count; i++)
        {
            GuideData g = store.guides[i];
            float d = g.horizontal ? Mathf.Abs(local.y - g.position * r.height) : Mathf.Abs(local.x - g.position * r.width);
            if (d <= bestDist) { bestDist = d; best = g; }
        }
        return best;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
