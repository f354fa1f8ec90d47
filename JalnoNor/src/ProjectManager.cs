// The project's save/open orchestrator: keeps the current project's file, name and dirty state, writes the project archive and its data folder, and opens one back.
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A project is a single file (<see cref="ProjectArchive"/>, extension .mpaint): a zip holding
/// project.smp (<see cref="ProjectData"/>), the layer images, the mesh where the source file can't
/// rebuild it, and the extras of the other systems. Beside it sits its data folder,
/// "&lt;file without extension&gt;_Data", holding the same files unpacked. On save everything is
/// written into a staging folder (the other systems write theirs through <see cref="OnWriteExtras"/>),
/// packed into the file, and the staging folder then replaces the data folder
/// (<see cref="lastExtrasInstalled"/> tells whether that worked). Open unpacks the file into the
/// data folder, rebuilds the model, its canvases and layers, and raises "Opened" only after, so the
/// extras' owners read their files then. <see cref="OnResult"/> reports every outcome: messages start
/// with "Saved", "Opened" or "New".
/// </summary>
public partial class ProjectManager : MonoBehaviour
{
    public const string Extension = ".mpaint";
    public const string DataSuffix = "_Data";
    public const string ManifestName = "project.smp";

    public PaintEngine paintEngine;
    public UVSeamMarks seamMarks;
    public ReferenceMeshPanel referencePanel;
    public PaintUseLog paintUseLog;
    public JarSwatchController jarSwatches;
    public ColorFavoritesController colorFavorites;
    public ExportDirtyTracker exportDirty;
    public StatusBarController statusBar;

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

    /// <summary>The session now matches the file: nothing dirty, and the paint history's save point moves here.</summary>
    public void MarkAsSaved()
    {
        assetsDirty = false;
        layerStateDirty = false;
        if (paintEngine != null) paintEngine.MarkSavePoint();
    }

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
        MarkAsSaved();
        RecentProjectFiles.Add(path);
        Raise(true, "Saved " + currentProjectName);
        return true;
    }

    /// <summary>
    /// Opens a project file: refuses a file that holds no project, else unpacks it into its data
    /// folder and starts the restore. "Opened" follows once the model and its layers are back.
    /// </summary>
    public bool OpenProject(string path)
    {
        if (busy || string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Raise(false, "Project not found: " + path);
            return false;
        }
        string manifest = ProjectArchive.ReadManifestText(path);
        ProjectData parsed = ProjectData.Parse(manifest);
        if (parsed == null)
        {
            lastError = "not a project file";
            Raise(false, "Could not open " + Path.GetFileName(path) + ": it is not a JalnoNor project.");
            return false;
        }
        string error;
        if (!ProjectArchive.Unpack(path, DataDirFor(path), out error))
        {
            lastError = error;
            Raise(false, "Could not open " + Path.GetFileName(path) + ": " + error);
            return false;
        }
        busy = true;
        StartCoroutine(RestoreSession(path, parsed));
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
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            CaptureSession(staging);
            data.projectName = Path.GetFileNameWithoutExtension(path);
            if (OnWriteExtras != null)
            {
                foreach (Action<string> handler in OnWriteExtras.GetInvocationList())
                {
                    try { handler(staging); }
                    catch (Exception ex) { Debug.LogWarning("[ProjectManager] extras writer failed: " + ex.Message); }
                }
            }
            File.WriteAllText(Path.Combine(staging, ManifestName), data.ToText());

            string error;
            if (!ProjectArchive.Pack(staging, path, out error)) throw new IOException(error);
            string dataDir = DataDirFor(path);
            if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
            Directory.Move(staging, dataDir);
            lastExtrasInstalled = true;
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
        if (statusBar != null) statusBar.SetStatus(message);
        if (OnResult != null) OnResult(ok, message);
    }

    private static string SafeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Untitled";
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
