using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Pure plane math for the 3-point picker: the triangle's centroid, its
/// normal, facing a target point, and leveling rotations.
/// </summary>
public static class PlaneFromPoints
{
    /// <summary>Triangle area below this fraction of its longest edge squared
    /// counts as "the points are in a line" - no plane.</summary>
    public const float MinAreaRatio = 1e-4f;

    /// <summary>Centroid of the picked triangle.</summary>
    public static Vector3 Centroid(Vector3 a, Vector3 b, Vector3 c)
    {
        return (a + b + c) / 3f;
    }

    /// <summary>
    /// Normal of the triangle a, b, c. False when the points are in
    /// a line (degenerate triangle) - the caller has to know that to skip the
    /// paint. Measured against the longest edge so the check means the same at
    /// any model scale.
    /// </summary>
    public static bool TryNormal(Vector3 a, Vector3 b, Vector3 c, out Vector3 normal)
    {
        Vector3 cross = Vector3.Cross(b - a, c - a);
        float longest = Mathf.Max((b - a).sqrMagnitude,
                                  Mathf.Max((c - a).sqrMagnitude, (c - b).sqrMagnitude));
        // The cross product's length is twice the triangle area, so it is compared with the
        // longest edge squared to stay scale-free; with edges of 10 the limit is 100 × 1e-4 =
        // 0.01. Coincident points give longest 0 and fail too.
        if (longest <= 0f || cross.magnitude < longest * MinAreaRatio)
        {
            // The false case still writes Vector3.up so the out value is always defined.
            normal = Vector3.up;
            return false;
        }
        normal = cross.normalized;
        return true;
    }

    /// <summary>
    /// The normal flipped, if needed, so it points toward toward from the
    /// plane at from.
    /// </summary>
    public static Vector3 FacingToward(Vector3 n, Vector3 from, Vector3 toward)
    {
        // A zero dot product, meaning toward lies in the plane, keeps n unchanged.
        return Vector3.Dot(n, toward - from) < 0f ? -n : n;
    }

    /// <summary>
    /// Rotation that turns worldUp to straight up. lineUpEdge also turns the
    /// result around the vertical so the edge lies along the X axis.
    /// </summary>
    public static Quaternion LevelRotation(Vector3 worldUp, Vector3 edge, bool lineUpEdge)
    {
        // FromToRotation takes a unit vector here; a zero worldUp gives no usable rotation.
        Quaternion rot = Quaternion.FromToRotation(worldUp.normalized, Vector3.up);
        if (!lineUpEdge) return rot;

        // The edge is measured after levelling, so the yaw is found in the levelled frame and then
        // applied on top of rot.
        Vector3 e = rot * edge;
        e.y = 0f;
        // An edge parallel to the up axis has no horizontal direction left to line up, so only the
        // levelling is returned.
        if (e.sqrMagnitude < 1e-12f) return rot;

        // Atan2(z, x) is the edge's angle from +X in the XZ plane; e.g. an edge along +Z gives
        // 90°.
        return Quaternion.AngleAxis(Mathf.Atan2(e.z, e.x) * Mathf.Rad2Deg, Vector3.up) * rot;
    }
}

/// <summary>
/// Viewport picker for a triangle: the shared collider read plus the
/// per-pick hit record. PickPointsOverlay draws the outline.
/// </summary>
public class ThreePointPick : MonoBehaviour
{
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;

    /// <summary>Let hidden submeshes be ignored, same as paint picking.</summary>
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>The outline drawer.</summary>
    public PickPointsOverlay overlay;

    /// <summary>
    /// Full compares with needed, so the triangle's close and the end of the band both follow this
    /// value.
    /// </summary>
    public int needed = 3;

    /// <summary>The raycast under the cursor right now (a preview, like paint).</summary>
    public bool hoverHit;
    public Vector3 hoverPoint;

    // Picked points, in order: world hit points, surface normals, and the
    // transforms they were hit on. Index i of each list belongs to pick i.
    public List<Vector3> points = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<Transform> parts = new List<Transform>();

    public int Count { get { return points.Count; } }
    public bool Full { get { return points.Count >= needed; } }

    /// <summary>Start a new triangle.</summary>
    public void Clear()
    {
        points.Clear();
        normals.Clear();
        parts.Clear();
        hoverHit = false;
        if (overlay != null) overlay.Hide();
    }

    /// <summary>Record one picked point.</summary>
    public void Add(Vector3 p, Vector3 n, Transform part)
    {
        points.Add(p);
        normals.Add(n);
        parts.Add(part);
    }

    /// <summary>Un-click the last pick.</summary>
    public bool RemoveLast()
    {
        if (points.Count == 0) return false;
        int last = points.Count - 1;
        points.RemoveAt(last);
        normals.RemoveAt(last);
        parts.RemoveAt(last);
        return true;
    }

    /// <summary>Mean of the picked points' normals, normalized. Straight up
    /// when they cancel out (or nothing is picked).</summary>
    public Vector3 AverageNormal()
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < normals.Count; i++) sum += normals[i];
        // Opposite normals can cancel to near zero; normalizing that would give a meaningless
        // direction.
        if (sum.sqrMagnitude <= 1e-12f) return Vector3.up;
        return sum.normalized;
    }

    /// <summary>Camera to raycast and project with.</summary>
    public Camera Cam()
    {
        // The camera found here is cached in viewCamera, so a later change to orbitCamera's camera
        // is not picked up.
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>Paint-blocking rules: nav gesture, painting
    /// suppressed, MagicArea, UI.</summary>
    public bool PointerBlocked(Vector2 screenPos)
    {
        if (orbitCamera != null)
        {
            if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
                return true;
            if (orbitCamera.IsInMagicArea(screenPos))
                return true;
        }
        return IsPointerOverUI(screenPos);
    }

    /// <summary>The shared collider read paint picking uses.</summary>
    public bool Raycast(Vector2 screenPos, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        Camera cam = Cam();
        if (cam == null) return false;

        Ray ray = cam.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();

        // With a visibility controller, hidden submeshes are skipped; without one every collider
        // in the mask can be hit.
        if (submeshVisibility != null)
            return submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit);
        return Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
    }

    /// <summary>
    /// Cursor preview: the hit under the cursor right now.
    /// Blocked = no hit, like every other screen-point tool.
    /// </summary>
    public void UpdateHover(Vector2 screenPos)
    {
        // Cleared first so a blocked or missed raycast never leaves a stale hover point in use.
        hoverHit = false;
        if (PointerBlocked(screenPos)) return;

        RaycastHit hit;
        if (!Raycast(screenPos, out hit)) return;

        hoverHit = true;
        hoverPoint = hit.point;
    }

    /// <summary>
    /// Draw the outline: the picked points, the finished triangle (once all are
    /// in), the hover band to the cursor, and - when showArrow is on -
    /// the arrow from arrowFrom to arrowTo. One overlay frame; hides when
    /// there is no camera.
    /// </summary>
    public void Draw(Color color, bool showArrow, Vector3 arrowFrom, Vector3 arrowTo)
    {
        if (overlay == null) return;
        Camera cam = Cam();
        if (cam == null) { overlay.Hide(); return; }

        // band only while a shape is being built: some points picked, not all, and a hover hit
        bool band = !Full && points.Count > 0 && hoverHit;

        overlay.Show(cam, points, Full, band, hoverPoint, showArrow, arrowFrom, arrowTo, color);
    }

    // Is the cursor over a UI element? With no UI document it just says no.
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element under the cursor counts as UI, including the root if it accepts picks.
        return panel.Pick(panelPos) != null;
    }
}
