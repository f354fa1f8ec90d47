// Zoom and pan for the UV preview: the wheel zooms about the pointer, a middle drag pans.

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a zoom (1 = the whole 0..1 UV square) and a pan (the UV at the view's lower-left corner), clamped so
/// the view stays on the square, and shows them on the preview images through their uvRect. UVPreviewPanel
/// reads them back to map a pointer to UV.
/// </summary>
public class UVPanController : MonoBehaviour
{
    public UVPreviewPanel preview;
    public float maxZoom = 16f;
    public float wheelStep = 1.15f;

    private float zoom = 1f;
    private Vector2 pan = Vector2.zero;
    private bool panning;
    private Vector2 lastPointer;

    public float GetZoomLevel()
    {
        return zoom;
    }

    public Vector2 GetPanOffset()
    {
        return pan;
    }

    public void ResetView()
    {
        zoom = 1f;
        pan = Vector2.zero;
        Apply();
    }

    private void Update()
    {
        if (preview == null) preview = GetComponent<UVPreviewPanel>();
        if (preview == null || preview.textureDisplay == null || !PointerInput.HasDevice()) return;
        RectTransform rect = preview.textureDisplay.rectTransform;
        Vector2 pointer = PointerInput.Position();
        bool over = RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, pointer, null, out Vector2 local)
                    && rect.rect.Contains(local);

        if (panning)
        {
            if (!PointerInput.IsMiddlePressed())
            {
                panning = false;
            }
            else
            {
                Vector2 delta = pointer - lastPointer;
                lastPointer = pointer;
                Rect r = rect.rect;
                if (r.width > 0f && r.height > 0f)
                {
                    pan -= new Vector2(delta.x / r.width, delta.y / r.height) / zoom;
                    Apply();
                }
                return;
            }
        }
        if (!over) return;
        if (PointerInput.MiddleWasPressedThisFrame())
        {
            panning = true;
            lastPointer = pointer;
            return;
        }
        float scroll = PointerInput.ScrollY();
        if (Mathf.Abs(scroll) > 0.01f)
        {
            Rect r = rect.rect;
            var fraction = new Vector2((local.x - r.x) / r.width, (local.y - r.y) / r.height);
            ZoomAbout(fraction, scroll > 0f ? wheelStep : 1f / wheelStep);
        }
    }

    // Zooms by factor keeping the UV under the given fraction of the view in place.
    private void ZoomAbout(Vector2 viewFraction, float factor)
    {
        Vector2 uvUnder = pan + viewFraction / zoom;
        zoom = Mathf.Clamp(zoom * factor, 1f, Mathf.Max(1f, maxZoom));
        pan = uvUnder - viewFraction / zoom;
        Apply();
    }

    private void Apply()
    {
        float span = 1f / zoom;
        pan = new Vector2(Mathf.Clamp(pan.x, 0f, 1f - span), Mathf.Clamp(pan.y, 0f, 1f - span));
        if (preview == null) return;
        var view = new Rect(pan.x, pan.y, span, span);
        if (preview.textureDisplay != null) preview.textureDisplay.uvRect = view;
        if (preview.wireframeOverlay != null) preview.wireframeOverlay.uvRect = view;
    }
}
