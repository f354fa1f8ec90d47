/*
 * Draws a hue/saturation colour wheel into a texture and turns presses and drags on it into
 * callbacks. The angle gives hue and the distance from the centre gives saturation. Bind must run
 * after size is final, since radius and the texture size come from it. When the wheel sits inside
 * a ScrollView, the press is caught on the ScrollView during trickle-down and the scroll offset is
 * pinned while dragging, so picking a colour does not also scroll the panel. The knob moves only
 * when the owner calls MoveKnob.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ColorWheel : MonoBehaviour
{
    public int size = 120;
    float radius;
    /// <summary>
    /// Only sets how bright the wheel is drawn. Picking never reports it.
    /// </summary>
    float previewValue = 0.55f;

    public System.Action<float, float> onHueSatChanged;

    VisualElement wheel, knob;
    Texture2D texture;

    // Scroll-parent coupling
    ScrollView scrollParent;
    Vector2 heldScroll;
    bool holdingScroll;

    public void Bind(VisualElement wheelElement, VisualElement knobElement)
    {
        wheel = wheelElement;
        knob = knobElement;
        radius = size * 0.5f;

        BuildTexture(previewValue);

        wheel.RegisterCallback<PointerDownEvent>(OnPointerDown);
        wheel.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        wheel.RegisterCallback<PointerUpEvent>(OnPointerUp);

        HookScrollParent();
        // Re-hooks whenever the wheel is attached again, since it may now sit under a different
        // ScrollView.
        wheel.RegisterCallback<AttachToPanelEvent>(_ => HookScrollParent());
    }

    void HookScrollParent()
    {
        var newParent = wheel.GetFirstAncestorOfType<ScrollView>();
        // If the ScrollView is the same one, returning here keeps the handler from being
        // registered twice.
        if (newParent == scrollParent) return;

        if (scrollParent != null)
            scrollParent.UnregisterCallback<PointerDownEvent>(
                OnScrollParentPointerDown, TrickleDown.TrickleDown);

        scrollParent = newParent;

        if (scrollParent != null)
            scrollParent.RegisterCallback<PointerDownEvent>(
                OnScrollParentPointerDown, TrickleDown.TrickleDown);
    }

    void OnScrollParentPointerDown(PointerDownEvent evt)
    {
        // Only react when the press lands on the wheel or inside it; handling it
        // here, before the ScrollView sees it, records the scroll offset so
        // HoldScroll() can restore it.
        var target = evt.target as VisualElement;
        if (target == null || (target != wheel && !wheel.Contains(target))) return;
        // OnPointerDown stops propagation here, during trickle-down, so the wheel's own handler
        // does not also get this press.
        OnPointerDown(evt);
    }

    public void SetPreviewBrightness(float v)
    {
        previewValue = v;
        BuildTexture(v);
    }

    public void MoveKnob(float hue, float saturation, float value)
    {
        float dist = Mathf.Clamp01(saturation) * radius;
        float angle = hue * Mathf.PI * 2f;
        // This is the inverse of Pick. With size 120 (radius 60), hue 0.25 and saturation 1 give
        // angle π/2 and the point (60, 120), the bottom centre, because y grows downward.
        float px = radius + Mathf.Cos(angle) * dist;
        float py = radius + Mathf.Sin(angle) * dist;

        knob.style.left = px;
        knob.style.top = py;
        knob.style.backgroundColor = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), value);
    }

    void BuildTexture(float value)
    {
        if (texture == null)
        {
            texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
        }

        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - radius;
                float dy = y - radius;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Rows are flipped because texture rows start at the bottom, so the drawn image
                // matches Pick's downward y.
                int idx = (size - 1 - y) * size + x;

                if (distance <= radius)
                {
                    float hue = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                    // Atan2 returns -π..π, so negative angles are wrapped into 0..1.
                    if (hue < 0) hue += 1f;
                    float sat = Mathf.Clamp01(distance / radius);
                    var col = Color.HSVToRGB(hue, sat, value);
                    byte alpha = 255;
                    if (distance > radius - 1.2f)
                        alpha = (byte)Mathf.Clamp(255f * (radius - distance + 1.2f), 0, 255);
                    pixels[idx] = new Color32(
                        (byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), alpha);
                }
                else
                {
                    // Pixels outside the circle stay transparent, so the wheel looks round.
                    pixels[idx] = new Color32(0, 0, 0, 0);
                }
            }

        texture.SetPixels32(pixels);
        texture.Apply();
        wheel.style.backgroundImage = new StyleBackground(texture);
    }

    void Pick(Vector2 local)
    {
        float dx = local.x - radius;
        float dy = local.y - radius;
        float angle = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
        if (angle < 0) angle += 1f;
        float sat = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / radius);
        onHueSatChanged?.Invoke(angle, sat);
    }

    void OnPointerDown(PointerDownEvent evt)
    {
        wheel.CapturePointer(evt.pointerId);
        if (scrollParent != null)
        {
            heldScroll = scrollParent.scrollOffset;
            holdingScroll = true;
        }
        // WorldToLocal is used instead of evt.localPosition because, when called from the
        // ScrollView handler, local coordinates would be relative to the ScrollView.
        Pick(wheel.WorldToLocal(evt.position));
        evt.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (wheel.HasPointerCapture(evt.pointerId))
        {
            Pick(wheel.WorldToLocal(evt.position));
            HoldScroll();
            evt.StopPropagation();
        }
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (wheel.HasPointerCapture(evt.pointerId))
        {
            wheel.ReleasePointer(evt.pointerId);
            HoldScroll();
            // HoldScroll runs once more before the hold ends, undoing any scroll from the last
            // move.
            holdingScroll = false;
            evt.StopPropagation();
        }
    }

    void HoldScroll()
    {
        // Writes only when the offset has moved, putting back the value saved on press.
        if (holdingScroll && scrollParent != null
            && scrollParent.scrollOffset != heldScroll)
            scrollParent.scrollOffset = heldScroll;
    }
}
