// The project's Projects window: the current project with Save / Save As, Open..., and the recent projects; also the save and open commands themselves.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A modal card over the app. The top section is <see cref="ProjectsPanelCurrentSection"/>;
/// below it an Open button and one row per recent project. The commands work without the card:
/// Save writes the current file (or asks for one), Save As always asks.
/// </summary>
public class ProjectsPanelController : MonoBehaviour
{
    public ProjectManager projectManager;
    public AppManager appManager;

    private UIDocument uiDocument;
    private VisualElement overlay;
    private VisualElement recentList;
    private ProjectsPanelCurrentSection current;

    /// <summary>
    /// The panel counts as open only once it has been built and its overlay is showing; before the
    /// first Open the overlay is null, so this is false.
    /// </summary>
    public bool IsOpen { get { return overlay != null && overlay.style.display == DisplayStyle.Flex; } }

    public void Initialize(UIDocument doc, ProjectManager manager, AppManager app)
    {
        uiDocument = doc;
        projectManager = manager;
        appManager = app;
        // Any save or open result from the manager rebuilds the panel, but only while it is
        // showing, so a closed panel does no work and is rebuilt fresh by Open instead.
        if (projectManager != null) projectManager.OnResult += (ok, message) => { if (IsOpen) Refresh(); };
    }

    public void Open()
    {
        // The card is built lazily on the first Open, because it needs the UI document passed to
        // Initialize.
        if (overlay == null) Build();
        // Build leaves the overlay null when there is no document or root, so opening before
        // Initialize does nothing.
        if (overlay == null) return;
        // Refresh runs before the overlay is shown, so the recent list and current section never
        // appear stale for a frame.
        Refresh();
        overlay.style.display = DisplayStyle.Flex;
        // Moves the overlay after the root's other children so the dimmed backdrop covers
        // everything added since it was built.
        overlay.BringToFront();
    }

    public void Close()
    {
        if (overlay != null) overlay.style.display = DisplayStyle.None;
    }

    /// <summary>Asks for a project file and opens it.</summary>
    public void OpenFromDialog()
    {
        IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel("Open Project", ProjectManager.DefaultFolder(),
            new[] { new TriLibCore.SFB.ExtensionFilter("JalnoNor project", OSDocumentTypes.ProjectExtensions) }, false);
        // A cancelled dialog comes back null, empty or with an empty name; all of these are
        // ignored rather than passed to OpenProject.
        if (picks == null || picks.Count == 0 || picks[0] == null || string.IsNullOrEmpty(picks[0].Name)) return;
        OpenProject(picks[0].Name);
    }

    public bool OpenProject(string path)
    {
        if (projectManager == null) return false;
        bool ok = projectManager.OpenProject(path);
        // The panel closes only on success, so a failed open leaves it up for another choice.
        if (ok) Close();
        return ok;
    }

    /// <summary>Saves to the project's file, or asks where when it has none yet.</summary>
    public void SaveCurrentOrOpen()
    {
        if (projectManager == null) return;
        // With no file path yet the session has never been saved, so Save falls through to the
        // Save As dialog.
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath)) SaveAs();
        else projectManager.SaveCurrentProject();
    }

    public void SaveAs()
    {
        if (projectManager == null) return;
        // A session without a name is offered as "Untitled" in the dialog.
        string name = string.IsNullOrEmpty(projectManager.currentProjectName) ? "Untitled" : projectManager.currentProjectName;
        // The default folder is created first so the dialog can start inside it on a first run.
        Directory.CreateDirectory(ProjectManager.DefaultFolder());
        TriLibCore.SFB.ItemWithStream pick = NativeDialogs.SaveFilePanel("Save Project As", ProjectManager.DefaultFolder(), name,
            ProjectManager.Extension.TrimStart('.'));
        if (pick == null || string.IsNullOrEmpty(pick.Name)) return;
        string path = pick.Name;
        // A name typed without an extension gets the project extension, so "Castle" is saved as
        // "Castle" followed by ProjectManager.Extension; a name that already has any extension is
        // kept as typed.
        if (string.IsNullOrEmpty(Path.GetExtension(path))) path += ProjectManager.Extension;
        projectManager.SaveProjectAs(path);
    }

    /// <summary>A model is loaded but the session has no project file yet, so there is something to lose.</summary>
    public bool HasSaveableMesh()
    {
        // Once the session has a project file, a loaded model is not counted as something to lose.
        if (projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath)) return false;
        return appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    private void Build()
    {
        // Without a root element nothing is built and the overlay stays null, which Open checks
        // for.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        overlay = new VisualElement();
        overlay.name = "projects-panel";
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;
        overlay.style.top = 0f;
        overlay.style.right = 0f;
        overlay.style.bottom = 0f;
        overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;
        // Only a press on the backdrop itself closes the panel; presses on the card or its
        // controls have other targets.
        overlay.RegisterCallback<PointerDownEvent>(e => { if (e.target == overlay) Close(); });

        VisualElement card = new VisualElement();
        card.AddToClassList("modal-card");
        card.style.width = 460f;
        card.style.paddingLeft = card.style.paddingRight = 18f;
        card.style.paddingTop = card.style.paddingBottom = 16f;
        card.style.backgroundColor = new Color(0.141f, 0.153f, 0.18f, 1f);
        card.style.borderTopLeftRadius = card.style.borderTopRightRadius = 8f;
        card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 8f;
        overlay.Add(card);

        current = new ProjectsPanelCurrentSection();
        // The current-project section is placed on the card before the Open button, so it is the
        // top block.
        current.Build(card, this, projectManager, root);

        Button open = new Button(OpenFromDialog) { text = "Open Project..." };
        open.style.marginTop = 12f;
        card.Add(open);

        Label recentTitle = new Label("Recent");
        recentTitle.style.marginTop = 14f;
        recentTitle.style.color = new Color(0.541f, 0.569f, 0.627f, 1f);
        card.Add(recentTitle);
        recentList = new ScrollView();
        recentList.style.maxHeight = 260f;
        card.Add(recentList);

        Button close = new Button(Close) { text = "Close" };
        close.style.marginTop = 12f;
        close.style.alignSelf = Align.FlexEnd;
        card.Add(close);

        // The overlay is added hidden; Open is what shows it.
        overlay.style.display = DisplayStyle.None;
        root.Add(overlay);
    }

    private void Refresh()
    {
        if (current != null) current.Refresh();
        if (recentList == null) return;
        recentList.Clear();
        // The list is read again on every Refresh, so removals and new saves show up the next time
        // the panel is refreshed.
        List<string> recent = RecentProjectFiles.List();
        if (recent.Count == 0)
        {
            Label none = new Label("No recent projects.");
            none.style.color = new Color(0.541f, 0.569f, 0.627f, 1f);
            recentList.Add(none);
        }
        for (int i = 0; i < recent.Count; i++)
        {
            string path = recent[i];
            // Whether the file exists is checked when the row is built; it decides only the row's
            // label.
            bool missing = !ProjectLocation.Exists(path);
            // The click checks existence again, so a file that vanished after the list was built
            // is removed and the list rebuilt instead of being opened.
            Button row = new Button(() => { if (ProjectLocation.Exists(path)) OpenProject(path); else { RecentProjectFiles.Remove(path); Refresh(); } });
            // A present file shows its saved time, such as "2 spaces then yyyy-MM-dd HH:mm"; a
            // missing one shows the remove hint instead.
            row.text = ProjectLocation.DisplayName(path) + (missing ? "  (missing - click to remove)" : "  " + ProjectLocation.SavedTime(path).ToString("yyyy-MM-dd HH:mm"));
            row.tooltip = path;
            row.style.unityTextAlign = TextAnchor.MiddleLeft;
            recentList.Add(row);
        }
    }
}
