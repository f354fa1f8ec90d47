/*
 * Keeps one detector alive across scenes and maps the current model file path to a content-tree
 * root, its kind and five purpose folders, all worked out by ContentTreeRules. The path comes from
 * the active importer's file, or else from the LWO project path. DetectFrom stores the results in
 * public fields. FolderFor and Detected call EnsureFresh first, so detection reruns only when that
 * path differs, by ordinal comparison, from the one recorded last time.
 */
using UnityEngine;

/// <summary>
/// Finds the content tree the current model lives in and resolves the import, export and project
/// folders inside it, refreshing whenever the current model path changes.
/// </summary>
public class ContentTreeDetector : MonoBehaviour
{
    public static ContentTreeDetector instance;
    public ContentTreeKind kind;

    public string root = "";
    public string detectedFrom = "";
    public string importModelFolder = "";
    public string importTextureFolder = "";
    public string exportModelFolder = "";
    public string exportTextureFolder = "";
    public string projectFolder = "";

    public void Awake()
    {
        instance = this;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Bootstrap()
    {
        // Instance() also searches the scene, so a new object is made only when no detector exists
        // after the first scene loads.
        if (Instance() != null) return;
        GameObject go = new GameObject("ContentTreeDetector");
        instance = go.AddComponent<ContentTreeDetector>();
        DontDestroyOnLoad(go);
    }

    public void Refresh()
    {
        DetectFrom(CurrentModelPath());
    }

    public void DetectFrom(string modelPath)
    {
        ContentTreeKind found;
        string foundRoot = ContentTreeRules.FindRoot(modelPath, out found);
        kind = found;
        // A null root is stored as "", so Describe and Resolve only ever see one empty form.
        root = string.IsNullOrEmpty(foundRoot) ? "" : foundRoot;
        // Null becomes "" here just as it does in EnsureFresh, so a model path that stays missing
        // compares equal and does not re-detect every call.
        detectedFrom = string.IsNullOrEmpty(modelPath) ? "" : modelPath;
        // root and kind must already be set here, because Resolve reads both.
        importModelFolder = Resolve(FolderPurpose.ImportModel);
        importTextureFolder = Resolve(FolderPurpose.ImportTexture);
        exportModelFolder = Resolve(FolderPurpose.ExportModel);
        exportTextureFolder = Resolve(FolderPurpose.ExportTexture);
        projectFolder = Resolve(FolderPurpose.Project);
    }

    public void EnsureFresh()
    {
        string path = CurrentModelPath();
        if (path == null) path = "";
        // The comparison is ordinal, so a path that differs only in letter case still triggers a
        // fresh detection.
        if (string.Equals(path, detectedFrom, System.StringComparison.Ordinal)) return;
        DetectFrom(path);
    }

    public string FolderFor(FolderPurpose purpose)
    {
        EnsureFresh();
        if (purpose == FolderPurpose.ImportModel) return importModelFolder;
        if (purpose == FolderPurpose.ImportTexture) return importTextureFolder;
        if (purpose == FolderPurpose.ExportModel) return exportModelFolder;
        if (purpose == FolderPurpose.ExportTexture) return exportTextureFolder;
        if (purpose == FolderPurpose.Project) return projectFolder;
        // A purpose not matched above gets "" rather than null.
        return "";
    }

    public static string Detected(FolderPurpose purpose)
    {
        ContentTreeDetector detector = Instance();
        // With no detector anywhere, callers get "", the same as an undetected tree.
        if (detector != null) return detector.FolderFor(purpose);
        return "";
    }

    public static ContentTreeDetector Instance()
    {
        if (instance != null) return instance;
        // This can still return null when no component exists in the scene.
        instance = FindObjectOfType<ContentTreeDetector>();
        return instance;
    }

    public string Describe()
    {
        if (kind == ContentTreeKind.None || string.IsNullOrEmpty(root)) return "no content tree";
        return ContentTreeRules.DisplayName(kind) + " project at " + root;
    }

    private string CurrentModelPath()
    {
        ModelImporter importer = ImageDialogFolder.CurrentModelImporter();
        // An importer with an empty path falls through to the LWO project path, which may itself
        // be null.
        if (importer != null && !string.IsNullOrEmpty(importer.currentFilePath)) return importer.currentFilePath;
        return LwoContentSource.projectLwoPath;
    }

    private string Resolve(FolderPurpose purpose)
    {
        return ContentTreeRules.Subfolder(root, kind, purpose);
    }
}
