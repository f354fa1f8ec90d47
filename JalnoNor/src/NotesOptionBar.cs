// The Notes tool's top option bar.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shown while Notes is the picked tool: Add Note puts a new note on the view, List of Notes opens the
/// list where closed notes live on, and Show / Hide takes every note off the view and back.
/// </summary>
public class NotesOptionBar : ToolTopBar
{
    public NotesController controller;

    private ToolsPanel toolsPanel;

    protected override string BarName { get { return "notes-options"; } }
    protected override string Caption { get { return "Notes"; } }

    public void Initialize(UIDocument doc, NotesController owner)
    {
        uiDocument = doc;
        controller = owner;
        toolsPanel = owner != null ? owner.toolsPanel : null;
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
    }

    protected override void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
        base.OnDestroy();
    }

    void OnToolChanged(string tool)
    {
        ShowBar(tool == ToolsPanel.ToolNotes);
    }

    protected override void BuildContent(VisualElement panel)
    {
        AddButton(panel, "Add Note", "Put a new note on the view. Drag its arrow onto the model to pin it to a spot.",
            () => { if (controller != null) controller.AddNote(); });
        AddButton(panel, "List of Notes", "Every note, closed ones too: open them again or delete them for good.",
            () => { if (controller != null && controller.listWindow != null) controller.listWindow.Toggle(); });
        AddButton(panel, "Show / Hide", "Take every note off the view, or bring them back.",
            () => { if (controller != null) controller.ToggleFromMenu(); });
    }
}
