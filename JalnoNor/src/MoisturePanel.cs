/*
 * Initialize fills in missing references from the scene and removes any block left by an earlier
 * call. It then builds the heading, two sliders that write straight into the darkener's fields,
 * the run button and a hidden readout. Update checks every half second whether the darkener can
 * run, and sets the button's enabled state and tooltip to match. Run starts the darkener with a
 * progress callback to the status bar and a completion callback that shows the result or failure
 * in the readout; Show also posts it to the status bar as a status or a warning.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Moisture section: Wetness and Beading point sliders and "Wet the Model", which has the
/// MoistureDarkener write its Multiply Moisture layer (rough surfaces darken, polished ones stay
/// dry). The button is disabled with the reason shown while the darkener cannot run. Built in
/// code into #section-moisture, or appended after the PBR display warning's block when the
/// layout has no such section.
/// </summary>
public class MoisturePanel : MonoBehaviour
{
    public MoistureDarkener darkener;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// Element name used to find and remove an earlier block, so calling Initialize twice does not
    /// add a second set of controls.
    /// </summary>
    public const string BlockName = "moisture-block";

    Slider wetnessSlider, beadingSlider;
    Button runBtn;
    Label readout;
    float nextCheck;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        if (darkener == null) darkener = FindObjectOfType<MoistureDarkener>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement existing = root.Q(BlockName);
        if (existing != null) existing.RemoveFromHierarchy();

        VisualElement host = root.Q("section-moisture");
        CollapsibleSection section = host as CollapsibleSection;
        // When the section is collapsible, controls go into its content element rather than beside
        // its header.
        if (section != null) host = section.Content;
        VisualElement anchor = null;
        // The warning is used as an anchor only when there is no section; the block is then
        // inserted directly after it in its parent.
        if (host == null)
        {
            anchor = root.Q("pbr-display-warning");
            if (anchor == null || anchor.parent == null)
            {
                Debug.LogWarning("[MoisturePanel] Neither #section-moisture nor #pbr-display-warning found - Moisture controls were not added.");
                return;
            }
        }

        var block = new VisualElement { name = BlockName };
        var title = new Label("MOISTURE");
        title.AddToClassList("mesh-section-label");
        title.style.marginTop = 14;
        block.Add(title);
        var caption = new Label("Wet the model: rough surfaces darken, polished ones stay dry. Adds a Multiply layer named Moisture; run again to redo it.");
        caption.AddToClassList("tint-note");
        block.Add(caption);

        wetnessSlider = new Slider("Wetness", 0f, 1f) { tooltip = "How dark the roughest surfaces get" };
        // SetValueWithoutNotify shows the darkener's current value without firing the callback;
        // 0.35 and 0.25 appear only when there is no darkener.
        wetnessSlider.SetValueWithoutNotify(darkener != null ? darkener.wetness : 0.35f);
        // Slider changes go straight into the darkener; the panel keeps no copy.
        wetnessSlider.RegisterValueChangedCallback(e => { if (darkener != null) darkener.wetness = e.newValue; });
        block.Add(wetnessSlider);
        beadingSlider = new Slider("Beading point", 0f, 1f) { tooltip = "Roughness at or below this stays dry - water beads off polished surfaces" };
        beadingSlider.SetValueWithoutNotify(darkener != null ? darkener.beadingPoint : 0.25f);
        beadingSlider.RegisterValueChangedCallback(e => { if (darkener != null) darkener.beadingPoint = e.newValue; });
        block.Add(beadingSlider);

        runBtn = new Button(Run) { text = "Wet the Model", tooltip = "Write the Moisture layer from the painted Roughness" };
        runBtn.AddToClassList("stamp-action-btn");
        runBtn.style.marginTop = 6;
        AccentHoverButton.Attach(runBtn, theme);
        block.Add(runBtn);

        readout = new Label("");
        readout.AddToClassList("tint-note");
        readout.style.display = DisplayStyle.None;
        block.Add(readout);

        if (host != null) host.Add(block);
        else anchor.parent.Insert(anchor.parent.IndexOf(anchor) + 1, block);
    }

    void Update()
    {
        // The check runs at most every 0.5 s of unscaled time, so it keeps running while the time
        // scale is zero.
        if (runBtn == null || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.5f;
        string why = "";
        // running is tested before CanRun, so a run in progress disables the button without
        // calling CanRun, and why then stays empty.
        bool can = darkener != null && !darkener.running && darkener.CanRun(out why);
        runBtn.SetEnabled(can);
        // Tooltip priority: no darkener first, then a run in progress, then CanRun's reason.
        runBtn.tooltip = can ? "Write the Moisture layer from the painted Roughness"
            : (darkener == null ? "Moisture is not available." : darkener.running ? "Wetting the model..." : why);
    }

    public void Run()
    {
        if (darkener == null) { Show("Moisture is not available.", true); return; }
        // The first callback's p is shown as a rounded percentage, e.g. 0.42 shows 42%; the second
        // gets whether the run succeeded and falls back to fixed text when the darkener left no
        // report or failure.
        bool started = darkener.Run(
            (p, msg) => { if (statusBar != null && !string.IsNullOrEmpty(msg)) statusBar.SetStatus("Moisture: " + msg + " (" + Mathf.RoundToInt(p * 100f) + "%)"); },
            ok => Show(ok ? (string.IsNullOrEmpty(darkener.lastReport) ? "Moisture layer written." : darkener.lastReport)
                          : (string.IsNullOrEmpty(darkener.lastFailure) ? "Moisture did not finish." : darkener.lastFailure), !ok));
        // A refused start is shown as a warning using lastFailure; if that is empty, Show hides
        // the readout and posts nothing.
        if (!started) Show(darkener.lastFailure, true);
    }

    void Show(string msg, bool warn)
    {
        if (readout != null)
        {
            readout.text = msg ?? "";
            // An empty message hides the readout instead of leaving a blank line.
            readout.style.display = string.IsNullOrEmpty(msg) ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (statusBar == null || string.IsNullOrEmpty(msg)) return;
        if (warn) statusBar.SetWarning(msg); else statusBar.SetStatus(msg);
    }
}
