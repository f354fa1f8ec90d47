// Draws the Biomech tool's fence over the viewport: its dots, the lines between them, and the dot under the pointer.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// SetShown creates the drawing layer on first use and shows or hides it. LateUpdate asks for
/// repaints, and Draw, hooked to generateVisualContent, projects the fence points on every paint.
/// </summary>
public class SkeletonFenceOverlay : MonoBehaviour
{
    public Color lineColor = new Color(1f, 0.62f, 0.20f, 0.95f);
    public Color dotColor = new Color(1f, 1f, 1f, 0.95f);
    public Color hotColor = new Color(0.35f, 0.85f, 1f, 1f);
    public float lineWidth = 1.6f;
    public float dotRadius = 4f;

    public UIDocument uiDocument;
    public SkeletonFence fence;
    public SkeletonTool tool;
    public bool shown;

    public VisualElement layer;

    private readonly List<Vector2> screen = new List<Vector2>();
    private readonly List<bool> visible = new List<bool>();
    /// <summary>
    /// Starts at -2, which differs from the -1 used when there is no tool, so the first shown frame
    /// repaints even when the fence is empty.
    /// </summary>
    private int drawnHot = -2;

    public void SetShown(bool on)
    {
        shown = on;
        // The layer is built on first need; if the document has no root yet it stays null, and a
        // later SetShown tries again.
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    public void MarkDirty()
    {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    private void LateUpdate()
    {
        // The camera moves every frame, so a shown fence is redrawn each frame.
        if (!shown || layer == null) return;
        int hot = tool != null ? tool.FenceHotDot() : -1;
        // An empty fence repaints only when the hot dot changes, for instance when it is cleared.
        if (hot != drawnHot || (fence != null && fence.Count > 0)) layer.MarkDirtyRepaint();
    }

    private void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Prefers the scene layer from ViewportLayers, then the viewport-overlay element, then the
        // document root.
        VisualElement viewport = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (viewport == null) viewport = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "skeleton-fence";
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        viewport.Add(layer);
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (!shown || fence == null || tool == null || fence.Count == 0) return;
        Camera cam = tool.ResolveCamera();
        if (cam == null) return;
        Transform root = tool.ModelRoot();
        screen.Clear();
        visible.Clear();
        for (int i = 0; i < fence.Count; i++)
        {
            // Fence points are local to the model root when there is one; without a root they are
            // used as world points.
            Vector3 world = root != null ? root.TransformPoint(fence.points[i]) : fence.points[i];
            // Points that WorldToLayer cannot place stay in the lists, flagged as not visible, so
            // list indices still match fence.points.
            bool ok = NotesProjection.WorldToLayer(cam, layer, world, out Vector2 p);
            screen.Add(p);
            visible.Add(ok);
        }
        Painter2D painter = ctx.painter2D;
        painter.lineWidth = lineWidth;
        painter.strokeColor = lineColor;
        // A closed fence of 4 dots draws 0-1, 1-2, 2-3 and 3-0; an open one stops after 2-3. The
        // modulo on the next line wraps only for the closing edge.
        int edges = fence.closed ? fence.Count : fence.Count - 1;
        for (int i = 0; i < edges; i++)
        {
            int j = (i + 1) % fence.Count;
            // An edge is skipped whole when either end could not be placed.
            if (!visible[i] || !visible[j]) continue;
            painter.BeginPath();
            painter.MoveTo(screen[i]);
            painter.LineTo(screen[j]);
            painter.Stroke();
        }
        // Recorded so LateUpdate can tell when the hot dot has moved since this paint.
        drawnHot = tool.FenceHotDot();
        for (int i = 0; i < fence.Count; i++)
        {
            if (!visible[i]) continue;
            painter.fillColor = i == drawnHot ? hotColor : dotColor;
            painter.BeginPath();
            // While placing, the first dot is drawn at 1.5 times the radius, which is 6 instead of
            // 4 with the default radius.
            painter.Arc(screen[i], i == 0 && fence.placing ? dotRadius * 1.5f : dotRadius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.ClosePath();
            painter.Fill();
        }
    }
}
