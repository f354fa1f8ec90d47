using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "Normal map from albedo" in the collapsible section "section-normal-from-albedo".
///
/// One button: the first press estimates the map and shows it on the model as a preview,
/// which the radius and strength sliders re-run live; the second press ("Apply") commits it.
/// Cancel, collapsing the section, or changing the submesh selection discards the preview.
/// </summary>
public class DetailNormalPanel : MonoBehaviour
{
    public DetailNormalExtractor extractor;
    public PbrChannelsPanel channelsPanel;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;
    public PbrViewCascade viewCascade;

    private Slider radiusSlider;
    private Slider strengthSlider;
    private Label radiusValue;
    private Label strengthValue;
    private Button goBtn;
    private Button cancelBtn;
    private Label status;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        // Without an extractor no callbacks are wired, so the panel stays inert.
        if (extractor == null) return;

        var root = doc.rootVisualElement;

        radiusSlider = root.Q<Slider>("normal-albedo-radius-slider");
        strengthSlider = root.Q<Slider>("normal-albedo-strength-slider");
        radiusValue = root.Q<Label>("normal-albedo-radius-value");
        strengthValue = root.Q<Label>("normal-albedo-strength-value");

        goBtn = root.Q<Button>("normal-albedo-go-btn");
        cancelBtn = root.Q<Button>("normal-albedo-cancel-btn");
        status = root.Q<Label>("normal-albedo-status");

        if (radiusSlider != null)
        {
            // The extractor starts from the sliders' current values so the first preview matches
            // what the user sees.
            extractor.radiusTexels = radiusSlider.value;
            radiusSlider.RegisterValueChangedCallback(evt =>
            {
                extractor.radiusTexels = evt.newValue;
                if (radiusValue != null) radiusValue.text = evt.newValue.ToString("0.0");
                // Every slider move re-runs the estimate while a preview is open; Tick does
                // nothing otherwise.
                Tick();
            });
        }
        if (strengthSlider != null)
        {
            extractor.strength = strengthSlider.value;
            strengthSlider.RegisterValueChangedCallback(evt =>
            {
                extractor.strength = evt.newValue;
                if (strengthValue != null) strengthValue.text = evt.newValue.ToString("0.00");
                Tick();
            });
        }

        if (goBtn != null) goBtn.clicked += Go;
        if (cancelBtn != null) cancelBtn.clicked += () => Close(keep: false);

        // Collapsing the section discards a preview that was not applied.
        var section = root.Q<CollapsibleSection>("section-normal-from-albedo");
        if (section != null)
            section.OnToggled += collapsed => { if (collapsed) Close(keep: false); };

        if (submeshSelection != null)
        {
            // Removing before adding keeps a second Initialize from subscribing twice.
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
            submeshSelection.OnSelectionChanged += HandleSelectionChanged;
        }

        RefreshButtons();
    }

    private void Go()
    {
        if (extractor == null) return;
        // The same button commits while a preview is open.
        if (extractor.previewing) { Close(keep: true); return; }
        Open();
    }

    /// <summary>
    /// Starts a preview, estimates the map once, shows it on the model, and runs the view cascade.
    /// </summary>
    public void Open()
    {
        if (extractor == null) return;
        if (!extractor.BeginPreview()) { Report(extractor.lastFailure); return; }

        // Run the first estimate now rather than waiting for the next slider move.
        if (!extractor.UpdatePreview())
        {
            // lastFailure is read before CancelPreview, which may overwrite it.
            string why = extractor.lastFailure;
            extractor.CancelPreview();
            RefreshButtons();
            Report(why);
            return;
        }

        RefreshButtons();
        string cascade = RunViewCascade();

        string message = string.IsNullOrEmpty(extractor.lastTangentNote)
            ? "Previewing. Drag the sliders to tune, then Apply."
            : extractor.lastTangentNote;
        if (!string.IsNullOrEmpty(cascade)) message = message + " " + cascade;
        Report(message);
    }

    /// <summary>
    /// Runs the view cascade over the selected submesh, or over everything when none is selected.
    /// Returns the cascade's status text, empty when no viewCascade is assigned.
    /// </summary>
    public string RunViewCascade()
    {
        if (viewCascade == null) return "";

        // An index below zero means no submesh is selected, so the cascade runs over everything.
        int submeshIndex = submeshSelection != null ? submeshSelection.SelectedIndex : -1;
        if (submeshIndex < 0) return viewCascade.Run();
        var indices = new List<int>(1);
        indices.Add(submeshIndex);
        return viewCascade.Run(indices);
    }

    /// <summary>
    /// Re-runs the estimate after a slider change while a preview is open; closes the preview on failure.
    /// </summary>
    private void Tick()
    {
        if (extractor == null || !extractor.previewing) return;
        if (!extractor.UpdatePreview())
        {
            // Read before Close, whose cancel may change it.
            string why = extractor.lastFailure;
            Close(keep: false);
            Report(why);
        }
    }

    public void Close(bool keep)
    {
        if (extractor == null) return;
        // Sampled before commit or cancel, which end the preview.
        bool wasPreviewing = extractor.previewing;

        if (keep) extractor.CommitPreview();
        else extractor.CancelPreview();

        RefreshButtons();
        // Commit or cancel are still called when nothing was previewing, but no message is shown
        // then.
        if (!wasPreviewing) return;

        if (keep)
        {
            // Committing writes a channel, so the channel allocation shown in the PBR panel is
            // refreshed.
            if (channelsPanel != null) channelsPanel.RefreshAllocation();

            bool willShow = viewCascade != null && viewCascade.paintEngine != null
                            && viewCascade.paintEngine.useSmpPbrDisplay;
            Report(willShow
                ? "Written to the Normal channel."
                : "Written to the Normal channel. Turn PBR Display on to see it.");
        }
        else
        {
            Report("Canceled. The Normal channel is back as it was.");
        }
    }

    private void RefreshButtons()
    {
        bool previewing = extractor != null && extractor.previewing;

        // While a preview is open the button commits it; otherwise it starts one.
        if (goBtn != null)
        {
            goBtn.text = previewing ? "Apply" : "Preview";
            goBtn.tooltip = previewing
                ? "Keep this normal map. One Ctrl+Z takes the whole thing back."
                : "Estimate a normal map from this part's color and show it on the model. "
                + "Nothing is committed until you press Apply.";
        }
        if (cancelBtn != null) cancelBtn.style.display = previewing ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void HandleSelectionChanged(int index)
    {
        if (extractor != null && extractor.previewing) Close(keep: false);
    }

    private void Report(string message)
    {
        // Empty messages are dropped so an existing status is not blanked.
        if (string.IsNullOrEmpty(message)) return;
        if (status != null) status.text = message;
        if (statusBar != null) statusBar.SetStatus(message);
    }

    private void OnDestroy()
    {
        // Unsubscribed so the selection controller does not keep calling into a destroyed panel.
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
    }
}
