using System.IO;

/// <summary>
/// The Meshes section's wording in the loaded file's own terms: Lightwave and Modo call the
/// painted parts surfaces, CAD files layers, most interchange formats materials; anything else
/// keeps "Meshes".
/// </summary>
public static class MeshSectionTerminology
{
    /// <summary>The plural noun for a file's parts ("Surfaces", "Materials", "Layers", "Meshes").</summary>
    public static string TermForPath(string path)
    {
        string ext = string.IsNullOrEmpty(path) ? "" : Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        switch (ext)
        {
            case "lwo":
            case "lxo":
                return "Surfaces";
            case "dxf":
            case "dwg":
                return "Layers";
            case "fbx":
            case "obj":
            case "gltf":
            case "glb":
            case "dae":
            case "3ds":
            case "blend":
            case "3dm":
            case "usd":
            case "usda":
            case "usdc":
            case "usdz":
                return "Materials";
            default:
                return "Meshes";
        }
    }

    static string Singular(string term)
    {
        return term == "Meshes" ? "mesh" : term.Substring(0, term.Length - 1).ToLowerInvariant();
    }

    public static string TitleForPath(string path)
    {
        return TermForPath(path);
    }

    public static string HelpNoteForPath(string path)
    {
        string term = TermForPath(path);
        string one = Singular(term);
        if (term == "Meshes")
            return "Each row is one part of the model that paints on its own. Click a row to pick it, use the eye to hide it and the lock to keep paint off it.";
        return "Each row is one " + one + " of the file, and paints on its own. Click a row to pick it, use the eye to hide it and the lock to keep paint off it.";
    }

    public static string ShowAllTooltipForPath(string path)
    {
        return "Show every " + Singular(TermForPath(path));
    }

    public static string HideAllTooltipForPath(string path)
    {
        return "Hide every " + Singular(TermForPath(path));
    }

    public static string UnlockAllTooltipForPath(string path)
    {
        return "Unlock every " + Singular(TermForPath(path)) + " so paint can land on all of them";
    }
}
