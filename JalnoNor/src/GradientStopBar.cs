using System;
using UnityEngine;
using UnityEngine.UIElements;

/// The gradient's ramp editor: a strip with draggable color markers. Click the
/// strip to add a marker there, drag a marker to move it, and right-click a
/// middle marker to remove it (the ends are fixed).
///
/// Reusable: bind `manager`, then Refresh() redraws the markers from the ramp.
///
/// The press point is remembered, and a press that never moves is not a drag.
public class GradientStopBar : VisualElement
{
    public GradientManager manager;

    /// The inspector's color editor listens here: select a stop, describe it.
    public event Action<int> stopSelected;

    /// <summary>
    /// Index of the marker being dragged, or -1 while idle.
    /// </summary>
    public int dragStop = -1;
    /// Whether the current drag actually moved the marker. A press with no move
    /// releases without committing.
    public bool dragMoved;

    /// <summary>
    /// Local x at press time; OnMove only starts a drag once the pointer is 2px or more away from
    /// it.
    /// </summary>
    float pressX;

    /// A marker's on-screen width in px.
    public const float MarkerWidth = 10f;

    public GradientStopBar()
    {
        AddToClassList("gradient-stop-bar");
        tooltip = "Click the strip to add a color. Drag a marker to move it. Right-click a middle marker to remove it.";

        RegisterCallback<PointerDownEvent>(OnDown);
        RegisterCallback<PointerMoveEvent>(OnMove);
        RegisterCallback<PointerUpEvent>(OnUp);
        // Losing capture, for example when another element steals it, still ends the drag and
        // commits any move made.
        RegisterCallback<PointerCaptureOutEvent>((PointerCaptureOutEvent e) => EndDrag(true));
    }

    /// Redraw the markers from the manager's ramp.
    public void Refresh()
    {
        Clear();
        if (manager == null || manager.ramp == null) return;

        GradientRamp ramp = manager.ramp;
        int n = ramp.Count;
        for (int i = 0; i < n; i++)
        {
            var dot = new VisualElement();
            dot.AddToClassList("gradient-stop");
            // Markers are rebuilt from scratch on each Refresh, so the selected look is set here
            // rather than toggled later.
            if (i == manager.selectedStop) dot.AddToClassList("gradient-stop-on");
            // Markers ignore picking, so every press reaches the bar and HitStop decides which
            // marker it meant.
            dot.pickingMode = PickingMode.Ignore;
            // Left is a percentage so markers track the bar's width without relayout code.
            dot.style.left = Length.Percent(ramp.stopPositions[i] * 100f);
            dot.style.backgroundColor = ramp.stopColors[i];
            Add(dot);
        }
    }

    /// The marker under a local x, or -1, within 8px of the marker. Exact
    /// distance ties belong to the selected stop.
    int HitStop(float x)
    {
        if (manager == null || manager.ramp == null) return -1;
        // Width is floored at 1 so positions stay finite before layout has run.
        float w = Mathf.Max(1f, contentRect.width);
        GradientRamp ramp = manager.ramp;
        int best = -1;
        float bestDist = 8f;
        for (int i = 0; i < ramp.Count; i++)
        {
            float dist = Mathf.Abs(ramp.stopPositions[i] * w - x);
            // Only strictly nearer stops replace the best so far, so among equal distances the
            // lower index wins unless the selected stop ties.
            if (dist < bestDist || (Mathf.Approximately(dist, bestDist) && i == manager.selectedStop))
            {
                bestDist = dist;
                best = i;
            }
        }
        // The selected stop wins whenever it is within reach too.
        if (best >= 0 && manager.selectedStop >= 0 && manager.selectedStop < ramp.Count
            && Mathf.Abs(ramp.stopPositions[manager.selectedStop] * w - x) <= 8f)
            best = manager.selectedStop;
        return best;
    }

    float ToT(float x) => Mathf.Clamp01(x / Mathf.Max(1f, contentRect.width));

    void OnDown(PointerDownEvent e)
    {
        if (manager == null) return;
        float x = e.localPosition.x;
        int hit = HitStop(x);

        if (e.button == 1)
        {
            // The end stops are never removed; a right-click on them, or on empty strip, is still
            // consumed.
            if (hit > 0 && hit < manager.StopCount - 1)
            {
                manager.RemoveStop(hit);
                stopSelected?.Invoke(manager.selectedStop);
            }
            e.StopPropagation();
            return;
        }
        if (e.button != 0) return;

        if (hit < 0)
        {
            // A press on empty strip adds a stop there. A negative result means nothing was added,
            // and no selection event or drag follows.
            hit = manager.AddStop(ToT(x));
            if (hit < 0)
            {
                e.StopPropagation();
                return;
            }
        }
        else
        {
            manager.SelectStop(hit);
        }
        stopSelected?.Invoke(manager.selectedStop);

        // Only the middle stops drag; the ends are fixed in position.
        if (hit > 0 && hit < manager.StopCount - 1)
        {
            dragStop = hit;
            dragMoved = false;
            pressX = x;
            this.CapturePointer(e.pointerId);
        }
        e.StopPropagation();
    }

    void OnMove(PointerMoveEvent e)
    {
        if (dragStop < 0 || manager == null) return;
        if (!dragMoved && Mathf.Abs(e.localPosition.x - pressX) < 2f) return; // never commit on down
        dragMoved = true;
        // Uncommitted while dragging.
        dragStop = manager.MoveStop(dragStop, ToT(e.localPosition.x), false);
        e.StopPropagation();
    }

    void OnUp(PointerUpEvent e)
    {
        if (dragStop < 0) return;
        if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
        EndDrag(true);
        e.StopPropagation();
    }

    /// Finish the drag, committing the marker's position once. A press with no
    /// actual move commits nothing.
    void EndDrag(bool persist)
    {
        if (dragStop < 0) return;
        int stop = dragStop;
        // Cleared before committing, so a capture-out event raised during the commit returns early
        // instead of committing twice.
        dragStop = -1;
        if (dragMoved && manager != null && stop > 0 && stop < manager.StopCount - 1)
            manager.MoveStop(stop, manager.ramp.stopPositions[stop], persist);
        dragMoved = false;
    }
}
