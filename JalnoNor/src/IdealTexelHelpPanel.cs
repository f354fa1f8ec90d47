/*
 * Fills the existing ideal-texel-help-sidebar element with a header, fixed help text and a label
 * showing the scanner's latest Summary. Initialize clears the sidebar first and subscribes Refresh
 * to OnScanned, so the reading updates after every scan; OnDestroy removes that subscription. The
 * X button looks up the ModeController and asks it to close the help.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Ideal Texels help, shown in the ideal-texel-help-sidebar: what texel density is, how to
/// set the scale and the target, what the colours mean, and the last reading. X goes back to
/// Paint.
/// </summary>
public class IdealTexelHelpPanel : MonoBehaviour
{
    public IdealTexelScanner scanner;

    VisualElement host;
    Label readingLabel;

    const string Body =
        "Texel density is how many texture pixels cover one real metre of the surface (px/m). "
        + "Parts with too few look blurry up close; parts with far more than the rest waste memory.\n\n"
        + "1. Set the scale: drag the Ruler's ends over something one metre long and press Use ruler, "
        + "or type the model's real Height.\n"
        + "2. Set the Target: type it, or press Tune and record your closest and usual views.\n"
        + "3. Press Show. Green is on target; orange to red is too stretched (too few px/m); "
        + "cyan to blue is too dense. Grey triangles have no UV area.";

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        host = doc.rootVisualElement.Q("ideal-texel-help-sidebar");
        // If that element is missing, nothing is built and no subscription is made.
        if (host == null) return;
        host.Clear();
        var header = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.SpaceBetween, alignItems = Align.Center } };
        header.Add(new Label("Ideal Texels") { style = { unityFontStyleAndWeight = FontStyle.Bold, fontSize = 14f } });
        header.Add(new Button(Close) { text = "X", tooltip = "Close" });
        host.Add(header);
        host.Add(new Label(Body) { style = { whiteSpace = WhiteSpace.Normal, marginTop = 6f } });
        readingLabel = new Label { style = { whiteSpace = WhiteSpace.Normal, marginTop = 10f } };
        host.Add(readingLabel);
        if (scanner != null) scanner.OnScanned += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (scanner != null) scanner.OnScanned -= Refresh;
    }

    void Refresh()
    {
        if (readingLabel == null) return;
        // Shows empty text when there is no scanner.
        readingLabel.text = scanner != null ? "Last reading: " + scanner.Summary() : "";
    }

    void Close()
    {
        // Looked up on each press, and the true argument includes inactive objects.
        ModeController mc = FindObjectOfType<ModeController>(true);
        if (mc != null) mc.CloseIdealTexelHelp();
    }
}
