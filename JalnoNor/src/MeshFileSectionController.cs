/*
 * Adds a block at the top of the FILE section showing the current model file's name and folder,
 * with Copy Path and File Info buttons. The path is read live from the app's ModelImporter on
 * every use. Once Initialize subscribes, Refresh runs on every AppManager state change, and
 * OnDestroy unsubscribes.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The FILE sidebar section's model line: the name and folder of the model file on screen, and a
/// button that copies its full path. Refreshed whenever the app changes state (a load finishes,
/// the scene is cleared).
/// </summary>
public class MeshFileSectionController : MonoBehaviour
{
    public AppManager appManager;
    public FileInfoWindowController fileInfo;

    private Label nameLabel;
    private Label folderLabel;
    private Button copyButton;

    public string CurrentPath
    {
        get
        {
            ModelImporter importer = appManager != null ? appManager.modelImporter : null;
            // Empty string, never null, when there is no importer or no file.
            return importer != null && importer.currentFilePath != null ? importer.currentFilePath : "";
        }
    }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (appManager == null) appManager = FindObjectOfType<AppManager>();
        VisualElement section = doc.rootVisualElement.Q("section-file");
        if (section == null) return;
        // Uses the section's collapsible content when it has one, else the section itself.
        VisualElement host = section.Q(null, "collapsible-content") ?? section;

        VisualElement box = new VisualElement { name = "mesh-file-info" };
        nameLabel = new Label();
        nameLabel.AddToClassList("section-label");
        box.Add(nameLabel);
        folderLabel = new Label();
        folderLabel.style.fontSize = 10f;
        folderLabel.style.whiteSpace = WhiteSpace.Normal;
        box.Add(folderLabel);
        copyButton = new Button(CopyPath) { text = "Copy Path", tooltip = "Copy the model file's full path." };
        copyButton.AddToClassList("tbtn");
        box.Add(copyButton);
        Button infoButton = new Button(OpenFileInfo) { text = "File Info", tooltip = "Show the model file, its size and its materials' maps." };
        infoButton.AddToClassList("tbtn");
        box.Add(infoButton);
        // Index 0 places the block above the section's existing content.
        host.Insert(0, box);

        if (appManager != null) appManager.OnStateChanged += HandleStateChanged;
        Refresh();
    }

    void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        Refresh();
    }

    public void Refresh()
    {
        // Initialize returned early, so there are no labels to update.
        if (nameLabel == null) return;
        string path = CurrentPath;
        bool has = !string.IsNullOrEmpty(path);
        nameLabel.text = has ? Path.GetFileName(path) : "No model file";
        folderLabel.text = has ? Path.GetDirectoryName(path) : "";
        // The tooltip shows the full path, or nothing when there is no file.
        nameLabel.tooltip = path;
        // Only Copy Path is disabled without a file; File Info stays enabled.
        copyButton.SetEnabled(has);
    }

    void CopyPath()
    {
        string path = CurrentPath;
        // Puts the path on the system clipboard.
        if (!string.IsNullOrEmpty(path)) GUIUtility.systemCopyBuffer = path;
    }

    void OpenFileInfo()
    {
        if (fileInfo != null) fileInfo.Open();
    }
}
