using UnityEngine;
using UnityEngine.UIElements;

/// The SV square + hue strip + HTML / RGB line, wired to one gradient stop.
///
/// Values are edited in HSV against the stop's current color. The widgets are
/// ColorSquare and ColorReadout used directly, bound to this section's own
/// elements and callbacks (no dialog object, no OK/Cancel).
public class GradientStopColorEditor : MonoBehaviour
{
    public GradientManager draft;
    public int boxSize = 150;
    public int stripeWidth = 18;

    public VisualElement rootElement;
    public ColorSquare square;
    public ColorReadout readout;

    public float curHue;
    public float curSat;
    public float curVal = 1f;
    public bool pushing;

    VisualElement box, boxKnob, stripe, stripeKnob;

    /// Build the section's content.
    public VisualElement Build(GradientManager editTarget)
    {
        draft = editTarget;

        rootElement = new VisualElement();
        rootElement.name = "gradient-stop-picker";
        rootElement.AddToClassList("color-square-wrap");
        rootElement.style.marginTop = 10f;

        box = new VisualElement();
        box.AddToClassList("color-square");
        box.style.width = boxSize;
        box.style.height = boxSize;
        boxKnob = new VisualElement();
        boxKnob.AddToClassList("color-square-knob");
        boxKnob.pickingMode = PickingMode.Ignore;
        box.Add(boxKnob);
        rootElement.Add(box);

        stripe = new VisualElement();
        stripe.AddToClassList("hue-stripe");
        stripe.style.width = stripeWidth;
        stripe.style.height = boxSize;
        stripeKnob = new VisualElement();
        stripeKnob.AddToClassList("hue-stripe-knob");
        stripeKnob.pickingMode = PickingMode.Ignore;
        stripe.Add(stripeKnob);
        rootElement.Add(stripe);

        var cols = new VisualElement();
        cols.AddToClassList("color-fields-col");
        cols.style.flexGrow = 1f;
        cols.style.marginLeft = 12f;
        var fHtml = Field("color-input-white", cols);
        var fR = Field("color-input-red", cols);
        var fG = Field("color-input-green", cols);
        var fB = Field("color-input-blue", cols);
        rootElement.Add(cols);

        square = gameObject.AddComponent<ColorSquare>();
        square.boxSize = boxSize;
        square.stripeWidth = stripeWidth;
        square.stripeHeight = boxSize;
        square.Bind(box, boxKnob, stripe, stripeKnob);
        // Square and hue edits push HSV-derived colors, keeping the hue even when saturation or
        // value reach zero, where RGB would lose it.
        square.onSatValChanged = (s, v) => { curSat = s; curVal = v; Push(Color.HSVToRGB(curHue, curSat, curVal), false); };
        square.onHueChanged = h => { curHue = h; Push(Color.HSVToRGB(curHue, curSat, curVal), false); };

        readout = gameObject.AddComponent<ColorReadout>();
        readout.Bind(fHtml, fR, fG, fB, null);
        // Typed colors set rawRgb, so the HSV state is re-derived from the entered value.
        readout.onColorEntered = c => Push(c, true);

        // Every gradient change, such as a new selection or an undo, refreshes the controls;
        // OnDestroy removes this handler.
        if (draft != null) draft.OnGradientChanged += Pull;
        Pull();
        return rootElement;
    }

    void OnDestroy()
    {
        if (draft != null) draft.OnGradientChanged -= Pull;
    }

    static TextField Field(string colorClass, VisualElement parent)
    {
        var f = new TextField();
        f.AddToClassList("color-stack-input");
        f.AddToClassList(colorClass);
        parent.Add(f);
        return f;
    }

    /// Show the target stop's current color. Ignores the call our own push
    /// triggered, so dragging never fights its own update.
    public void Pull()
    {
        // Pull runs from OnGradientChanged; while Push is running, pushing makes it return early,
        // so a drag is not snapped back by round-tripping through RGB.
        if (draft == null || pushing) return;
        Color c = draft.ActiveEditColor();
        // Alpha is dropped because the editor only edits opaque colors; Push always writes alpha
        // 1.
        Color.RGBToHSV(new Color(c.r, c.g, c.b, 1f), out curHue, out curSat, out curVal);
        ShowControls(c, true);
    }

    /// Push the controls' color into the target stop. Typed RGB values
    /// re-derive the HSV state from the entered color.
    void Push(Color c, bool rawRgb)
    {
        // Stop colors set from this editor are always opaque.
        Color opaque = new Color(c.r, c.g, c.b, 1f);
        if (rawRgb) Color.RGBToHSV(opaque, out curHue, out curSat, out curVal);
        // The controls update before the draft is checked, so the widgets still respond when
        // nothing is bound.
        ShowControls(opaque, true);
        if (draft == null) return;
        pushing = true;
        // The finally block clears pushing even if the setter throws; otherwise Pull would stay
        // blocked for good.
        try { draft.SetActiveEditColor(opaque); }
        finally { pushing = false; }
    }

    void ShowControls(Color c, bool fields)
    {
        if (square != null)
        {
            square.SetHue(curHue);
            square.MoveSquareKnob(curSat, curVal);
            square.MoveHueMarker(curHue);
        }
        if (fields && readout != null) readout.SetColor(c);
    }
}
