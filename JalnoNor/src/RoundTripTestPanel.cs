// The round-trip test's panel: runs the export-and-reimport suite and shows its progress and result.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "roundtrip-test-panel" element: a Run button, the suite's status line and a
/// progress readout that follows the running suite, and the output folder once it has finished.
/// </summary>
public class RoundTripTestPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public RoundTripSuite suite;
    public UIThemeController theme;

    private Button runButton;
    private Label statusLabel;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Passing true lets FindObjectOfType also find inactive objects, so a disabled suite or
        // theme is still picked up.
        if (suite == null) suite = FindObjectOfType<RoundTripSuite>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // A non-null runButton means the panel is already built, so a repeat call only refreshes
        // references and adds no second set of controls or second OnFinished subscription.
        if (runButton != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("roundtrip-test-panel");
        if (host == null) return;
        host.Add(SidebarSliderRow.Heading("ROUND TRIP TEST"));
        runButton = new Button(Run);
        runButton.text = "Run Round Trip";
        runButton.tooltip = "Export the test shapes in every format, load them back and compare.";
        runButton.AddToClassList("tbtn");
        AccentHoverButton.AttachAll(theme, runButton);
        host.Add(runButton);
        statusLabel = new Label();
        statusLabel.AddToClassList("tint-note");
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        host.Add(statusLabel);
        // Subscribed once, together with building the controls; OnDestroy removes it again.
        if (suite != null) suite.OnFinished += Finished;
        Show();
    }

    private void Run()
    {
        // Clicks during a run are ignored, so two runs never overlap.
        if (suite == null || suite.isRunning) return;
        suite.Run();
        Show();
    }

    private void Update()
    {
        // Polls every frame during a run so the percentage follows the suite; once the run stops,
        // Finished paints the final state.
        if (suite != null && suite.isRunning) Show();
    }

    private void Finished()
    {
        Show();
        // Appended after Show has written the final status line; the next Show replaces the whole
        // text, folder line included.
        if (statusLabel != null) statusLabel.text += "\nFiles: " + RoundTripSuite.OutputFolder();
    }

    private void Show()
    {
        // Nothing exists until Initialize finds the host element, so calls before that do nothing.
        if (statusLabel == null) return;
        if (suite == null)
        {
            statusLabel.text = "The round-trip suite is not available in this session.";
            runButton.SetEnabled(false);
            return;
        }
        runButton.SetEnabled(!suite.isRunning);
        statusLabel.text = suite.isRunning
            ? suite.statusLine + " (" + Mathf.RoundToInt(suite.progress01 * 100f) + "%)"
            : suite.statusLine;
    }

    private void OnDestroy()
    {
        if (suite != null) suite.OnFinished -= Finished;
    }
}
