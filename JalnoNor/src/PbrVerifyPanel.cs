/*
 * Wires two buttons to a PbrVerifyChart and a PbrChannelTracer, each looked up in the scene when
 * not assigned. When both buttons already exist in the layout, they and the result label are used;
 * otherwise a row is built under the base-material section. ToggleChart flips the chart and
 * relabels its button from chart.IsShown, and Trace shows the final line of the tracer's report.
 * Messages go to the status bar, or to the Unity log when there is none.
 */
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The PBR Check row of the Base Material section: "Test Chart" shows or hides the known-answer
/// spheres (PbrVerifyChart) and "Trace Channels" prints what every painted PBR channel holds
/// (PbrChannelTracer), with the findings line shown under the buttons.
/// </summary>
public class PbrVerifyPanel : MonoBehaviour
{
    public PbrVerifyChart chart;
    public PbrChannelTracer tracer;
    public StatusBarController statusBar;

    private Button chartBtn;
    private Button traceBtn;
    private Label resultLabel;

    public void Initialize(UIDocument doc)
    {
        if (chart == null) chart = FindObjectOfType<PbrVerifyChart>(true);
        if (tracer == null) tracer = FindObjectOfType<PbrChannelTracer>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        chartBtn = root.Q<Button>("pbrverify-chart-btn");
        traceBtn = root.Q<Button>("pbrverify-trace-btn");
        resultLabel = root.Q<Label>("pbrverify-result");
        // If either button is missing, a new row with both buttons and a new result label is
        // built, replacing what the queries found.
        if (chartBtn == null || traceBtn == null)
        {
            VisualElement host = root.Q("section-base-material");
            CollapsibleSection section = host as CollapsibleSection;
            // A CollapsibleSection takes children in its Content; a plain element is used as it
            // is.
            if (section != null) host = section.Content;
            if (host == null) return;
            VisualElement row = new VisualElement { name = "pbrverify-row" };
            row.style.flexDirection = FlexDirection.Row;
            row.Add(new Label("PBR Check"));
            chartBtn = new Button { name = "pbrverify-chart-btn", text = "Test Chart",
                tooltip = "Drop known-answer calibration spheres beside the model to prove the PBR display right or wrong." };
            traceBtn = new Button { name = "pbrverify-trace-btn", text = "Trace Channels",
                tooltip = "Print what every painted PBR channel of the loaded model holds, with findings." };
            row.Add(chartBtn);
            row.Add(traceBtn);
            host.Add(row);
            resultLabel = new Label { name = "pbrverify-result" };
            resultLabel.style.whiteSpace = WhiteSpace.Normal;
            host.Add(resultLabel);
        }
        chartBtn.clicked += ToggleChart;
        traceBtn.clicked += Trace;
        RefreshChartButton();
    }

    public void ToggleChart()
    {
        if (chart == null) { Say("PBR Check: no test chart in the scene."); return; }
        bool shown = chart.Toggle();
        RefreshChartButton();
        Say(shown ? "PBR Check: test chart up - each trio of rows should match at every column." : "PBR Check: test chart removed.");
    }

    public void Trace()
    {
        if (tracer == null) { Say("PBR Check: no channel tracer in the scene."); return; }
        string report = tracer.TraceAll("");
        string[] lines = report.Split('\n');
        // Split always returns at least one element, so last is whatever follows the final
        // newline, and that text goes to the label and the status bar.
        string last = lines.Length > 0 ? lines[lines.Length - 1] : "";
        if (resultLabel != null) resultLabel.text = last;
        Say(last + " (full trace in the log)");
    }

    private void RefreshChartButton()
    {
        if (chartBtn == null) return;
        // The label follows IsShown, not the value Toggle returned.
        chartBtn.text = chart != null && chart.IsShown ? "Hide Chart" : "Test Chart";
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log(msg);
    }
}
