using UnityEngine;
using UnityEngine.UIElements;

/// <summary>A CW/CCW gizmo roll arrow as one self-painted element: an arc whose far end carries
/// a solid triangular arrowhead. Only the arc's ring band is clickable (ContainsPoint).</summary>
public class GizmoRollArrowElement : VisualElement
{
    public Vector2 center;
    public float radius = 52f;
    public float ringHalfWidth = 9f;
    public float startDeg = 12f;
    public float endDeg = 70f;
    public float lineWidth = 2.5f;
    public float headLength = 9f;
    public float headHalfWidth = 6f;
    public Color restColor = new Color(0.42f, 0.44f, 0.48f, 0.9f);
    public Color hoverColor = new Color(0.25f, 0.85f, 0.95f, 1f);
    public Color edgeColor = new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.9f);
    public bool hovered;

    public GizmoRollArrowElement()
    {
        pickingMode = PickingMode.Position;
        generateVisualContent += Draw;
        RegisterCallback<PointerEnterEvent>(e => { hovered = true; MarkDirtyRepaint(); });
        RegisterCallback<PointerLeaveEvent>(e => { hovered = false; MarkDirtyRepaint(); });
    }

    public Vector2 PointAt(float deg, float r)
    {
        float radians = deg * Mathf.Deg2Rad;
        // Y is subtracted because panel y grows downward, so positive degrees go up on screen.
        return new Vector2(center.x + r * Mathf.Cos(radians), center.y - r * Mathf.Sin(radians));
    }

    public override bool ContainsPoint(Vector2 localPoint)
    {
        Vector2 offset = localPoint - center;
        float dist = offset.magnitude;
        // Only the ring band radius +- ringHalfWidth is clickable; with defaults 43 to 61 px from
        // the center.
        if (dist < radius - ringHalfWidth || dist > radius + ringHalfWidth)
        {
            return false;
        }
        float angle = Mathf.Atan2(-offset.y, offset.x) * Mathf.Rad2Deg;   // screen y grows downward
        // The 6-degree slack on each side lets clicks slightly past the arc ends, such as on the
        // head, still hit.
        float lo = Mathf.Min(startDeg, endDeg) - 6f;
        float hi = Mathf.Max(startDeg, endDeg) + 6f;
        return angle >= lo && angle <= hi;
    }

    void Draw(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        Color c = hovered ? hoverColor : restColor;
        // step is the arc's direction sign, so the same drawing works for the CW arrow, whose
        // angles go negative.
        float step = endDeg >= startDeg ? 1f : -1f;
        // Arc stops under the head, so the join shows no seam.
        float arrowDeg = headLength / Mathf.Max(1f, radius) * Mathf.Rad2Deg;
        // The arc runs 60% of the way into the head, so the head covers its end.
        float arcEnd = endDeg - step * arrowDeg * 0.6f;

        // The wider dark stroke first, then the colored stroke on top, gives the arc an outline.
        StrokeArc(p, arcEnd, lineWidth + 2.5f, edgeColor);        // darker outline along the band
        Vector2 tip = PointAt(endDeg, radius);
        float rootDeg = endDeg - step * arrowDeg;
        Vector2 root = PointAt(rootDeg, radius);
        // Radial direction at the head root, so the head's base is perpendicular to the arc.
        Vector2 outward = (root - center).normalized;
        Vector2 headA = root + outward * headHalfWidth;
        Vector2 headB = root - outward * headHalfWidth;

        // Head with darker border drawn first (under), lighter fill on top.
        p.lineJoin = LineJoin.Round;
        p.strokeColor = edgeColor;
        p.lineWidth = 2.5f;
        p.BeginPath(); p.MoveTo(tip); p.LineTo(headA); p.LineTo(headB); p.ClosePath(); p.Stroke();
        StrokeArc(p, arcEnd, lineWidth, c);
        p.fillColor = c;
        p.BeginPath(); p.MoveTo(tip); p.LineTo(headA); p.LineTo(headB); p.ClosePath(); p.Fill();
    }

    void StrokeArc(Painter2D p, float toDeg, float width, Color c)
    {
        p.strokeColor = c;
        p.lineWidth = width;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;
        p.BeginPath();
        p.MoveTo(PointAt(startDeg, radius));
        // 18 segments; at the default 58-degree span that is about 3 degrees each.
        const int steps = 18;
        for (int i = 1; i <= steps; i++)
        {
            p.LineTo(PointAt(Mathf.Lerp(startDeg, toDeg, i / (float)steps), radius));
        }
        p.Stroke();
    }
}

/// <summary>The CW/CCW roll arrows: one 45-degree step per click, taking the view roll to the
/// next multiple of the step in the chosen direction. The arrows are placed around the gizmo
/// display and shown or hidden with it.</summary>
public class GizmoRollArrows : MonoBehaviour
{
    public OrbitCamera orbitCamera;

    [Tooltip("Step size; roll lands on multiples of this (45 -> 0/45/90/...).")]
    public float stepDegrees = 45f;
    [Tooltip("Seconds per click, from wherever the roll is at the moment of the click.")]
    public float duration = 0.2f;
    public float margin = 12f;
    public float radius = 52f;

    public CameraRollController cameraRoll;
    public CameraRollSnapController rollSnap;

    public VisualElement display;
    public GizmoRollArrowElement ccwArrow;
    public GizmoRollArrowElement cwArrow;
    public bool rolling;
    public float rollFrom;
    public float rollTo;
    public float rollNow;
    public float elapsed;
    public Rect lastLayout;

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null)
        {
            return;
        }
        // The arrows are inserted as siblings of this element, so a missing element or parent
        // means no arrows.
        display = uiDoc.rootVisualElement.Q<VisualElement>("gizmo-display");
        if (display == null || display.parent == null)
        {
            Debug.LogWarning("[GizmoRollArrows] 'gizmo-display' not found; no roll arrows.");
            return;
        }

        // CCW sits at the top (12 to 70 degrees) and CW mirrored at the bottom (-12 to -70).
        ccwArrow = MakeArrow("gizmo-roll-ccw", 12f, 70f,
            "Roll the view 45 degrees counter-clockwise");
        cwArrow = MakeArrow("gizmo-roll-cw", -12f, -70f,
            "Roll the view 45 degrees clockwise");
        // CCW rolls with -1 and CW with +1; StopPropagation keeps the click from also reaching the
        // gizmo below.
        ccwArrow.RegisterCallback<PointerDownEvent>(e => { Roll(-1); e.StopPropagation(); });
        cwArrow.RegisterCallback<PointerDownEvent>(e => { Roll(+1); e.StopPropagation(); });

        VisualElement host = display.parent;
        // Both inserts use the same index, so ccw ends up first and both sit directly after the
        // display, drawn above it.
        int at = host.IndexOf(display) + 1;
        host.Insert(at, cwArrow);
        host.Insert(at, ccwArrow);

        // A negative size never equals a real layout, so the first Follow always places the
        // arrows.
        lastLayout = new Rect(0f, 0f, -1f, -1f);   // force first placement
    }

    GizmoRollArrowElement MakeArrow(string name, float fromDeg, float toDeg, string tip)
    {
        return new GizmoRollArrowElement
        {
            name = name,
            tooltip = tip,
            startDeg = fromDeg,
            endDeg = toDeg,
            radius = radius,
            style = { position = Position.Absolute }
        };
    }

    void Update()
    {
        Follow();
        Advance();
    }

    public void Follow()
    {
        if (display == null || ccwArrow == null)
        {
            return;
        }
        // Mirrors the display's visibility; the write is done only on change to avoid restyling
        // every frame.
        DisplayStyle shown = (display.resolvedStyle.display == DisplayStyle.Flex
                              && display.resolvedStyle.visibility == Visibility.Visible)
            ? DisplayStyle.Flex : DisplayStyle.None;
        if (ccwArrow.style.display != shown)
        {
            ccwArrow.style.display = shown;
            cwArrow.style.display = shown;
        }
        Rect layout = display.layout;
        // Width 0 means layout has not been resolved yet; unchanged layout skips the restyle.
        if (layout.width <= 0f || layout == lastLayout)
        {
            return;
        }
        lastLayout = layout;
        Place(ccwArrow, layout);
        Place(cwArrow, layout);
    }

    /// <summary>
    /// Turn the view one 45-degree step in the given direction (sign +1/-1), from wherever
    /// the roll is right now. Re-clicking mid-arrival adds one more step and uses the CURRENT
    /// shown roll as the new start, so no step is lost or double-applied.
    /// </summary>
    public void Roll(int dir)
    {
        if (orbitCamera == null)
        {
            return;
        }
        if (cameraRoll == null)
        {
            cameraRoll = FindObjectOfType<CameraRollController>();
        }
        if (rollSnap == null)
        {
            rollSnap = FindObjectOfType<CameraRollSnapController>();
        }
        // The step buttons take over from every other roll animation.
        if (cameraRoll != null)
        {
            cameraRoll.CancelRoll();
        }
        if (rollSnap != null)
        {
            rollSnap.Cancel();
        }
        orbitCamera.StopRollAnimation();
        // Roll sign for "clockwise on the screen", taken from the snap controller when present,
        // else from the roll controller.
        float cwSign;
        if (rollSnap != null)
        {
            cwSign = rollSnap.Sign(dir);
        }
        else if (cameraRoll != null)
        {
            // Only the sign of the calibrated value is used, normalized to +1 or -1.
            cwSign = cameraRoll.CameraSign(dir) >= 0f ? 1f : -1f;
        }
        else
        {
            cwSign = dir > 0 ? -1f : 1f;   // CW is -roll when no calibration exists
        }

        // Clamped to at least 1 degree, so a zero or negative step cannot divide by zero or
        // reverse.
        float step = Mathf.Max(1f, stepDegrees);
        // While a step is in flight, the start is the animated value and the pending target is the
        // unfinished goal.
        float now = rolling ? rollNow : orbitCamera.GetScreenRoll();
        float pending = rolling ? rollTo : now;
        float ratio = pending / step;
        float nearest = Mathf.Round(ratio) * step;
        float target;
        // Within 0.5 degrees of a multiple counts as on it, so the next step goes a full step
        // further; at 45, a roll of 90.3 to +1 goes to 135.
        if (Mathf.Abs(pending - nearest) <= 0.5f)
        {
            target = nearest + cwSign * step;       // pending step aligned: extend past it
        }
        else
        {
            // Between multiples it rounds to the next one in the roll direction: at 45, a roll of
            // 60 goes to 90 (+) or 45 (-).
            target = cwSign > 0f
                ? Mathf.Ceil(ratio) * step          // next multiple in the positive direction
                : Mathf.Floor(ratio) * step;        // next multiple in the negative direction
        }

        rollFrom = now;
        rollTo = target;
        rollNow = now;
        elapsed = 0f;
        rolling = true;
    }

    /// <summary>Stops a running step.</summary>
    public void Cancel()
    {
        rolling = false;
    }

    void Advance()
    {
        if (!rolling || orbitCamera == null)
        {
            return;
        }
        // Unscaled time keeps the step running when the time scale is zero.
        elapsed += Time.unscaledDeltaTime;
        // A zero or negative duration finishes the step in one frame.
        float u = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
        rollNow = Mathf.Lerp(rollFrom, rollTo, Mathf.SmoothStep(0f, 1f, u));

        // Apply only the remaining difference to the live roll.
        float delta = Mathf.DeltaAngle(orbitCamera.GetScreenRoll(), rollNow);
        // A tiny delta is skipped to avoid applying noise every frame.
        if (Mathf.Abs(delta) > 0.0001f)
        {
            orbitCamera.ApplyRollDelta(delta);
        }
        if (u >= 1f)
        {
            rolling = false;
        }
    }

    void Place(GizmoRollArrowElement child, Rect r)
    {
        // Each arrow covers the display plus margin on every side, so the ring can extend past the
        // display edge.
        child.style.left = r.x - margin;
        child.style.top = r.y - margin;
        child.style.width = r.width + 2f * margin;
        child.style.height = r.height + 2f * margin;
        // The arrow element owns its own hit test (ContainsPoint); the band sits
        // radius +- ringHalfWidth from the center.
        child.center = new Vector2(margin + r.width * 0.5f, margin + r.height * 0.5f);
        child.radius = radius;
        child.MarkDirtyRepaint();
    }
}
