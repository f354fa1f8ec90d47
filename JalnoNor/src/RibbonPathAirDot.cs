using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Where a behind-click dot may go, in the order: hit the mesh edge -> impact plane -> camera plane.
/// </summary>
public static class RibbonPathAirDot
{
    public delegate bool CastFn(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal);

    /// <summary>Ring radii (screen px) searched outward for the nearest mesh hit.</summary>
    public static readonly float[] Rings = { 10f, 20f, 34f, 52f, 76f, 108f, 150f, 210f, 300f };

    public const int Directions = 16;
    public const int BisectSteps = 7;
    public const float MinFacing = 0.2f;

    public static int lastRays;
    public static int lastRule;

    /// <summary>True while either Ctrl key is held.</summary>
    public static bool CtrlHeld()
    {
        var k = Keyboard.current;
        return k != null && (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed);
    }

    /// <summary>
    /// Place a dot somewhere it hit, in priority order:
    ///  1. the model's nearest mesh edge on screen,
    ///  2. the point the ray crosses the reference plane,
    ///  3. the camera's plane through the model's center.
    /// </summary>
    public static bool Place(Camera cam, Vector2 screen, CastFn cast,
                             Transform root, bool hasRef, Vector3 refWorld, Vector3 refNormal,
                             out Vector3 world, out Vector3 normal)
    {
        // lastRays and lastRule are reset on every call. Rules 1 through 5 name the branch that
        // produced the dot, and 0 means cam was null.
        lastRays = 0;
        lastRule = 0;
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;

        Ray view = cam.ScreenPointToRay(screen);

        // Rule 1: the model's own mesh edge nearest on screen.
        if (cast != null && NearestEdge(cam, screen, cast, out Vector3 edgeWorld, out Vector3 edgeNormal))
        {
            // The edge point is tried on its own surface plane first. If that plane faces the ray
            // too obliquely, the code falls back to a camera-facing plane through the same point,
            // but keeps the surface normal.
            if (OnPlane(view, edgeWorld, edgeNormal, out world))
            {
                normal = edgeNormal;
                lastRule = 1;
                return true;
            }
            // The ray crossing the camera plane through the edge point.
            if (OnCameraPlane(cam, view, edgeWorld, out world))
            {
                normal = edgeNormal;
                lastRule = 2;
                return true;
            }
        }

        // Rule 2: the plane under aim (impact normal if known, else facing the ray).
        if (hasRef)
        {
            // A zero or near-zero reference normal cannot define a plane, so the plane facing the
            // ray is used instead.
            Vector3 n = refNormal.sqrMagnitude > 1e-12f ? refNormal.normalized : -view.direction;
            if (OnPlane(view, refWorld, n, out world))
            {
                normal = n;
                lastRule = 3;
                return true;
            }
            if (OnCameraPlane(cam, view, refWorld, out world))
            {
                normal = n;
                lastRule = 4;
                return true;
            }
        }

        // Rule 3: the camera's plane through the model's center.
        Vector3 anchor = ModelCenter(root, cam);
        if (OnCameraPlane(cam, view, anchor, out world))
        {
            normal = -cam.transform.forward;
            lastRule = 5;
            return true;
        }
        // This is reached only when the center lies behind or level with the camera. The dot then
        // sits at the center itself, so Place returns true whenever cam is not null.
        normal = -cam.transform.forward;
        world = anchor;
        lastRule = 5;
        return true;
    }

    /// <summary>Ray / plane hit; planes too edge-on to the ray (below MinFacing) are rejected.</summary>
    static bool OnPlane(Ray ray, Vector3 point, Vector3 n, out Vector3 at)
    {
        at = Vector3.zero;
        float denom = Vector3.Dot(ray.direction, n);
        // A plane closer than about 78 degrees to parallel with the ray (|cos| < 0.2) is rejected,
        // because the hit would slide far along the plane for a small change in aim.
        if (Mathf.Abs(denom) < MinFacing) return false;
        float t = Vector3.Dot(point - ray.origin, n) / denom;
        // Hits at or behind the ray origin are refused so a dot is never placed behind the camera.
        if (t <= 0f) return false;
        at = ray.origin + ray.direction * t;
        return true;
    }

    /// <summary>Ray / camera plane (the plane facing the camera through <paramref name="point"/>).</summary>
    static bool OnCameraPlane(Camera cam, Ray ray, Vector3 point, out Vector3 at)
    {
        at = Vector3.zero;
        Vector3 n = -cam.transform.forward;
        float denom = Vector3.Dot(ray.direction, n);
        // The camera plane's normal is the view axis, so only rays nearly perpendicular to it fail
        // here. The tiny threshold just avoids dividing by zero.
        if (Mathf.Abs(denom) < 1e-5f) return false;
        float t = Vector3.Dot(point - ray.origin, n) / denom;
        if (t <= 0f) return false;
        at = ray.origin + ray.direction * t;
        return true;
    }

    /// <summary>
    /// Walk outward in rings from an off-model <paramref name="screen"/> px to the first ray that hits
    /// the mesh, then bisect back toward <paramref name="screen"/> to the closest point still on the mesh.
    /// </summary>
    public static bool NearestEdge(Camera cam, Vector2 screen, CastFn cast,
                                   out Vector3 point, out Vector3 normal)
    {
        point = Vector3.zero;
        normal = Vector3.up;

        Vector2 farOff = Vector2.zero;
        bool found = false;
        // The search stops at the first ring that has any hit, so the nearest ring wins, not the
        // nearest ray. A hit at angle 0 on a ring ends that ring even if a closer silhouette sits
        // at another angle.
        for (int ring = 0; ring < Rings.Length && !found; ring++)
        {
            float r = Rings[ring];
            // Odd rings are rotated by half a step (PI/16 with 16 directions), so their rays fall
            // between the previous ring's rays and the search covers gaps instead of repeating
            // angles.
            float twist = (ring & 1) == 0 ? 0f : (Mathf.PI / Directions);
            for (int i = 0; i < Directions; i++)
            {
                float theta = twist + i * (Mathf.PI * 2f / Directions);
                Vector2 p = screen + new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * r;
                // Samples off screen are skipped before casting, so lastRays counts only the casts
                // actually made.
                if (p.x < 0f || p.y < 0f || p.x > Screen.width || p.y > Screen.height) continue;
                lastRays++;
                if (cast(cam, p, out Vector3 hp, out Vector3 hn))
                {
                    point = hp;
                    normal = hn;
                    farOff = p;
                    found = true;
                    break;
                }
            }
        }
        if (!found) return false;

        // Bisection keeps insideHit always a miss (it starts at the clicked point) and farOff
        // always a hit. Seven steps shrink a 300 px gap to about 2.3 px, so the result lies within
        // a few pixels of the mesh silhouette.
        Vector2 insideHit = screen;
        for (int step = 0; step < BisectSteps; step++)
        {
            Vector2 mid = (insideHit + farOff) * 0.5f;
            lastRays++;
            if (cast(cam, mid, out Vector3 wp, out Vector3 wn))
            {
                // A hit moves the hit end inward and updates point and normal. When every midpoint
                // misses, the first ring hit is returned as found.
                farOff = mid;
                point = wp;
                normal = wn;
            }
            else insideHit = mid;
        }
        return true;
    }

    /// <summary>Screen-space bounds of the root's renderers (for "beside the model", etc.).</summary>
    public static bool ScreenRect(Transform root, Camera cam, out Rect rect)
    {
        rect = new Rect();
        if (root == null || cam == null) return false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        bool any = false;
        Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            if (!any) { b = rs[i].bounds; any = true; }
            else b.Encapsulate(rs[i].bounds);
        }
        if (!any) return false;

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        int drawn = 0;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(
                (i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y,
                (i & 4) == 0 ? b.min.z : b.max.z);
            Vector3 sp = cam.WorldToScreenPoint(corner);
            // Corners behind the camera are dropped because their projection flips. If the camera
            // sits inside the bounds, the rectangle covers only the visible corners.
            if (sp.z <= 0f) continue;
            drawn++;
            minX = Mathf.Min(minX, sp.x);
            maxX = Mathf.Max(maxX, sp.x);
            minY = Mathf.Min(minY, sp.y);
            maxY = Mathf.Max(maxY, sp.y);
        }
        if (drawn == 0) return false;
        rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }

    /// <summary>
    /// Dots distributed across the model along a horizontal band through its screen rect.
    /// Returns how many were placed; slots that miss the model stay zero.
    /// </summary>
    public static int DotsAcross(Camera cam, Transform root, CastFn cast, float[] fx, Vector2[] into)
    {
        if (into == null || fx == null) return 0;
        if (!ScreenRect(root, cam, out Rect r))
            r = new Rect(Screen.width * 0.25f, Screen.height * 0.25f,
                         Screen.width * 0.5f, Screen.height * 0.5f);
        // The rectangle is clamped to the screen so the fractions in fx sample only visible
        // pixels.
        r.xMin = Mathf.Max(0f, r.xMin); r.yMin = Mathf.Max(0f, r.yMin);
        r.xMax = Mathf.Min(Screen.width, r.xMax); r.yMax = Mathf.Min(Screen.height, r.yMax);

        // Horizontal fractions across, a couple of heights each (a thin bar can miss between rows).
        float[] off = { 0f, .08f, -.08f, .18f, -.18f, .3f, -.3f, .42f, -.42f };
        int placed = 0;
        for (int i = 0; i < fx.Length && i < into.Length; i++)
        {
            // Every slot is cleared first, so a column that misses on all rows reads as zero and
            // is not counted.
            into[i] = Vector2.zero;
            for (int k = 0; k < off.Length; k++)
            {
                Vector2 p = new Vector2(r.xMin + r.width * fx[i], r.center.y + r.height * off[k]);
                if (cast(cam, p, out _, out _)) { into[i] = p; placed++; break; }
            }
        }
        return placed;
    }

    /// <summary>An off-model screen point beside the model's screen rect (left, right, above, below).</summary>
    public static bool BesideModel(Camera cam, Transform root, CastFn cast, out Vector2 screen)
    {
        screen = Vector2.zero;
        if (!ScreenRect(root, cam, out Rect r))
            r = new Rect(Screen.width * 0.25f, Screen.height * 0.25f,
                         Screen.width * 0.5f, Screen.height * 0.5f);

        // The margin is 4% of the screen width but at least 24 px. The two nearest side candidates
        // are tried before the fixed points near the screen edges.
        float m = Mathf.Max(24f, Screen.width * 0.04f);
        Vector2[] candidates =
        {
            new Vector2(r.xMin - m, r.center.y), new Vector2(r.xMin - m * 2, r.center.y),
            new Vector2(r.xMax + m, r.center.y), new Vector2(r.xMax + m * 2, r.center.y),
            new Vector2(r.center.x, r.yMax + m), new Vector2(r.center.x, r.yMin - m),
            new Vector2(Screen.width * .06f, Screen.height * .5f),
            new Vector2(Screen.width * .94f, Screen.height * .5f),
        };
        foreach (Vector2 c in candidates)
        {
            // Candidates within 2 px of the border are skipped. The first one whose cast misses
            // the model is returned.
            if (c.x < 2f || c.y < 2f || c.x > Screen.width - 2f || c.y > Screen.height - 2f) continue;
            if (!cast(cam, c, out _, out _)) { screen = c; return true; }
        }
        return false;
    }

    /// <summary>
    /// Fallback anchor: the model's bounds center, else a point 5 units in front of the camera.
    /// </summary>
    public static Vector3 ModelCenter(Transform root, Camera cam)
    {
        if (root != null)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            bool any = false;
            Bounds b = new Bounds();
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                if (!any) { b = rs[i].bounds; any = true; }
                else b.Encapsulate(rs[i].bounds);
            }
            if (any) return b.center;
        }
        // With no root or renderers, the anchor is a point 5 units along the camera's view, or the
        // world origin when there is no camera.
        return cam != null ? cam.transform.position + cam.transform.forward * 5f : Vector3.zero;
    }
}
