using UnityEngine;

/// <summary>
/// The screen square a photo brush captures: centred on the model under the pointer, as wide on
/// screen as the brush's world diameter there, kept inside the camera's viewport. Refuses (with a
/// sentence for the user) off the model, during navigation, or when the square would be too
/// small to read.
/// </summary>
public static class CaptureSquareMath
{
    public const float MinSidePixels = 16f;

    public static bool TrySquare(Camera cam, OrbitCamera orbit, PaintEngine engine, ScreenshotCapture capture,
        float worldRadius, Vector2 screenPos, out Rect region, out string refusal, out float worldSize, out Vector3 centerWorld)
    {
        bool wasPreview;
        return TrySquare(cam, orbit, engine, capture, worldRadius, screenPos, false,
            out region, out refusal, out worldSize, out centerWorld, out wasPreview);
    }

    /// <summary>
    /// With preferOriginalSize a square larger than the viewport is refused instead of shrunk, so
    /// the capture keeps the brush's true scale. wasPreview reports a square that had to be
    /// shrunk (its world size is then smaller than the brush).
    /// </summary>
    public static bool TrySquare(Camera cam, OrbitCamera orbit, PaintEngine engine, ScreenshotCapture capture,
        float worldRadius, Vector2 screenPos, bool preferOriginalSize,
        out Rect region, out string refusal, out float worldSize, out Vector3 centerWorld, out bool wasPreview)
    {
        region = new Rect();
        refusal = "";
        worldSize = 0f;
        centerWorld = Vector3.zero;
        wasPreview = false;
        if (cam == null)
        {
            refusal = "No camera to capture from.";
            return false;
        }
        if (orbit != null && (orbit.isRotating || orbit.isRecentering))
        {
            refusal = "Let the camera settle first.";
            return false;
        }
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool didHit = engine != null
            ? engine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit)
        {
            refusal = "Point at the model to capture.";
            return false;
        }
        centerWorld = hit.point;
        float radius = Mathf.Max(1e-5f, worldRadius);
        Vector3 c = cam.WorldToScreenPoint(hit.point);
        Vector3 e = cam.WorldToScreenPoint(hit.point + cam.transform.right * radius);
        float half = Vector2.Distance(new Vector2(c.x, c.y), new Vector2(e.x, e.y));
        worldSize = radius * 2f;
        Rect view = cam.pixelRect;
        float maxHalf = Mathf.Min(view.width, view.height) * 0.5f;
        if (half > maxHalf)
        {
            if (preferOriginalSize)
            {
                refusal = "The brush is larger than the view - make it smaller or zoom out.";
                return false;
            }
            worldSize *= maxHalf / half;
            half = maxHalf;
            wasPreview = true;
        }
        if (half * 2f < MinSidePixels)
        {
            refusal = "The brush is too small on screen - make it bigger or zoom in.";
            return false;
        }
        float x = Mathf.Clamp(c.x - half, view.xMin, view.xMax - half * 2f);
        float y = Mathf.Clamp(c.y - half, view.yMin, view.yMax - half * 2f);
        region = new Rect(x, y, half * 2f, half * 2f);
        return true;
    }
}
