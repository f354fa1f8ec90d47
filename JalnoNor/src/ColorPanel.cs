using UnityEngine;
using UnityEngine.UIElements;
using System;

// ---------------------------------------------------------------
// HSV palette: a saturation/value square over a rainbow hue stripe,
// and a readout that shows the current color as hex and as straight 0..255 numbers.
// Either control, the hex field or the RGB fields, accepts a typed value and slides the matching marker over to it.
// ---------------------------------------------------------------
public class ColorPanel : MonoBehaviour
{
    public GradientManager gradientManager;

    private PaintEngine paintEngine;
    private ColorSquare square;
    private ColorReadout readout;
    private VisualElement colorPreview;
    /// <summary>
    /// Only curVal starts at 1; curHue and curSat start at 0.
    /// </summary>
    private float curHue, curSat, curVal = 1f;
    /// <summary>
    /// Set while ApplyColor runs so that change events from the widgets or the brush, raised during
    /// the write-back, do not start a second ApplyColor.
    /// </summary>
    private bool applying;     // guards against re-entrancy while ApplyColor writes back to the widgets

    private enum ColorSource
    {
        External = 0,
        Box = 1,
        Hue = 2,
        Readout = 3,
    }

    public void Initialize(UIDocument uiDoc, PaintEngine engine)
    {
        paintEngine = engine;
        VisualElement root = uiDoc.rootVisualElement;
        colorPreview = root.Q("color-preview");

        VisualElement boxWrap = root.Q("brush-square");
        VisualElement boxKnob = root.Q("brush-square-knob");
        VisualElement stripe  = root.Q("brush-hue-stripe");
        VisualElement stripeKnob = root.Q("brush-hue-knob");
        if (boxWrap != null && boxKnob != null && stripe != null && stripeKnob != null)
        {
            square = GetComponent<ColorSquare>();
            if (square == null) square = gameObject.AddComponent<ColorSquare>();
            square.Bind(boxWrap, boxKnob, stripe, stripeKnob);
            square.onSatValChanged = OnBoxSatVal;
            square.onHueChanged = OnHueChanged;
        }

        readout = GetComponent<ColorReadout>();
        if (readout == null) readout = gameObject.AddComponent<ColorReadout>();
        readout.Bind(root.Q<TextField>("brush-hex-field"),
                     root.Q<TextField>("brush-r-field"),
                     root.Q<TextField>("brush-g-field"),
                     root.Q<TextField>("brush-b-field"),
                     null); // the float row is gone, nothing drew into it
        readout.onColorEntered = OnReadoutColor;

        paintEngine.OnBrushColorChanged += HandleBrushColorChanged;
        // Sets the picker and readout to the brush's current color as an external change, so this
        // first call does not release the material brush.
        ApplyColor(paintEngine.brushColor, ColorSource.External);
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnBrushColorChanged -= HandleBrushColorChanged;
    }

    // ---- Box and hue input: pick a plain color, so any gradient is turned off ----
    private void OnBoxSatVal(float sat, float val)
    {
        curSat = sat; curVal = val;
        // The hue is reused from the stored value, not recomputed from RGB, so a gray pick keeps
        // its hue.
        ApplyColor(Color.HSVToRGB(curHue, sat, val), ColorSource.Box);
    }

    private void OnHueChanged(float hue)
    {
        curHue = hue;
        ApplyColor(Color.HSVToRGB(hue, curSat, curVal), ColorSource.Hue);
    }

    private void OnReadoutColor(Color c)
    {
        ApplyColor(c, ColorSource.Readout);
    }

    private void HandleBrushColorChanged(Color c)
    {
        // color may have been changed by an external tool
        ApplyColor(c, ColorSource.External);
    }

    // Shows a color set from elsewhere in the picker and readout
    public void ShowColorInPicker(Color c)
    {
        ApplyColor(c, ColorSource.External);
    }

    // ---- Single entry point for every way the color can change ----
    private void ApplyColor(Color color, ColorSource source)
    {
        // Any nested call made while a color is being applied is dropped, not queued.
        if (applying) return;
        applying = true;

        // Only user picks release the material brush; a color arriving from elsewhere leaves it as
        // it is.
        if (source != ColorSource.External)
            MaterialBrushRelease.UserChangedWhatIsDrawn("you picked a color");

        // Use an opaque color because the UI's photoshop style color picker does not have an alpha channel/slider
        Color c = new Color(color.r, color.g, color.b, 1f);

        // Recompute the box/hue slider's position from the color so the three controls stay in agreement
        if (source == ColorSource.External || source == ColorSource.Readout)
            Color.RGBToHSV(c, out curHue, out curSat, out curVal);

        if (gradientManager != null && gradientManager.gradientOn)
        {
            // a pick made here turns the gradient off and sets the brush
            if (source != ColorSource.External)
            {
                gradientManager.SetGradientOn(false);
                if (paintEngine != null) paintEngine.SetBrushColor(c);
            }
            // External + gradient - callers already turned the gradient off and set the brush, so this only refreshes the readout
        }
        else if (paintEngine != null)
        {
            paintEngine.SetBrushColor(c);
        }

        if (colorPreview != null)
            colorPreview.style.backgroundColor = c;

        if (square != null)
        {
            square.SetHue(curHue);
            square.MoveSquareKnob(curSat, curVal);
            square.MoveHueMarker(curHue);
        }
        // The readout is written only for other sources, so the just-typed field is not
        // overwritten.
        if (readout != null && source != ColorSource.Readout) readout.SetColor(c); // the edited field is left exactly as the user typed it

        applying = false;
    }
}
