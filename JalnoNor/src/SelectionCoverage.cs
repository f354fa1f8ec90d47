using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Answers whether any of the painted model's own colliders lies under a
/// screen-space selection, using a bounded number of raycasts.
/// </summary>
public class SelectionCoverage : MonoBehaviour
{
    /// <summary>Grid cells visited and rays fired the last time this ran.</summary>
    public int lastSamples;
    public int lastRays;
    public bool lastHit;
    public float lastStepPx;

    /// <summary>
    /// Whether any of the painted model's own colliders lies under the lasso.
    ///
    /// The outline is tested first (every edge midpoint and every corner),
    /// then a grid over the lasso's bounding box, keeping only cells inside
    /// the polygon. Running out of rays answers "no".
    /// </summary>
    public bool AnyModelInside(List<Vector2> poly, Camera cam)
    {
        lastSamples = 0;
        lastRays = 0;
        lastHit = false;
        lastStepPx = 0f;
        if (poly == null || poly.Count < 3 || cam == null) return false;
        int mask = OrientationGizmo.PaintRaycastMask();

        // Outline pass: each edge's midpoint, then its start corner.
        for (int i = 0; i < poly.Count; i++)
        {
            var v = poly[i];
            // Wraps to the first vertex, so the closing edge is tested too.
            var w = poly[(i + 1) % poly.Count];
            if (HitAt(Vector2.Lerp(v, w, 0.5f), cam, mask)) return Found();
            if (HitAt(v, cam, mask)) return Found();
            // The outline may spend at most a quarter of the budget.
            if (lastRays >= maxSamples / 4) break;
        }

        // Area pass: a cell-centred grid whose step is sized so the box
        // fits the ray budget, never finer than minStepPx.
        Rect b = SelectionCollapser.Bounds(poly);
        float area = Mathf.Max(1f, b.width * b.height);
        // Example: a 400x300 box gives sqrt(120000 / 4096), about 5.4 px. A 50x50 box would give
        // 0.78 px and is floored to 3 px.
        float step = Mathf.Max(minStepPx, Mathf.Sqrt(area / Mathf.Max(16, maxSamples)));
        lastStepPx = step;

        for (float y = b.yMin + step * 0.5f; y < b.yMax; y += step)
        {
            for (float x = b.xMin + step * 0.5f; x < b.xMax; x += step)
            {
                lastSamples++;
                // Cells outside the polygon cost no ray, but still count in lastSamples.
                if (!RegionReferenceCapture.PointInPoly(poly, x, y)) continue;
                if (HitAt(new Vector2(x, y), cam, mask)) return Found();
                // The budget includes the rays already spent on the outline.
                if (lastRays >= maxSamples) return false;
            }
        }
        return false;
    }

    bool Found()
    {
        lastHit = true;
        return true;
    }

    /// <summary>One collider raycast. The single place rays are spent, so
    /// the budget is actually enforced rather than merely counted.</summary>
    bool HitAt(Vector2 screen, Camera cam, int mask)
    {
        lastRays++;
        // Casts from the screen point with no distance limit, against the paint raycast layers
        // only.
        return Physics.Raycast(cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f)),
            float.PositiveInfinity, mask);
    }

    /// <summary>Rays per call. The outline pass often answers far sooner
    /// for a lasso over the model.</summary>
    public int maxSamples = 4096;

    /// <summary>Sample spacing floor, in screen pixels. The adaptive step is
    /// derived from the area: sqrt(area / budget), which keeps a big lasso
    /// inside the ray budget and gives a small one fine resolution.</summary>
    public float minStepPx = 3f;
}
