/*
 * Turns the ruler's current span into a calibration. It reads the span in model units from
 * MeasureRulerOverlay, pairs it with a length typed in millimetres, and passes both to
 * MeasureState.Calibrate on Save. Initialize must run first to pick the host element. SetOpen
 * builds the window on first open and shows the ruler, and while the window is open Update
 * refreshes both labels every frame. Clear resets the MeasureState calibration, and all feedback
 * goes to the status bar.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Calibrate: lay the ruler across a span whose real size you know, type that size, and Save
/// turns it into the model's millimetres per unit (MeasureState), used by Measure and by
/// true-scale export. Clear goes back to one unit as 1.0 m.
/// </summary>
public class MeasureCalibrateWindow : MonoBehaviour
{
    public MeasureState measureState;
    public MeasureRulerOverlay ruler;
    public StatusBarController statusBar;
    /// <summary>
    /// Default real length offered in the field. The field writes back every edit, so the last
    /// value typed is kept across reopenings.
    /// </summary>
    public float knownLengthMm = 100f;

    VisualElement host;
    VisualElement window;
    Label spanLabel, scaleLabel;

    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
    }

    public void SetOpen(bool open)
    {
        // Asking for the current state does nothing, so the close branch runs only when the window
        // exists and is attached.
        if (open == IsOpen) return;
        if (!open) { window.RemoveFromHierarchy(); return; }
        // If Initialize found no host, opening silently does nothing.
        if (host == null) return;
        if (window == null) Build();
        host.Add(window);
        // Closing the window later does not hide the ruler again.
        if (ruler != null) ruler.SetVisible(true);
        Refresh();
    }

    public void Toggle()
    {
        SetOpen(!IsOpen);
    }

    void Build()
    {
        window = new VisualElement { name = "measure-calibrate" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.right = 12f;
        window.style.top = 48f;
        window.style.width = 260f;
        var title = new Label("Calibrate");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        spanLabel = new Label();
        window.Add(spanLabel);
        var field = new FloatField("Real length (mm)") { value = knownLengthMm };
        field.RegisterValueChangedCallback(evt => knownLengthMm = evt.newValue);
        window.Add(field);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.Add(new Button(Save) { text = "Save" });
        row.Add(new Button(Clear) { text = "Clear" });
        row.Add(new Button(() => SetOpen(false)) { text = "Close" });
        window.Add(row);
        scaleLabel = new Label();
        window.Add(scaleLabel);
    }

    void Update()
    {
        if (IsOpen) Refresh();
    }

    void Refresh()
    {
        if (spanLabel == null) return;
        float units = ruler != null ? ruler.LengthUnits() : 0f;
        // A length of zero means no span has been laid, so the prompt replaces the reading.
        spanLabel.text = units > 0f ? "Ruler: " + units.ToString("0.####") + " model units" : "Drag the ruler across a span of known size.";
        scaleLabel.text = measureState != null && measureState.Calibrated()
            ? "Calibrated: " + measureState.mmPerUnit.ToString("0.###") + " mm per unit"
            : "Not calibrated: one unit counts as 1.0 m.";
    }

    public void Save()
    {
        float units = ruler != null ? ruler.LengthUnits() : 0f;
        // With no MeasureState, or when Calibrate returns false, the old scale is kept and the
        // prompt is shown instead.
        if (measureState == null || !measureState.Calibrate(units, knownLengthMm))
        {
            Say("Calibrate: lay the ruler across the span first, and give it a real length above zero.");
            return;
        }
        Refresh();
        // Example: 100 mm over a 0.25-unit span reports "10 cm over 0.25 units".
        Say("Calibrated: " + MeasureRulerOverlay.FormatMm(knownLengthMm) + " over " + units.ToString("0.####") + " units. Measure and true-scale export now use it.");
    }

    public void Clear()
    {
        if (measureState != null) measureState.ClearCalibration();
        Refresh();
        Say("Calibration cleared: one unit counts as 1.0 m again.");
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
