/*
 * Builds a saturation/value square and a vertical hue stripe as runtime textures, and turns
 * pointer drags on them into callbacks. Bind must run first: it stores the four elements, draws
 * both textures and hooks the pointer handlers. Drags only report values through onSatValChanged
 * and onHueChanged. The knobs move only when the owner calls MoveSquareKnob and MoveHueMarker
 * back. SetHue redraws the square for a new hue, and builtHue records the hue it was drawn for, so
 * the knob colour matches what is under it.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ColorSquare : MonoBehaviour
{
    public int boxSize = 180;
    public int stripeWidth = 18;
    public int stripeHeight = 180;

    public System.Action<float, float> onSatValChanged;
    public System.Action<float> onHueChanged;

    VisualElement box, boxKnob, stripe, stripeKnob;
    Texture2D boxTex, stripeTex;
    /// <summary>
    /// Hue the box texture was last drawn for. It starts at -1, meaning not drawn yet, which is why
    /// MoveSquareKnob falls back to hue 0.
    /// </summary>
    float builtHue = -1f;

    public void Bind(VisualElement boxElement, VisualElement boxKnobElement,
                     VisualElement stripeElement, VisualElement stripeKnobElement)
    {
        box = boxElement;
        boxKnob = boxKnobElement;
        stripe = stripeElement;
        stripeKnob = stripeKnobElement;

        BuildStripeTexture();
        BuildBoxTexture(0f);

        box.RegisterCallback<PointerDownEvent>(OnBoxDown);
        box.RegisterCallback<PointerMoveEvent>(OnBoxMove);
        box.RegisterCallback<PointerUpEvent>(OnBoxUp);
        stripe.RegisterCallback<PointerDownEvent>(OnStripeDown);
        stripe.RegisterCallback<PointerMoveEvent>(OnStripeMove);
        stripe.RegisterCallback<PointerUpEvent>(OnStripeUp);
    }

    public void SetHue(float hue)
    {
        // Skips the full boxSize by boxSize redraw when the hue has not really changed, for
        // example when only saturation or value moved.
        if (!Mathf.Approximately(hue, builtHue))
            BuildBoxTexture(hue);
    }

    public void MoveSquareKnob(float sat, float val)
    {
        if (boxKnob == null) return;
        sat = Mathf.Clamp01(sat);
        val = Mathf.Clamp01(val);
        // Top-left is full value and no saturation. With boxSize 180, sat 0.25 and val 0.75 give
        // left 45 and top 45, the inverse of PickBox.
        boxKnob.style.left = sat * boxSize;
        boxKnob.style.top = (1f - val) * boxSize;
        // The knob shows exactly the paint colour it is pointing at.
        float hue = builtHue < 0f ? 0f : builtHue;
        boxKnob.style.backgroundColor = Color.HSVToRGB(hue, sat, val);
    }

    public void MoveHueMarker(float hue)
    {
        if (stripeKnob == null) return;
        // Hue 0 sits at the top, matching how PickStripe reads the stripe and BuildStripeTexture
        // draws it.
        stripeKnob.style.top = Mathf.Clamp01(hue) * stripeHeight;
    }

    void OnBoxDown(PointerDownEvent evt)
    {
        // Capturing the pointer keeps move and up events coming to the box while the drag leaves
        // it, so values clamp at the edges instead of stopping.
        box.CapturePointer(evt.pointerId);
        PickBox(evt.localPosition);
        evt.StopPropagation();
    }
    void OnBoxMove(PointerMoveEvent evt)
    {
        if (box.HasPointerCapture(evt.pointerId)) PickBox(evt.localPosition);
    }
    void OnBoxUp(PointerUpEvent evt)
    {
        if (box.HasPointerCapture(evt.pointerId)) box.ReleasePointer(evt.pointerId);
    }
    void PickBox(Vector2 local)
    {
        // Local pixels map to 0..1 with value rising upward. Points outside are clamped, so (-10,
        // 200) in a 180 box gives sat 0 and val 0.
        float sat = Mathf.Clamp01(local.x / boxSize);
        float val = Mathf.Clamp01(1f - local.y / boxSize);
        onSatValChanged?.Invoke(sat, val);
    }

    void OnStripeDown(PointerDownEvent evt)
    {
        stripe.CapturePointer(evt.pointerId);
        PickStripe(evt.localPosition);
        evt.StopPropagation();
    }
    void OnStripeMove(PointerMoveEvent evt)
    {
        if (stripe.HasPointerCapture(evt.pointerId)) PickStripe(evt.localPosition);
    }
    void OnStripeUp(PointerUpEvent evt)
    {
        if (stripe.HasPointerCapture(evt.pointerId)) stripe.ReleasePointer(evt.pointerId);
    }
    void PickStripe(Vector2 local)
    {
        float hue = Mathf.Clamp01(local.y / stripeHeight);
        onHueChanged?.Invoke(hue);
    }

    void BuildBoxTexture(float hue)
    {
        builtHue = hue;
        if (boxTex == null)
        {
            boxTex = new Texture2D(boxSize, boxSize, TextureFormat.RGBA32, false);
            boxTex.wrapMode = TextureWrapMode.Clamp;
            boxTex.filterMode = FilterMode.Bilinear;
        }
        var pixels = new Color32[boxSize * boxSize];
        for (int y = 0; y < boxSize; y++)
        {
            // Dividing by boxSize - 1 makes the first and last rows reach exactly 1 and 0.
            float val = 1f - (float)y / (boxSize - 1);
            // Texture rows start at the bottom while UI y grows downward, so rows are written
            // flipped. Row y 0, with value 1, lands in the top displayed row.
            int row = (boxSize - 1 - y) * boxSize;
            for (int x = 0; x < boxSize; x++)
            {
                float sat = (float)x / (boxSize - 1);
                Color col = Color.HSVToRGB(hue, sat, val);
                pixels[row + x] = new Color32(
                    (byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), 255);
            }
        }
        boxTex.SetPixels32(pixels);
        boxTex.Apply();
        if (box != null)
            box.style.backgroundImage = new StyleBackground(boxTex);
    }

    void BuildStripeTexture()
    {
        if (stripeTex == null)
        {
            stripeTex = new Texture2D(stripeWidth, stripeHeight, TextureFormat.RGBA32, false);
            stripeTex.wrapMode = TextureWrapMode.Clamp;
            stripeTex.filterMode = FilterMode.Bilinear;
        }
        var pixels = new Color32[stripeWidth * stripeHeight];
        for (int y = 0; y < stripeHeight; y++)
        {
            // Hue runs from 0 at the top to 1 at the bottom, using the same row flip as the box.
            Color col = Color.HSVToRGB((float)y / (stripeHeight - 1), 1f, 1f);
            var c = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), 255);
            int row = (stripeHeight - 1 - y) * stripeWidth;
            for (int x = 0; x < stripeWidth; x++)
                pixels[row + x] = c;
        }
        stripeTex.SetPixels32(pixels);
        stripeTex.Apply();
        if (stripe != null)
            stripe.style.backgroundImage = new StyleBackground(stripeTex);
    }

    void OnDestroy()
    {
        // Both textures are created by this component rather than loaded, so they are destroyed
        // with it.
        if (boxTex != null) Destroy(boxTex);
        if (stripeTex != null) Destroy(stripeTex);
    }
}
