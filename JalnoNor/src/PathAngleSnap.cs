/*
 * Constrains a screen-space cursor in one of two ways and stores the result so a guide line can be
 * drawn afterwards. Constrain projects the cursor onto the nearest ray, at a multiple of
 * snapDegrees, from a world anchor's screen position. ConstrainDrag locks a drag to its horizontal
 * or vertical axis once the movement shows which one. Both clear locked on entry and set it, along
 * with anchorScreen and snappedAngle, only when they snap, and DrawGuide reads that state, so it
 * belongs after the constrain call it should reflect.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
/// <summary>
/// Snaps a path point to the nearest snapDegrees ray from its anchor, or a drag to
/// its horizontal or vertical axis, and draws the guide line for the snapped ray.
/// </summary>
public class PathAngleSnap : MonoBehaviour
{
    public bool snapEnabled = true;
    public float snapDegrees = 90f;
    public float dragDecidePixels = 5f;
    public float minPixels = 12f;
    public float guideAlpha = 0.35f;
    public float guideWidth = 1f;

    /// <summary>
    /// Cleared at the start of every constrain call and by Clear; DrawGuide draws nothing while it
    /// is false.
    /// </summary>
    public bool locked;
    public Vector2 anchorScreen;
    public Vector2 rawScreen;
    public Vector2 snappedScreen;
    public float rawAngle;
    public float snappedAngle;
    /// <summary>
    /// Constrain counts every snapping call, but ConstrainDrag counts only the call that decides
    /// the axis.
    /// </summary>
    public int snapsThisSession;

    public bool dragActive;
    /// <summary>
    /// -1 means no drag for dragKey and an undecided axis for dragAxis; otherwise 0 is horizontal
    /// and 1 is vertical.
    /// </summary>
    public int dragKey = -1;
    public int dragAxis = -1;
    public Vector2 dragOrigin;

    public static PathAngleSnap For(GameObject go)
    {
        if (go == null) return null;
        var s = go.GetComponent<PathAngleSnap>();
        if (s == null) s = go.AddComponent<PathAngleSnap>();
        return s;
    }

    public void Clear() { locked = false; }

    public Vector2 Constrain(Camera cam, Vector3 anchorWorld, Vector2 cursorScreen)
    {
        locked = false;
        rawScreen = cursorScreen;
        // A near-zero snapDegrees is rejected because it is the divisor when rounding the angle
        // below.
        if (!snapEnabled || snapDegrees <= 0.01f || cam == null) return cursorScreen;
        var a3 = cam.WorldToScreenPoint(anchorWorld);
        if (a3.z <= 0f) return cursorScreen;
        var anchor = new Vector2(a3.x, a3.y);
        var d = cursorScreen - anchor;
        // Close to the anchor the angle jumps with every pixel, so the cursor passes through
        // unlocked.
        if (d.magnitude < minPixels) return cursorScreen;
        float raw = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        // With raw 100 and snapDegrees 45: 100/45 is about 2.22, which rounds to 2, giving a 90
        // degree ray.
        float snapAngle = Mathf.Round(raw / snapDegrees) * snapDegrees;
        float rad = snapAngle * Mathf.Deg2Rad;
        var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
        // Clamped so the point never lands behind the anchor; with d (10,3) on the 0 degree ray
        // the result is anchor plus (10,0).
        float proj = Mathf.Max(0f, Vector2.Dot(d, dir));
        var snapped = anchor + dir * proj;
        locked = true;
        anchorScreen = anchor;
        rawAngle = raw;
        snappedAngle = snapAngle;
        snappedScreen = snapped;
        snapsThisSession++;
        return snapped;
    }

    public void EndDrag() { dragActive = false; dragKey = -1; dragAxis = -1; }

    public Vector2 ConstrainDrag(int key, Vector2 originScreen, Vector2 cursorScreen)
    {
        locked = false;
        rawScreen = cursorScreen;
        if (!snapEnabled) return cursorScreen;
        // A call with the same key keeps the first origin even if a different originScreen is
        // passed.
        if (!dragActive || dragKey != key)
        {
            dragActive = true; dragKey = key; dragOrigin = originScreen; dragAxis = -1;
        }
        var d = cursorScreen - dragOrigin;
        if (dragAxis < 0)
        {
            float dx = Mathf.Abs(d.x), dy = Mathf.Abs(d.y);
            // The axis stays undecided and the point stays at the origin until |dx| and |dy|
            // differ by dragDecidePixels; d (6,3) differs by 3 and holds, while d (9,2) differs by
            // 7 and picks horizontal.
            if (Mathf.Abs(dx - dy) < dragDecidePixels) return dragOrigin;
            dragAxis = dx > dy ? 0 : 1;
            snapsThisSession++;
        }
        var snapped = dragAxis == 0
            ? new Vector2(cursorScreen.x, dragOrigin.y)
            : new Vector2(dragOrigin.x, cursorScreen.y);
        locked = true;
        anchorScreen = dragOrigin;
        rawAngle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        snappedAngle = dragAxis == 0 ? 0f : 90f;
        snappedScreen = snapped;
        return snapped;
    }

    public static Vector2 ScreenOf(Camera cam, Vector3 world)
    {
        if (cam == null) return Vector2.zero;
        var v = cam.WorldToScreenPoint(world);
        return new Vector2(v.x, v.y);
    }

    /// <summary>Whether either Ctrl key is held.</summary>
    public static bool CtrlHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }

    public void DrawGuide(Painter2D p, VisualElement layer, Color accent)
    {
        if (!locked || p == null || layer == null || layer.panel == null) return;
        var s = RuntimePanelUtils.ScreenToPanel(layer.panel,
            new Vector2(anchorScreen.x, Screen.height - anchorScreen.y));
        var local = layer.WorldToLocal(s);
        float w = layer.resolvedStyle.width, h = layer.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 0f || h <= 0f) return;
        float rad = snappedAngle * Mathf.Deg2Rad;
        // Screen y grows upward and panel y downward, which is why the anchor's y is flipped above
        // and the direction's y is negated here.
        var dir = new Vector2(Mathf.Cos(rad), -Mathf.Sin(rad));
        // ±(w+h) is longer than the layer's diagonal, so after clipping the guide spans the whole
        // layer.
        float t0 = -(w + h), t1 = w + h;
        if (!ClipAxis(local.x, dir.x, 0f, w, ref t0, ref t1)) return;
        if (!ClipAxis(local.y, dir.y, 0f, h, ref t0, ref t1)) return;
        p.strokeColor = new Color(accent.r, accent.g, accent.b, guideAlpha);
        p.lineWidth = guideWidth;
        p.BeginPath();
        p.MoveTo(local + dir * t0);
        p.LineTo(local + dir * t1);
        p.Stroke();
    }

    /// <summary>
    /// Narrows [t0,t1] to the parameters where origin+dir*t lies within [lo,hi]; origin 10, dir 1,
    /// range 0..100 gives -10..90. A direction parallel to the axis keeps the whole range only if
    /// origin is already inside it.
    /// </summary>
    static bool ClipAxis(float origin, float dir, float lo, float hi, ref float t0, ref float t1)
    {
        if (Mathf.Abs(dir) < 1e-5f) return origin >= lo && origin <= hi;
        float a = (lo - origin) / dir, b = (hi - origin) / dir;
        if (a > b) { float tmp = a; a = b; b = tmp; }
        if (a > t0) t0 = a;
        if (b < t1) t1 = b;
        return t0 < t1;
    }
}
