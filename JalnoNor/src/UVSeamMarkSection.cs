using UnityEngine;
using UnityEngine.UIElements;

// =============================================================================
// UVSeamMarkSection - the panel's Marking section.
//
// COUNT UPDATES IN PLACE
//   countLabel is built once and Refresh assigns it TEXT. It is never removed
//   from the tree and never rebuilt, so it keeps its measured width.
// =============================================================================
public class UVSeamMarkSection
{
    public UVSeamMarkInstaller installer;
    public Label countLabel;              // updated IN PLACE; never removed from the tree
    public Button markButton, clearButton;

    public VisualElement Build(System.Action onLeaveToMark)
    {
        // Includes inactive objects so the installer is found even while its tool is switched off.
        installer = Object.FindAnyObjectByType<UVSeamMarkInstaller>(FindObjectsInactive.Include);

        VisualElement root = new VisualElement { style = { marginTop = 16 } };

        Label header = new Label("Marked seams");
        header.style.unityFontStyleAndWeight = FontStyle.Bold;
        root.Add(header);

        countLabel = new Label();
        countLabel.style.whiteSpace = WhiteSpace.Normal;
        countLabel.style.fontSize = 11;
        countLabel.style.color = new Color(0.60f, 0.61f, 0.65f, 1f);
        countLabel.style.marginTop = 3;
        root.Add(countLabel);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6;
        root.Add(row);

        markButton = new Button();
        markButton.text = "Mark on the model";
        markButton.AddToClassList("modal-btn");
        markButton.clicked += () => {
            // Select the tool through the tools panel when there is one, so the
            // panel's own state follows; otherwise switch the installer directly.
            ToolsPanel tools = Object.FindAnyObjectByType<ToolsPanel>(FindObjectsInactive.Include);
            if (tools != null) tools.SelectTool("uvseammark");
            else if (installer != null) installer.SetToolActive(true);  // still works headless
            // Called after switching the tool, so the caller can leave the panel for the model.
            if (onLeaveToMark != null) onLeaveToMark();
        };
        row.Add(markButton);

        clearButton = new Button();
        clearButton.text = "Clear";
        clearButton.AddToClassList("modal-btn");
        clearButton.style.marginLeft = 6;
        clearButton.clicked += () => {
            if (installer != null && installer.controller != null) installer.controller.ClearAll();
            // Runs even without a controller, so the label still reflects the current count.
            Refresh();
        };
        row.Add(clearButton);

        Refresh();
        return root;
    }

    // Updates the count text and the button states from the current marks.
    public void Refresh()
    {
        // Refresh may be called before Build; there is no label to update then.
        if (countLabel == null) return;  // panel not built yet

        int count = installer != null && installer.marks != null ? installer.marks.markCount : 0;

        if (installer == null)
        {
            countLabel.text = "Seam marking is not available in this session.";
            if (markButton != null) markButton.SetEnabled(false);
            if (clearButton != null) clearButton.SetEnabled(false);
            return;
        }

        if (count == 0)
            countLabel.text = "None. xatlas will choose every seam itself. Mark edges on the model to force cuts where you want them - a seam only splits the UVs if it goes all the way around, and the rebuild says so afterwards if it did not. A click marks a whole ring; shift-click takes one off again.";
        else
            countLabel.text = count + (count == 1 ? " edge" : " edges") + " marked. This rebuild will cut along them, and may still add seams of its own inside each region.";

        if (markButton != null) markButton.SetEnabled(true);
        // Clear is only offered when there is something to clear; Mark stays enabled whenever an
        // installer exists.
        if (clearButton != null) clearButton.SetEnabled(count > 0);
    }
}
