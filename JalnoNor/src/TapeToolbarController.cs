// The masking-tape buttons on the viewport toolbar: edit the tape, undo and redo tape edits, clear it.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the layout's "tape-edit-btn" (and the dock's "tape-btn"), "tape-undo-btn", "tape-redo-btn" and "tape-clear-btn" (each optional)
/// to the PaintMask, opens the mask panel while tape is being edited, and lights the edit button while
/// edit mode is on.
/// </summary>
public class TapeToolbarController : MonoBehaviour
{
    public UIDocument uiDocument;
    public PaintMask paintMask;
    public MaskPanel maskPanel;
    public UIThemeController theme;

    private Button editButton;
    private Button clearButton;
    private bool shownEdit;
    private bool shownTape;

    public void Initialize(UIDocument doc, PaintMask mask, MaskPanel panel)
    {
        uiDocument = doc;
        paintMask = mask;
        maskPanel = panel;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        editButton = Wire(root, "tape-edit-btn", ToggleEdit);
        // The dock's Masking Tape button toggles tape editing the same way.
        Wire(root, "tape-btn", ToggleEdit);
        Wire(root, "tape-undo-btn", () => { if (paintMask != null) paintMask.TryUndo(); });
        Wire(root, "tape-redo-btn", () => { if (paintMask != null) paintMask.TryRedo(); });
        clearButton = Wire(root, "tape-clear-btn", () => { if (paintMask != null) paintMask.ClearAllTape(); });
        Show();
    }

    private static Button Wire(VisualElement root, string name, System.Action onClick)
    {
        Button b = root.Q<Button>(name);
        if (b != null) b.clicked += onClick;
        return b;
    }

    private void ToggleEdit()
    {
        if (paintMask == null) return;
        bool on = !paintMask.maskEditMode;
        paintMask.SetMaskEditMode(on);
        if (maskPanel != null)
        {
            if (on) maskPanel.Open();
            else maskPanel.Close();
        }
        Show();
    }

    private void Update()
    {
        if (paintMask != null && (paintMask.maskEditMode != shownEdit || paintMask.hasTape != shownTape)) Show();
    }

    private void Show()
    {
        shownEdit = paintMask != null && paintMask.maskEditMode;
        shownTape = paintMask != null && paintMask.hasTape;
        if (editButton != null && theme != null) theme.SetAccentBorder(editButton, shownEdit);
        if (clearButton != null) clearButton.SetEnabled(shownTape);
    }
}
