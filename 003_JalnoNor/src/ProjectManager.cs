// The project's save/new orchestrator: keeps the current project's file, name and dirty state, writes the project file and its data folder.
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A project is a text file (<see cref="ProjectData"/>, extension .mpaint) with a data folder
/// beside it, "&lt;file without extension&gt;_Data". On save the other systems write their files
/// through <see cref="OnWriteExtras"/> into a staging folder, which then replaces the data folder
/// (<see cref="lastExtrasInstalled"/> tells whether that worked). <see cref="OnResult"/> reports
/// every outcome: messages start with "Saved", "Opened" or "New".
/// </summary>
public class ProjectManager : MonoBehaviour
{
    public const string Extension = ".mpaint";
    public const string DataSuffix = "_Data";

    public PaintEngine paintEngine;
    public UVSeamMarks seamMarks;
    public ReferenceMeshPanel referencePanel;
    public PaintUseLog paintUseLog;
    public JarSwatchController jarSwatches;
    public ColorFavoritesController colorFavorites;
    public ExportDirtyTracker exportDirty;

    /// <summary>The project as last saved or opened; its fields are written on save.</summary>
    public ProjectData data = new ProjectData();

    public string currentProjectFilePath;
    public string currentProjectName = "Untitled";

    /// <summary>Mesh or imported assets changed since the last save.</summary>
    public bool assetsDirty;
    /// <summary>Layer names, order, visibility or effects changed since the last save.</summary>
    public bool layerStateDirty;
    /// <summary>True while a save or load runs; syncing systems hold off.</summary>
    public bool busy;
    public bool lastExtrasInstalled;
    public string lastError = "";

    /// <summary>(ok, message) after every save, open and new.</summary>
    public event Action<bool, string> OnResult;
    /// <summary>The folder extras are written into during a save.</summary>
    public event Action<string> OnWriteExtras;

    public string currentProjectDataDir
    {
        get { return string.IsNullOrEmpty(currentProjectFilePath) ? null : DataDirFor(currentProjectFilePath); }
    }

    public static string DataDirFor(string projectFile)
    {
        string dir = Path.GetDirectoryName(projectFile) ?? "";
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(projectFile) + DataSuffix);
    }

    /// <summary>Where a project without a file is saved first.</summary>
    public static string DefaultFolder()
    {
        return Path.Combine(Application.persistentDataPath, "Projects");
    }

    public void MarkAssetsDirty() { assetsDirty = true; }
    public void MarkLayerStateDirty() { layerStateDirty = true; }
    public void MarkMeshNameChanged() { assetsDirty = true; }

    /// <summary>Forgets the current project (New): no file, default name, nothing dirty.</summary>
    public void ClearCurrentProject()
    {
        currentProjectFilePath = null;
        currentProjectName = "Untitled";
        data = new ProjectData();
        assetsDirty = false;
        layerStateDirty = false;
        lastExtrasInstalled = false;
        Raise(true, "New project");
    }

    /// <summary>Saves to the current file, or to the default folder under the project's name when it has none.</summary>
    public bool SaveCurrentProject()
    {
        string path = currentProjectFilePath;
        if (string.IsNullOrEmpty(path))
        {
            path = Path.Combine(DefaultFolder(), SafeName(currentProjectName) + Extension);
        }
        return SaveProjectAs(path);
    }

    public bool SaveProjectAs(string path)
    {
        if (!Write(path)) return false;
        currentProjectFilePath = path;
        currentProjectName = Path.GetFileNameWithoutExtension(path);
        assetsDirty = false;
        layerStateDirty = false;
        RecentProjectFiles.Add(path);
        Raise(true, "Saved " + currentProjectName);
        return true;
    }

    /// <summary>Reads a project file and makes it current; the extras' owners load from its data folder on "Opened".</summary>
    public bool OpenProject(string path)
    {
        if (busy || string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Raise(false, "Project not found: " + path);
            return false;
        }
        busy = true;
        try
        {
            ProjectData parsed = ProjectData.Parse(File.ReadAllText(path));
            if (parsed == null) throw new InvalidDataException("not a project file");
            data = parsed;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            busy = false;
            Raise(false, "Could not open " + Path.GetFileName(path) + ": " + ex.Message);
            return false;
        }
        busy = false;
        currentProjectFilePath = path;
        currentProjectName = Path.GetFileNameWithoutExtension(path);
        assetsDirty = false;
        layerStateDirty = false;
        RecentProjectFiles.Add(path);
        Raise(true, "Opened " + currentProjectName);
        return true;
    }

    /// <summary>Writes the session to <paramref name="path"/> without making it the current project (autosave).</summary>
    public bool SaveSnapshotToFile(string path)
    {
        return Write(path);
    }

    private bool Write(string path)
    {
        if (busy || string.IsNullOrEmpty(path)) return false;
        busy = true;
        lastExtrasInstalled = false;
        string staging = DataDirFor(path) + ".saving";
        try
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            data.projectName = Path.GetFileNameWithoutExtension(path);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, data.ToText());

            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            if (OnWriteExtras != null)
            {
                foreach (Action<string> handler in OnWriteExtras.GetInvocationList())
                {
                    try { handler(staging); }
                    catch (Exception ex) { Debug.LogWarning("[ProjectManager] extras writer failed: " + ex.Message); }
                }
            }
            string dataDir = DataDirFor(path);
            if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
            Directory.Move(staging, dataDir);
            lastExtrasInstalled = true;

            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            Debug.LogWarning("[ProjectManager] save failed: " + ex.Message);
            Raise(false, "Save failed: " + ex.Message);
            return false;
        }
        finally
        {
            busy = false;
        }
    }

    private void Raise(bool ok, string message)
    {
        if (OnResult != null) OnResult(ok, message);
    }

    private static string SafeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Untitled";
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
