using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Recognises the project layouts of DCC applications, so an open or save lands in a
/// folder that application looks in. Walking up answers "which tree is this file in";
/// the rest answers "once the tree is known, where does a model or texture live".
/// Pure rules, no Unity object, only the directory walk that finds the folder.
/// </summary>
public static class ContentTreeRules
{
    /// <summary>
    /// Recognised by a file of this name directly in the project folder, compared case blind.
    /// </summary>
    public const string MayaMarker = "workspace.mel";
    public const string ModoMarker = ".luxproject";
    /// <summary>
    /// Caps the walk up, so a deep path or a loop through links cannot spin; twenty-four levels
    /// covers any ordinary project depth.
    /// </summary>
    public const int MaxWalkDepth  = 24;

    //Walks up from a file or folder until a recognised tree is found, at most MaxWalkDepth levels.
    public static string FindRoot(string filePath, out ContentTreeKind kind)
    {
        kind = ContentTreeKind.None;
        if (string.IsNullOrEmpty(filePath)) return null;
        try
        {
            //Directory.Exists, so a tree handed over itself walks from that folder
            string dir = Directory.Exists(filePath)
                ? Path.GetFullPath(filePath)
                : Path.GetDirectoryName(Path.GetFullPath(filePath));
            // Each pass tests one folder and then moves to its parent; the walk stops at the depth
            // cap, an empty path, or the drive root.
            for (int depth = 0; depth < MaxWalkDepth && !string.IsNullOrEmpty(dir); depth++)
            {
                var info = new DirectoryInfo(dir);
                // A folder that vanished mid walk ends the search rather than skipping to its
                // parent.
                if (!info.Exists) return null;
                ContentTreeKind found = KindAt(info);
                if (found != ContentTreeKind.None)
                {
                    kind = found;
                    return info.FullName;
                }
                var parent = info.Parent;
                // At a root the parent is null or names the same folder, so the loop breaks
                // instead of testing the root forever.
                if (parent == null || string.Equals(parent.FullName, info.FullName,
                                        StringComparison.OrdinalIgnoreCase)) break;
                dir = parent.FullName;
            }
        }
        catch (Exception) { return null; }
        return null;
    }

    //Asking about a folder you already hold without walking first.
    public static ContentTreeKind KindAt(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return ContentTreeKind.None;
        try
        {
            var info = new DirectoryInfo(folder);
            return info.Exists ? KindAt(info) : ContentTreeKind.None;
        }
        catch (Exception) { return ContentTreeKind.None; }
    }

    /// <summary>
    /// The order matters: marker files are checked before folder patterns, so a Maya or Modo
    /// project that also happens to hold LightWave style folders is still reported by its marker.
    /// </summary>
    static ContentTreeKind KindAt(DirectoryInfo info)
    {
        if (HasFile(info, MayaMarker))  return ContentTreeKind.Maya;
        if (HasFile(info, ModoMarker))  return ContentTreeKind.Modo;
        //LightWave's tree is recognised by Objects, Images and Scenes together; a lone
        //"Scenes" is too common a name to trust.
        if (HasAll(info, "Objects", "Images", "Scenes")) return ContentTreeKind.LightWave;
        //3ds Max has no marker file; its tree is keyed on scenes and sceneassets side by side.
        if (HasAll(info, "scenes", "sceneassets", null)) return ContentTreeKind.Max;
        return ContentTreeKind.None;
    }

    /// The folder a model or texture is read from or written to under a tree. Empty when
    ///none of the candidate folders exists.
    public static string Subfolder(string root, ContentTreeKind kind, FolderPurpose purpose)
    {
        // With no root or no known kind, the answer is "", the same as when no candidate exists,
        // so callers test one value.
        if (string.IsNullOrEmpty(root) || kind == ContentTreeKind.None) return "";
        string[] candidates = CandidateNames(kind, purpose);
        if (candidates == null) return "";
        // Candidates are tried in order and the first existing one wins; for Maya models, "data"
        // beats "assets", which beats "scenes".
        for (int i = 0; i < candidates.Length; i++)
        {
            string folder = ChildFolder(root, candidates[i]);
            if (!string.IsNullOrEmpty(folder)) return folder;
        }
        return "";
    }

    /// <summary>
    /// Returns null only for an unknown kind; every known kind falls back to its scenes folder for
    /// the remaining purposes, such as Project.
    /// </summary>
    public static string[] CandidateNames(ContentTreeKind kind, FolderPurpose purpose)
    {
        bool model   = purpose == FolderPurpose.ImportModel || purpose == FolderPurpose.ExportModel;
        bool texture = purpose == FolderPurpose.ImportTexture || purpose == FolderPurpose.ExportTexture;
        if (kind == ContentTreeKind.LightWave)
        {
            if (model)   return new[] { "Objects" };
            if (texture) return new[] { "Images" };
            return new[] { "Scenes" };
        }
        if (kind == ContentTreeKind.Maya)
        {
            if (model)   return new[] { "data", "assets", "scenes" };
            if (texture) return new[] { "sourceimages" };
            return new[] { "scenes" };
        }
        if (kind == ContentTreeKind.Max)
        {
            //"import" for reading a model, "export" for writing one, with "scenes" as the fallback both look in.
            if (purpose == FolderPurpose.ImportModel) return new[] { "import", "scenes" };
            if (purpose == FolderPurpose.ExportModel) return new[] { "export", "scenes" };
            // Written with '/' because ChildFolder splits on it and matches each segment itself,
            // so the same string works on every platform.
            if (texture) return new[] { "sceneassets/images", "sceneassets", "downloads" };
            return new[] { "scenes" };
        }
        if (kind == ContentTreeKind.Modo)
        {
            if (model)   return new[] { "Assets", "Meshes", "Scenes" };
            if (texture) return new[] { "Images", "Textures" };
            return new[] { "Scenes" };
        }
        return null;
    }

    /// The name shown to the user for a tree kind.
    public static string DisplayName(ContentTreeKind kind)
    {
        if (kind == ContentTreeKind.LightWave) return "LightWave";
        if (kind == ContentTreeKind.Maya)      return "Maya";
        if (kind == ContentTreeKind.Max)       return "3ds Max";
        if (kind == ContentTreeKind.Modo)      return "Modo";
        return "none";
    }

    //A path relative to the tree, so a candidate is never read as rooted. Case blind
    //and each segment checked on its own, because a Maya project writes its folders in
    //lower case and a LightWave one in Title case on the same disk.
    public static string ChildFolder(string parent, string relative)
    {
        if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(relative)) return "";
        try
        {
            string dir = parent;
            // Empty segments from a leading, doubled or trailing '/' are skipped, so
            // "sceneassets//images" resolves like "sceneassets/images".
            string[] segments = relative.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                if (string.IsNullOrEmpty(segments[i])) continue;
                var info = new DirectoryInfo(dir);
                if (!info.Exists) return "";
                string match = null;
                // Each listing is scanned by name so "SourceImages" or "sourceimages" both match,
                // even on a case sensitive file system.
                DirectoryInfo[] subs = info.GetDirectories();
                for (int j = 0; j < subs.Length; j++)
                {
                    if (!string.Equals(subs[j].Name, segments[i], StringComparison.OrdinalIgnoreCase)) continue;
                    match = subs[j].FullName;
                    break;
                }
                // One missing segment fails the whole path with "", never a partial folder.
                if (match == null) return "";
                dir = match;
            }
            // The returned path carries the on disk spelling of every matched segment, not the
            // spelling asked for.
            return dir;
        }
        catch (Exception) { return ""; }
    }

    static bool HasFile(DirectoryInfo info, string name)
    {
        try
        {
            // An unreadable folder is treated as having no marker, so the walk goes on to the
            // parent.
            FileInfo[] files = info.GetFiles();
            for (int i = 0; i < files.Length; i++)
                if (string.Equals(files[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// A null name counts as satisfied, which lets the Max check ask for two folders through the
    /// same three name form.
    /// </summary>
    static bool HasAll(DirectoryInfo info, string a, string b, string c)
    {
        if (a != null && string.IsNullOrEmpty(ChildFolder(info.FullName, a))) return false;
        if (b != null && string.IsNullOrEmpty(ChildFolder(info.FullName, b))) return false;
        if (c != null && string.IsNullOrEmpty(ChildFolder(info.FullName, c))) return false;
        return true;
    }
}
