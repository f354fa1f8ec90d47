using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

/// Saves and loads the retopo cage as a SEPARATE file.
///
/// This is deliberately not wired into the paint save/load machinery: the
/// cage is editable geometry and belongs in its own portable file rather than
/// being buried in a paint project.
public class RetopoSceneSaver : MonoBehaviour
{
    public RetopoToolController retopoTool;
    public RetopoMeshBuilder builder;

    /// Used only to record what the cage was drawn OVER, so a later load can
    /// say so when the cage and the loaded model do not match.
    public ModelImporter modelImporter;

    public ToolsPanel toolsPanel;
    public StatusBarController statusBar;

    [Tooltip("Suggested file name for Save As, without an extension.")]
    public string defaultFileName = "retopo";

    /// The path of the last successful save or load.
    public string lastPath = "";

    /// True when there is a cage worth saving.
    public bool HasMesh
    {
        get
        {
            RetopoMeshBuilder b = ResolveBuilder();
            // A cage with points but no faces does not count as worth saving.
            return b != null && b.FaceCount > 0;
        }
    }

    public void SaveAs()
    {
        RetopoMeshBuilder b = ResolveBuilder();
        if (b == null || b.FaceCount == 0)
        {
            Report("Nothing to save yet - build at least one retopo face first.", true);
            return;
        }

        ItemWithStream sfbFile = NativeDialogs.SaveFilePanel("Save Retopo Cage", "", defaultFileName, RetopoSceneFile.Extension);
        if (sfbFile == null || !sfbFile.HasData)
        {
            return;
        }

        // The dialog's name may lack the extension, so it is ensured before writing.
        string savePath = SaveFileExtension.Ensure(sfbFile.Name, RetopoSceneFile.Extension);
        SaveTo(savePath, true);
    }

    /// Writes the cage to an explicit path.
    public bool SaveTo(string path, bool announce)
    {
        RetopoMeshBuilder b = ResolveBuilder();
        // The lift is only recorded; with no tool it is written as zero.
        float lift = retopoTool != null ? retopoTool.normalOffset : 0f;
        string source = modelImporter != null ? modelImporter.currentFilePath : "";

        if (!RetopoSceneFile.Write(b, lift, source, path))
        {
            Report("Could not save the retopo cage - " + RetopoSceneFile.LastError, true);
            return false;
        }

        lastPath = path;
        if (announce)
        {
            Report("Retopo cage saved: " + Path.GetFileName(path) + " ("
                   + b.VertexCount + " points, " + b.FaceCount + " faces).", false);
        }
        return true;
    }

    public void LoadFrom()
    {
        // The "All Files" filter lets a renamed cage file still be chosen.
        ExtensionFilter[] f = new ExtensionFilter[]
        {
            new ExtensionFilter("JalnoNor Retopo", RetopoSceneFile.Extension),
            new ExtensionFilter("All Files", "*"),
        };

        IList<ItemWithStream> sfbFile = NativeDialogs.OpenFilePanel("Load Retopo Cage", "", f, false);
        if (sfbFile == null || sfbFile.Count == 0 || !sfbFile[0].HasData)
        {
            return;
        }

        LoadPath(sfbFile[0].Name);
    }

    /// Loads a cage by path. Warns when it was drawn over a different model
    /// than the one loaded (the points are unlifted, so they would not sit on
    /// the right surface and the user would have no way to know why).
    public bool LoadPath(string path)
    {
        RetopoSnapshot snap = RetopoSceneFile.Read(path);
        if (snap == null)
        {
            Report("Could not load that retopo cage - " + RetopoSceneFile.LastError, true);
            return false;
        }

        string source = RetopoSceneFile.LastSourceModel;
        string loaded = modelImporter != null ? modelImporter.currentFilePath : "";
        // A load is the dangerous kind of mismatch: the points are UNLIFTED, so
        // a cage drawn over one mesh only accidentally sits on another.
        bool mismatch = !string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(loaded)
                        && !SamePath(source, loaded);

        // Checked after reading so file errors are reported first, and before anything is
        // switched.
        if (retopoTool == null)
        {
            Report("The retopo tool is not available.", true);
            return false;
        }

        // Bring the retopo tool up first, through the tool switcher when there
        // is one.
        if (toolsPanel != null)
        {
            toolsPanel.SelectRetopo();
        }
        else
        {
            retopoTool.SetActive(true);
        }

        if (!retopoTool.ApplyLoadedCage(snap))
        {
            Report("Could not put that cage into the retopo tool.", true);
            return false;
        }

        lastPath = path;

        string info = "Retopo cage loaded: " + snap.positions.Count + " points, "
                      + snap.faces.Count + " faces.";

        if (mismatch)
        {
            info += " IT WAS DRAWN OVER " + Path.GetFileName(source)
                    + " and the loaded model is " + Path.GetFileName(loaded)
                    + " - if it does not sit on the surface, that is why.";
        }

        // A mismatch is reported as a warning so it goes to the warning log.
        Report(info, mismatch);
        return true;
    }

    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        try
        {
            // Full paths make relative and absolute forms of the same file compare equal; case is
            // ignored.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                                 System.StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath can throw on a malformed path; a plain comparison is the fallback.
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private RetopoMeshBuilder ResolveBuilder()
    {
        // The builder is taken from the tool lazily and then kept.
        if (builder == null && retopoTool != null)
        {
            builder = retopoTool.builder;
        }
        return builder;
    }

    private void Report(string message, bool isWarning)
    {
        if (isWarning)
        {
            Debug.LogWarning("[RetopoSceneSaver] " + message);
        }
        else
        {
            Debug.Log("[RetopoSceneSaver] " + message);
        }
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
