// The Polytoria tool's top bar: the body picker, Guide and Head Lock switches, the Clothing export and More...

using System.Collections.Generic;
using UnityEngine.UIElements;

/// <summary>
/// Fills the shared top bar with a body dropdown and four buttons. Button clicks act on the tool or
/// the avatar and then resync the bar's lit and enabled states.
/// </summary>
public class PolytoriaOptionBar : ToolTopBar
{
    public PolytoriaTool tool;
    public PolytoriaAvatarController avatar;
    public PolytoriaBodyCatalog bodies;
    public PolytoriaOptionsPanel optionsPanel;

    private DarkDropdown bodyDrop;
    private Button guideButton;
    private Button headButton;
    private Button moreButton;

    public void SetVisible(bool on)
    {
        // Each show re-reads the current states, and each hide closes the dropdown's popup.
        ShowBar(on);
        if (on) SyncFromTool();
        else if (bodyDrop != null) bodyDrop.ClosePopup();
    }

    /// <summary>Puts the body, guide, head-lock and More states on the bar.</summary>
    public void SyncFromTool()
    {
        // Nothing is synced until the bar has been built.
        if (barRoot == null) return;
        if (bodyDrop != null && bodies != null && avatar != null)
        {
            // Dropdown rows are built in catalogue order, so a catalogue index is also a row
            // index. A body that is not in the catalogue (-1) leaves the dropdown as it is.
            int index = bodies.IndexOf(avatar.CurrentBodyName());
            if (index >= 0 && bodyDrop.GetIndex() != index) bodyDrop.SetIndex(index);
        }
        SetLit(guideButton, avatar != null && avatar.IsGuideVisible());
        // The Guide button is disabled when the avatar has no guide layer to show.
        if (guideButton != null) guideButton.SetEnabled(avatar != null && avatar.HasGuideLayer());
        SetLit(headButton, avatar != null && avatar.IsHeadLocked());
        SetLit(moreButton, tool != null && tool.MoreOpen());
    }

    protected override string BarName { get { return "polytoria-options"; } }
    protected override string Caption { get { return "Polytoria"; } }

    protected override void BuildContent(VisualElement panel)
    {
        bodyDrop = new DarkDropdown();
        bodyDrop.name = "polytoria-body-dropdown";
        bodyDrop.theme = theme;
        bodyDrop.valuePrefix = "Body: ";
        var names = new List<string>();
        var notes = new List<string>();
        // Without a body catalogue, the dropdown has no rows.
        int count = bodies != null ? bodies.Count : 0;
        for (int i = 0; i < count; i++)
        {
            names.Add(bodies.NameOf(i));
            notes.Add(bodies.NoteOf(i));
        }
        bodyDrop.SetChoices(names);
        bodyDrop.SetRowTooltips(notes);
        bodyDrop.tooltip = "The Polytoria body to paint on. Your paint comes along to the new body.";
        bodyDrop.style.width = 170f;
        bodyDrop.style.flexShrink = 0f;
        // The chosen row index goes straight to the tool as a catalogue index.
        bodyDrop.onIndexChanged += i => { if (tool != null) tool.PickBody(i); };
        panel.Add(bodyDrop);

        guideButton = AddButton(panel, "Guide", "Show or hide the template guide layer.",
            () => { if (avatar != null) avatar.ToggleGuide(); SyncFromTool(); });
        headButton = AddButton(panel, "Lock Head", "Keep paint off the head (the face has its own export).",
            () => { if (avatar != null) avatar.ToggleHeadLock(); SyncFromTool(); });
        // Export is a one-shot action, so this button keeps no reference and has no lit state.
        AddButton(panel, "Clothing PNG", "Write the clothing texture to upload to Polytoria.",
            () => { if (tool != null) tool.ExportClothing(); });
        moreButton = AddButton(panel, "More...", "The Polytoria settings sidebar.",
            () => { if (tool != null) tool.ToggleMore(); SyncFromTool(); });
    }

    protected override void OnDestroy()
    {
        // The open popup is closed before the base class tears the bar down.
        if (bodyDrop != null) bodyDrop.ClosePopup();
        base.OnDestroy();
    }
}
