// The project's transform-gizmo geometry: builds the screen-size move/turn/size handles in panel space and picks the one under the pointer.
using System;
using UnityEngine;

/// <summary>
/// Pure geometry for the reference and part gizmos. A frame keeps a constant on-screen size:
/// arrows of <see cref="ArmPanel"/> panel units along world X/Y/Z, rings of the same radius
/// around each axis, and a uniform-size box up and to the right of the origin.
/// </summary>
public static class ReferenceGizmoGeometry
{
    public enum Mode
    {
        Move,
        Turn,
        Size
    }

    /// <summary>0..2 match the axis indices.</summary>
    public enum HandleId
    {
        X = 0,
        Y = 1,
        Z = 2,
        Uniform = 3,
        None = -1
    }

    public const float ArmPanel = 90f;
    public const int RingSegments = 48;

    /// <summary>One built gizmo: panel-space points (panel y grows downward) and the world origin.</summary>
    public class Frame
    {
        public bool valid;
        public Vector3 originWorld;
        public float panelPerWorld;
        public Vector2 originPanel;
        public Vector2 sizeBoxPanel;
        public Vector2[] arrowTip = new Vector2[3];
        public bool[] arrowDegenerate = new bool[3];
        public Vector2[][] ringPoints = new Vector2[3][];
        public bool[][] ringPointBehind = new bool[3][];
    }

    public static Vector3 Axis(int index)
    {
        return index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
    }

    public static Color AxisColor(int index)
    {
        return index == 0 ? new Color(0.93f, 0.29f, 0.26f, 1f)
             : index == 1 ? new Color(0.45f, 0.82f, 0.28f, 1f)
             : new Color(0.27f, 0.55f, 0.96f, 1f);
    }

    /// <summary>Builds the frame about <paramref name="center"/>; invalid when the centre is behind the camera.</summary>
    public static Frame Build(Vector3 center, Camera cam, Mode mode, Func<Vector2, Vector2> screenToPanel)
    {
        Frame f = new Frame();
        f.originWorld = center;
        if (cam == null || screenToPanel == null) return f;
        Vector3 sc = cam.WorldToScreenPoint(center);
        if (sc.z <= cam.nearClipPlane) return f;
        f.originPanel = screenToPanel(sc);
        Vector2 unit = screenToPanel(cam.WorldToScreenPoint(center + cam.transform.right));
        f.panelPerWorld = Vector2.Distance(unit, f.originPanel);
        if (f.panelPerWorld < 1e-5f) return f;
        float worldLen = ArmPanel / f.panelPerWorld;
        Vector3 toCam = cam.transform.position - center;

        for (int i = 0; i < 3; i++)
        {
            Vector3 a = Axis(i);
            Vector3 tipWorld = center + a * worldLen;
            Vector3 ts = cam.WorldToScreenPoint(tipWorld);
            f.arrowTip[i] = ts.z > 0f ? screenToPanel(ts) : f.originPanel;
            f.arrowDegenerate[i] = Vector2.Distance(f.arrowTip[i], f.originPanel) < ArmPanel * 0.25f;

            Vector3 u = Axis((i + 1) % 3), v = Axis((i + 2) % 3);
            Vector2[] pts = new Vector2[RingSegments];
            bool[] behind = new bool[RingSegments];
            bool ok = true;
            for (int k = 0; k < RingSegments; k++)
            {
                float t = k * Mathf.PI * 2f / RingSegments;
                Vector3 offset = (u * Mathf.Cos(t) + v * Mathf.Sin(t)) * worldLen;
                Vector3 ps = cam.WorldToScreenPoint(center + offset);
                if (ps.z <= 0f) { ok = false; break; }
                pts[k] = screenToPanel(ps);
                behind[k] = Vector3.Dot(offset, toCam) < 0f;
            }
            f.ringPoints[i] = ok ? pts : null;
            f.ringPointBehind[i] = ok ? behind : null;
        }
        f.sizeBoxPanel = f.originPanel + new Vector2(ArmPanel * 0.7f, -ArmPanel * 0.7f);
        f.valid = true;
        return f;
    }

    /// <summary>The handle within <paramref name="radius"/> panel units of the pointer (nearest wins), or None.</summary>
    public static HandleId Pick(Frame f, Mode mode, Vector2 pointer, float radius)
    {
        if (f == null || !f.valid) return HandleId.None;
        if (mode == Mode.Size)
        {
            return Vector2.Distance(pointer, f.sizeBoxPanel) <= radius + 6f ? HandleId.Uniform : HandleId.None;
        }
        HandleId best = HandleId.None;
        float bestD = radius;
        for (int i = 0; i < 3; i++)
        {
            float d = float.MaxValue;
            if (mode == Mode.Move)
            {
                d = SegmentDistance(pointer, f.originPanel, f.arrowTip[i]);
            }
            else
            {
                Vector2[] pts = f.ringPoints[i];
                if (pts == null) continue;
                for (int k = 0; k < pts.Length; k++)
                    d = Mathf.Min(d, SegmentDistance(pointer, pts[k], pts[(k + 1) % pts.Length]));
            }
            if (d <= bestD)
            {
                bestD = d;
                best = (HandleId)i;
            }
        }
        return best;
    }

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        float t = len2 > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
        return Vector2.Distance(p, a + ab * t);
    }
}
