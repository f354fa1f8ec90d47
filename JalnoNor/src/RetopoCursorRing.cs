// The project's retopo brush ring: a circle drawn at the pointer, sized by the brush radius where it lies on the surface and coloured by what a click would do.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drawn on a picking-ignored overlay. When the pointer is over the model the ring takes the
/// brush radius (world units) at the surface point, so it shrinks with distance; off the model
/// it keeps <see cref="fallbackRadiusPixels"/>.
/// </summary>
public class RetopoCursorRing : MonoBehaviour
{
    public DecalSettings brushSettings;
    public Camera viewCamera;
    public float fallbackRadiusPixels = 24f;
    public float lineWidth = 1.5f;

    private VisualElement overlay;
    private Vector2 screenPos;
    private float radiusPixels;
    private Color color = new Color(0.3f, 0.95f, 0.4f, 0.9f);
    private bool visible;

    /// <summary>The ring's radius in screen pixels as last placed.</summary>
    public float RadiusPixels { get { return radiusPixels > 0f ? radiusPixels : fallbackRadiusPixels; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null || overlay != null) return;
        overlay = new VisualElement();
        overlay.name = "retopo-cursor-ring";
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;
        overlay.style.top = 0f;
        overlay.style.right = 0f;
        overlay.style.bottom = 0f;
        overlay.generateVisualContent += Draw;
        doc.rootVisualElement.Add(overlay);
    }

    public void SetVisible(bool on)
    {
        if (visible == on) return;
        visible = on;
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    public void SetColor(Color c)
    {
        if (color == c) return;
        color = c;
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    /// <summary>Centres the ring on <paramref name="pos"/> (screen pixels); on the surface its size follows the brush at <paramref name="worldPoint"/>.</summary>
    public void Place(Vector2 pos, bool onSurface, Vector3 worldPoint)
    {
        screenPos = pos;
        radiusPixels = fallbackRadiusPixels;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (onSurface && cam != null && brushSettings != null)
        {
            Vector3 a = cam.WorldToScreenPoint(worldPoint);
            Vector3 b = cam.WorldToScreenPoint(worldPoint + cam.transform.right * brushSettings.radius);
            if (a.z > 0f && b.z > 0f) radiusPixels = Mathf.Max(2f, Vector2.Distance(a, b));
        }
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (!visible || overlay.panel == null) return;
        Vector2 c = overlay.WorldToLocal(RuntimePanelUtils.ScreenToPanel(overlay.panel, new Vector2(screenPos.x, Screen.height - screenPos.y)));
        Vector2 edge = overlay.WorldToLocal(RuntimePanelUtils.ScreenToPanel(overlay.panel, new Vector2(screenPos.x + RadiusPixels, Screen.height - screenPos.y)));
        Painter2D p = ctx.painter2D;
        p.strokeColor = color;
        p.lineWidth = lineWidth;
        p.BeginPath();
        p.Arc(c, Mathf.Abs(edge.x - c.x), Angle.Degrees(0f), Angle.Degrees(360f));
        p.Stroke();
    }
}
