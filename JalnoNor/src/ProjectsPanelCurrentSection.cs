/*
 * Shows the current project's name and file path with Save and Save As buttons, and keeps that
 * display in step with the project manager. Build must run first: it stores the owner and manager,
 * creates the labels and buttons, then calls Refresh. Refresh re-reads the manager's name and path
 * on every call and switches the button texts and visibility from them. Both buttons forward their
 * clicks to the owning panel. Close drops every reference, so a later Refresh or click does
 * nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ProjectsPanelCurrentSection
{
    private static readonly Color NameText = new Color(0.902f, 0.914f, 0.937f);
    private static readonly Color DimText = new Color(0.541f, 0.569f, 0.627f);
    private static readonly Color LineColor = new Color(0.208f, 0.231f, 0.271f);

    private ProjectsPanelController panel;
    private ProjectManager projectManager;
    private Label nameLabel;
    private Label pathLabel;
    private VisualElement saveRow;
    private Button saveBtn;
    private Button saveAsBtn;

    public void Build(VisualElement parent, ProjectsPanelController owner, ProjectManager manager, VisualElement appRootElement)
    {
        panel = owner;
        projectManager = manager;
        // The owner and manager are stored even when parent is null, but the labels then stay
        // null, so Refresh returns at once.
        if (parent == null) return;

        nameLabel = new Label("Untitled Project");
        nameLabel.style.color = NameText;
        nameLabel.style.fontSize = 15f;
        nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        nameLabel.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(nameLabel);

        pathLabel = new Label("Not Saved");
        pathLabel.AddToClassList("modal-message");
        pathLabel.style.color = DimText;
        pathLabel.style.marginTop = 2f;
        pathLabel.style.marginBottom = 0f;
        pathLabel.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(pathLabel);

        saveRow = new VisualElement();
        saveRow.style.flexDirection = FlexDirection.Row;
        saveRow.style.alignItems = Align.Center;
        saveRow.style.justifyContent = Justify.FlexEnd;
        saveRow.style.marginTop = 10f;
        parent.Add(saveRow);

        // The Save button's text and tooltip are left empty here because Refresh fills them in.
        saveBtn = new Button();
        saveBtn.AddToClassList("modal-btn");
        saveBtn.style.marginRight = 0f;
        saveBtn.clicked += OnSaveClicked;
        saveRow.Add(saveBtn);

        saveAsBtn = new Button();
        saveAsBtn.text = "Save As...";
        saveAsBtn.AddToClassList("modal-btn");
        saveAsBtn.style.marginRight = 0f;
        saveAsBtn.tooltip = "Save this project to a new file";
        saveAsBtn.clicked += OnSaveAsClicked;
        saveRow.Add(saveAsBtn);

        // This is a 1-pixel divider line under the buttons; the -4 side margins stretch it 4
        // pixels past the content edges on each side.
        VisualElement filler = new VisualElement();
        filler.style.height = 1f;
        filler.style.backgroundColor = LineColor;
        filler.style.marginTop = 16f;
        filler.style.marginBottom = 14f;
        filler.style.marginLeft = -4f;
        filler.style.marginRight = -4f;
        parent.Add(filler);

        Refresh();
    }

    public void Refresh()
    {
        // nameLabel is null before Build, after Build with a null parent, and after Close, so this
        // guard covers all three cases.
        if (nameLabel == null) return;

        string projName = projectManager == null ? "" : projectManager.currentProjectName;
        string projPath = projectManager == null ? "" : projectManager.currentProjectFilePath;
        nameLabel.text = string.IsNullOrEmpty(projName) ? "Untitled Project" : projName;

        // With an empty path the label reads "Not Saved", the Save button reads "Save...", its
        // right margin is 0 and Save As is hidden. With a path such as "C:/a.proj" the label shows
        // that path, the button reads "Save", and the 8-pixel margin spaces it from the now
        // visible Save As.
        bool hasFile = !string.IsNullOrEmpty(projPath);
        pathLabel.text = hasFile ? projPath : "Not Saved";
        pathLabel.tooltip = hasFile ? projPath : "";

        if (saveBtn != null)
        {
            saveBtn.text = hasFile ? "Save" : "Save...";
            saveBtn.tooltip = hasFile ? "Save this project" : "Save this project to a file";
            saveBtn.style.marginRight = hasFile ? 8 : 0;
        }
        if (saveAsBtn != null) saveAsBtn.style.display = hasFile ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void Close()
    {
        panel = null;
        projectManager = null;
        nameLabel = null;
        pathLabel = null;
        saveRow = null;
        saveBtn = null;
        saveAsBtn = null;
    }

    private void OnSaveClicked()
    {
        // After Close, panel is null and the click is ignored.
        if (panel != null) panel.SaveCurrentOrOpen();
    }

    private void OnSaveAsClicked()
    {
        if (panel != null) panel.SaveAs();
    }
}
