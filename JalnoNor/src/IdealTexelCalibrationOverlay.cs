/*
 * Builds a hidden tune box whose visibility follows calibrator.tuning rather than a flag of its
 * own. Update copies that flag to the box every frame, so other code that sets tuning, such as the
 * option bar's Tune button, also opens or closes the box. While the box is shown, each frame
 * rewrites the live screen pixels per metre, the recorded close and typical readings, and the
 * scanner's target. The buttons forward to calibrator methods and do nothing when there is no
 * calibrator.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Ideal Texels tune box, up while the calibrator is tuning: the screen's pixels per metre at
/// the current view, live, with buttons to record it as the close or typical reading and to take
/// the suggested target.
/// </summary>
public class IdealTexelCalibrationOverlay : MonoBehaviour
{
    public IdealTexelCalibrator calibrator;

    VisualElement box;
    Label liveLabel, readingsLabel;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        box = new VisualElement { name = "ideal-texel-tune" };
        box.style.position = Position.Absolute;
        box.style.right = 16f;
        box.style.top = 80f;
        box.style.width = 260f;
        box.style.paddingLeft = 10f; box.style.paddingRight = 10f; box.style.paddingTop = 8f; box.style.paddingBottom = 8f;
        box.style.backgroundColor = new Color(0.12f, 0.12f, 0.14f, 0.94f);
        box.style.display = DisplayStyle.None;
        box.Add(new Label("Ideal Texels - tune target") { style = { unityFontStyleAndWeight = FontStyle.Bold, marginBottom = 4f } });
        box.Add(new Label("Zoom to your closest working view and press Close; then your usual distance and press Typical.") { style = { whiteSpace = WhiteSpace.Normal, marginBottom = 6f } });
        liveLabel = new Label();
        box.Add(liveLabel);
        readingsLabel = new Label { style = { marginBottom = 6f } };
        box.Add(readingsLabel);
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
        row.Add(new Button(() => { if (calibrator != null) calibrator.TakeCloseReading(); }) { text = "Close", tooltip = "Record this view as your closest working view" });
        row.Add(new Button(() => { if (calibrator != null) calibrator.TakeTypicalReading(); }) { text = "Typical", tooltip = "Record this view as your usual working distance" });
        row.Add(new Button(() => { if (calibrator != null) calibrator.ApplySuggestedTarget(); }) { text = "Use as target", tooltip = "Set the target density from the close reading (or the typical one when no close reading was taken)" });
        row.Add(new Button(() => SetOpen(false)) { text = "Done" });
        box.Add(row);
        doc.rootVisualElement.Add(box);
    }

    /// <summary>
    /// With no calibrator this stays false, so Toggle always calls SetOpen(true).
    /// </summary>
    public bool IsOpen { get { return calibrator != null && calibrator.tuning; } }

    public void SetOpen(bool on)
    {
        // Writing tuning is what keeps the box up; without this, Update would hide the box again
        // on the next frame.
        if (calibrator != null) calibrator.tuning = on;
        if (box != null) box.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void Toggle() { SetOpen(!IsOpen); }

    void Update()
    {
        if (box == null || calibrator == null) return;
        bool show = calibrator.tuning;
        // Applied every frame, which overrides SetOpen whenever tuning was changed somewhere else.
        box.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;
        // Rounded to a whole number, so 1536.6 shows as 1537.
        liveLabel.text = "This view: " + Mathf.RoundToInt(calibrator.ScreenPixelsPerMeter()) + " screen px per metre";
        // The target shows "-" when the calibrator has no scanner.
        readingsLabel.text = "Close: " + Reading(calibrator.closeReading) + "   Typical: " + Reading(calibrator.typicalReading)
            + "\nTarget now: " + (calibrator.scanner != null ? Mathf.RoundToInt(calibrator.scanner.target) + " px/m" : "-");
    }

    static string Reading(float v)
    {
        // A reading of zero or less means it has not been recorded, so 0 shows "not taken" and
        // 812.4 shows "812 px/m".
        return v > 0f ? Mathf.RoundToInt(v) + " px/m" : "not taken";
    }
}
