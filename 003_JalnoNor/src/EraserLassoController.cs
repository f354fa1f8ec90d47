using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lasso erase: while on, a drag over the model draws a loop and everything of the active layer
/// inside it, on the surfaces facing the view, is erased (LayerManager's region erase: previewed
/// while dragging, committed on release as one undo step). Esc during the drag cancels it.
/// </summary>
public class EraserLassoController : MonoBehaviour
{
    public LayerManager layerManager;
    public PaintInputBlocker paintInputBlocker;
    public Camera viewCamera;
    public float minPointSpacing = 4f;
    public float featherPx;
    public bool active;
    public int lastErased;

    readonly List<Vector2> loop = new List<Vector2>();
    UIDocument uiDocument;
    VisualElement layer;
    bool dragging;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void SetActive(bool on)
    {
        if (!on && dragging) Cancel();
        active = on;
        if (paintInputBlocker == null) paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true);
        if (paintInputBlocker != null) paintInputBlocker.lassoToolActive = on;
    }

    void Update()
    {
        if (!active || !PointerInput.HasDevice()) return;
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (layerManager == null || cam == null) return;
        Vector2 pos = PointerInput.Position();
        if (PointerInput.WasPressedThisFrame() && !OverUi(pos))
        {
            dragging = true;
            loop.Clear();
            loop.Add(pos);
            layerManager.BeginRegionErase(true);
        }
        else if (dragging && Input.GetKeyDown(KeyCode.Escape))
        {
            Cancel();
        }
        else if (dragging && PointerInput.IsPressed())
        {
            if ((pos - loop[loop.Count - 1]).magnitude >= minPointSpacing)
            {
                loop.Add(pos);
                if (loop.Count >= 3)
                    layerManager.PreviewRegionErase(loop, VP(cam), cam.pixelRect, cam.transform.forward, 0f, -cam.transform.forward, 1f, featherPx, false, true);
            }
        }
        else if (dragging)
        {
            dragging = false;
            if (loop.Count >= 3)
                lastErased = layerManager.CommitRegionErase(loop, VP(cam), cam.pixelRect, cam.transform.forward, 0f,
                    -cam.transform.forward, 1f, featherPx, false, true, UserPreferences.GetAutoSeamFix(true));
            else
                layerManager.CancelRegionErase();
            loop.Clear();
        }
        Redraw();
    }

    void Cancel()
    {
        dragging = false;
        loop.Clear();
        if (layerManager != null) layerManager.CancelRegionErase();
        Redraw();
    }

    static Matrix4x4 VP(Camera cam)
    {
        return cam.projectionMatrix * cam.worldToCameraMatrix;
    }

    bool OverUi(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        VisualElement picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
        return picked != null && picked != uiDocument.rootVisualElement && picked.pickingMode == PickingMode.Position;
    }

    void Redraw()
    {
        if (layer == null)
        {
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            layer = new VisualElement { name = "eraser-lasso", pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
            layer.generateVisualContent += Draw;
            uiDocument.rootVisualElement.Add(layer);
        }
        layer.MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (loop.Count < 2 || uiDocument.rootVisualElement.panel == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(1f, 0.45f, 0.45f, 1f);
        p.lineWidth = 1.5f;
        p.BeginPath();
        for (int i = 0; i < loop.Count; i++)
        {
            Vector2 q = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(loop[i].x, Screen.height - loop[i].y));
            if (i == 0) p.MoveTo(q); else p.LineTo(q);
        }
        p.ClosePath();
        p.Stroke();
    }
}
