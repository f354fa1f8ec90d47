using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Export;

/// <summary>
/// The export target pick list in the export panel, with a description of the active target under it
/// and a "More..." button that opens the window for the less common exports.
/// </summary>
public class ExportSettingsPanel : MonoBehaviour
{
    public ExportTargetSettings settings;
    public ExportWindowController exportWindow;      // opened by "More..."

    private DarkDropdown targetDropdown;
    private VisualElement targetSlot;
    private Label descLabel;
    private Button moreButton;

    /// targetSettings and window are optional; null keeps the values already assigned.
    public void Initialize(UIDocument doc, ExportTargetSettings targetSettings, ExportWindowController window)
    {
        // A null argument keeps the value already assigned, for example one set in the Inspector.
        if (targetSettings != null) settings = targetSettings;
        if (window != null) exportWindow = window;
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        targetSlot = root.Q<VisualElement>("export-target-slot");
        descLabel = root.Q<Label>("export-target-desc");
        moreButton = root.Q<Button>("export-more-btn");

        if (targetSlot != null)
        {
            // Cleared first so calling Initialize again does not add a second dropdown.
            targetSlot.Clear();
            targetDropdown = new DarkDropdown();
            targetDropdown.name = "export-target-dropdown";
            targetDropdown.SetChoices(ExportTargetCatalog.Labels());
            targetDropdown.onIndexChanged += OnTargetPicked;
            targetSlot.Add(targetDropdown);
        }

        if (moreButton != null)
        {
            moreButton.tooltip = "Roblox clothing, the R15 body kit, Polytoria clothing and grass - the exports that are their own kind of file.";
            moreButton.clicked += OnMoreClicked;
        }

        // Other code can change the target, and this keeps the panel in step. Each Initialize call
        // subscribes again, so calling it twice means two Refresh calls per change.
        if (settings != null) settings.OnTargetChanged += OnTargetChangedExternally;

        Refresh();
    }

    private void OnDestroy()
    {
        if (settings != null) settings.OnTargetChanged -= OnTargetChangedExternally;
        // Closes the dropdown's popup so it is not left open once the panel is destroyed.
        if (targetDropdown != null) targetDropdown.ClosePopup();
    }

    /// <summary>Re-reads the setting and repaints the dropdown and the description.</summary>
    public void Refresh()
    {
        // With no settings object the panel shows the catalog default.
        ExportTarget t = settings != null ? settings.GetTarget() : ExportTargetCatalog.Default;
        if (targetDropdown != null) targetDropdown.SetIndex(ExportTargetCatalog.IndexOf(t));
        if (descLabel != null)
        {
            descLabel.text = ExportTargetCatalog.Description(t);
            descLabel.style.whiteSpace = WhiteSpace.Normal;
        }
    }

    private void OnTargetChangedExternally(ExportTarget t)
    {
        Refresh();
    }

    private void OnTargetPicked(int index)
    {
        if (settings == null || targetDropdown == null) return;
        // The index is stored, and Refresh then shows what settings reports, which may differ from
        // the raw pick.
        settings.SetTargetIndex(index);
        Refresh();
    }

    private void OnMoreClicked()
    {
        if (exportWindow != null) exportWindow.Show();
    }
}
