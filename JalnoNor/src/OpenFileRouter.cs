// The project's one entry for opening any file: projects go to the project manager, everything else to the same routing as a drop.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Open... and the OS "open with" land here. A project file (an extension of
/// <see cref="OSDocumentTypes.ProjectExtensions"/>) is opened as the project; other files take
/// the drag-and-drop route, which sorts models, images and brushes to their importers.
/// </summary>
public class OpenFileRouter : MonoBehaviour
{
    public ProjectsPanelController projectsPanel;
    public ProjectManager projectManager;
    public DragDropRouter dragDropRouter;
    public ModelImporter modelImporter;
    public string lastReason = "";

    public static bool IsProjectPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (ext.Length == 0) return false;
        for (int i = 0; i < OSDocumentTypes.ProjectExtensions.Length; i++)
        {
            if (OSDocumentTypes.ProjectExtensions[i] == ext) return true;
        }
        return false;
    }

    public void OpenDialog()
    {
        IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel("Open", "", "", true);
        if (picks == null) return;
        List<string> paths = new List<string>();
        for (int i = 0; i < picks.Count; i++)
        {
            if (picks[i] != null && !string.IsNullOrEmpty(picks[i].Name)) paths.Add(picks[i].Name);
        }
        OpenPaths(paths);
    }

    /// <summary>Opens several files: the first project among them (others are ignored), else all of them as a drop.</summary>
    public void OpenPaths(List<string> paths)
    {
        if (paths == null || paths.Count == 0) return;
        for (int i = 0; i < paths.Count; i++)
        {
            if (IsProjectPath(paths[i]))
            {
                OpenPath(paths[i]);
                return;
            }
        }
        DragDropRouter drop = DropRouter();
        if (drop != null) drop.OnFilesDropped(paths.ToArray());
        else for (int i = 0; i < paths.Count; i++) OpenPath(paths[i]);
    }

    public void OpenPath(string path)
    {
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path)))
        {
            lastReason = "Open: not found: " + path;
            Debug.LogWarning("[OpenFileRouter] " + lastReason);
            return;
        }
        if (IsProjectPath(path))
        {
            if (projectsPanel == null) projectsPanel = FindObjectOfType<ProjectsPanelController>(true);
            if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>(true);
            bool ok = projectsPanel != null ? projectsPanel.OpenProject(path) : projectManager != null && projectManager.OpenProject(path);
            lastReason = ok ? "project opened" : "project not opened";
            return;
        }
        DragDropRouter drop = DropRouter();
        if (drop != null)
        {
            lastReason = "routed as a drop";
            drop.OnFilesDropped(new[] { path });
            return;
        }
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        if (modelImporter != null)
        {
            lastReason = "loaded as a model";
            modelImporter.LoadModel(path);
        }
        else lastReason = "no importer for " + path;
    }

    private DragDropRouter DropRouter()
    {
        if (dragDropRouter == null) dragDropRouter = FindObjectOfType<DragDropRouter>(true);
        return dragDropRouter;
    }
}
