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
    LassoOverlay overlay;
    UIDocument uiDocument;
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
        if (PointerInput.WasPressedThisFrame() && !LassoOverlay.OverUi(uiDocument, pos))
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

    void Redraw()
    {
        if (overlay == null) overlay = new LassoOverlay("eraser-lasso", new Color(1f, 0.45f, 0.45f, 1f), loop);
        overlay.Redraw(uiDocument);
    }
}
