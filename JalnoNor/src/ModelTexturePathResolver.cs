using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// How a model's texture reference was resolved to an actual source, in the
/// order the rules are tried. Reporting which rule fired makes a guess by
/// leaf-name search visible.
/// </summary>
public enum ModelTextureRule
{
    /// <summary>
    /// NotFound is 0, so a default-constructed resolution reads as NotFound.
    /// </summary>
    NotFound = 0,
    Embedded,          // no usable file - bytes are embedded in the model
    RelativePath,      // model folder + the reference as written
    ParentRelative,    // model folder's parent + the reference as written
    AbsolutePath,      // rooted reference that exists
    /// <summary>
    /// Also reported when an ambiguous match was accepted; in that case Candidates is non-null.
    /// </summary>
    UniqueSearch,      // leaf-name search found exactly one file
    ParentSearch,      // leaf-name search one level above the model folder
    Ambiguous,         // found several leaf-name matches - refused
}

/// <summary>
/// Result of resolving a texture reference, including what was found.
/// </summary>
public struct ModelTextureResolution
{
    public ModelTextureRule Rule;
    /// <summary>
    /// Also null for Embedded and Ambiguous, so test HasPath rather than the Rule alone.
    /// </summary>
    public string Path;                 // null when none of the file rules fired
    public string OriginalReference;
    public List<string> Candidates;     // populated for Ambiguous

    public bool HasPath { get { return !string.IsNullOrEmpty(Path); } }
    public bool UseEmbedded { get { return Rule == ModelTextureRule.Embedded; } }

    public string Describe()
    {
        string reference = string.IsNullOrEmpty(OriginalReference) ? "(unnamed)" : OriginalReference;
        if (Rule == ModelTextureRule.Embedded)
            return reference + " -> embedded in the model file";
        if (Rule == ModelTextureRule.Ambiguous)
            return reference + " -> REFUSED, " + (Candidates == null ? 0 : Candidates.Count)
                + " files share this name";
        if (Rule == ModelTextureRule.NotFound)
            return reference + " -> not found";
        return reference + " -> " + Path + "  [" + Rule + "]";
    }
}

/// <summary>
/// Pure resolution of a model's texture references to files.
/// </summary>
public static class ModelTexturePathResolver
{
    /// <summary>
    /// Full resolution, recording which rule fired.
    /// </summary>
    public static ModelTextureResolution Resolve(string reference, string modelDirectory,
                                                 bool hasEmbeddedData, bool acceptAmbiguousMatch)
    {
        var result = new ModelTextureResolution
        {
            OriginalReference = reference,
            Rule = ModelTextureRule.NotFound,
            Path = null,
            Candidates = null
        };

        // Every rule that looks on disk around the model needs this; without a folder, only the
        // absolute-path and embedded rules can fire.
        bool hasDir = !string.IsNullOrEmpty(modelDirectory) && Directory.Exists(modelDirectory);

        // Resolve UDIM tile tokens (image.<UDIM>.png) to whichever
        // tile file actually exists, else to the first tile.
        if (UdimTileNaming.HasToken(reference))
        {
            // With no readable folder, or no tile present on disk, this falls back to 1001 so that
            // the later rules still get a concrete file name.
            string tile = hasDir
                ? UdimTileNaming.FirstExistingTileReference(reference, modelDirectory)
                : null;

            if (tile == null)
                tile = UdimTileNaming.ExpandToken(reference, 1001);

            reference = tile;
        }

        // An empty reference never triggers a file search: the result is Embedded when there are
        // bytes, otherwise NotFound.
        if (string.IsNullOrEmpty(reference))
        {
            if (hasEmbeddedData) result.Rule = ModelTextureRule.Embedded;
            return result;
        }

        // ".", ".." and a leading drive letter are dropped, so a tail can never climb out of the
        // folder it is joined to. Example: "C:\art\tex\wood.png" becomes art, tex, wood.png.
        string[] parts = SplitReference(reference);

        // 1. relative to the model's own folder, longest tail first
        if (hasDir && parts.Length > 0)
        {
            // Example: tries model/art/tex/wood.png, then model/tex/wood.png, then model/wood.png;
            // the first one that exists wins.
            for (int i = 0; i < parts.Length; i++)
            {
                string tail = string.Join("/", parts, i, parts.Length - i);
                string candidate = Path.Combine(modelDirectory, tail);
                if (File.Exists(candidate))
                {
                    result.Rule = ModelTextureRule.RelativePath;
                    result.Path = Path.GetFullPath(candidate);
                    return result;
                }
            }
        }

        // 1b. relative to the model folder's PARENT
        // ---------------------------------------------------------
        // For layouts that keep models and textures in sibling folders
        // under one root, with texture paths written relative to that
        // root. Only tails of at least two components are tried, so a
        // bare file name is left to the later rules.
        string parent = hasDir ? ParentOf(modelDirectory) : null;
        if (parent != null && parts.Length >= 2)
        {
            // Stopping at Length - 2 keeps every tail at two or more parts. For art/tex/wood.png
            // this tries art/tex/wood.png and then tex/wood.png.
            for (int i = 0; i <= parts.Length - 2; i++)
            {
                string tail = string.Join("/", parts, i, parts.Length - i);
                string candidate = Path.Combine(parent, tail);
                if (File.Exists(candidate))
                {
                    result.Rule = ModelTextureRule.ParentRelative;
                    result.Path = Path.GetFullPath(candidate);
                    return result;
                }
            }
        }

        // 2. absolute path that exists
        if (IsRooted(reference))
        {
            // Tried after the relative rules, so a copy beside the model beats the absolute path
            // the model was authored with.
            string rooted = reference.Replace('\\', '/');
            if (File.Exists(rooted))
            {
                result.Rule = ModelTextureRule.AbsolutePath;
                result.Path = Path.GetFullPath(rooted);
                return result;
            }
        }

        // 3. embedded bytes
        if (hasEmbeddedData)
        {
            // Embedded bytes beat any leaf-name guess, but they lose to a file found by its
            // written path.
            result.Rule = ModelTextureRule.Embedded;
            return result;
        }

        // 4. leaf-name search
        if (hasDir && parts.Length > 0)
        {
            string leaf = parts[parts.Length - 1];
            // Searches the model folder and its whole subtree for the last component only.
            var matches = FindByLeafName(modelDirectory, leaf);

            if (matches.Count == 1)
            {
                result.Rule = ModelTextureRule.UniqueSearch;
                result.Path = Path.GetFullPath(matches[0]);
                return result;
            }

            if (matches.Count > 1)
            {
                // Several files share the name: the first is taken only
                // when the caller accepts an ambiguous match.
                result.Candidates = matches;
                if (acceptAmbiguousMatch)
                {
                    result.Rule = ModelTextureRule.UniqueSearch;
                    // Takes whichever match Directory.GetFiles returned first; nothing else ranks
                    // the matches.
                    result.Path = Path.GetFullPath(matches[0]);
                    return result;
                }
                // Path stays null, so the caller gets no file; Candidates is kept for Describe and
                // for reports.
                result.Rule = ModelTextureRule.Ambiguous;
                return result;
            }
        }

        // 4b. parent folder, one level down
        // ---------------------------------------------------------
        // Last, because it is the weakest evidence: a guess about where
        // sibling folders live, looking only at the parent and its
        // immediate subfolders.
        if (parent != null && parts.Length > 0)
        {
            string leaf = parts[parts.Length - 1];
            // The folder the reference names just above the file, e.g. "tex" for art/tex/wood.png;
            // null for a bare file name.
            string prefix = parts.Length >= 2 ? parts[parts.Length - 2] : null;

            var candidates = FindOneLevelDown(parent, leaf, modelDirectory);

            // If the reference named its own folder, prefer a file that
            // actually lives under one of that name - but only when that
            // narrows it to a single file.
            if (candidates.Count > 1 && prefix != null)
            {
                var underNamed = new List<string>();
                for (int i = 0; i < candidates.Count; i++)
                    if (string.Equals(Path.GetFileName(Path.GetDirectoryName(candidates[i]) ?? ""),
                                      prefix, StringComparison.OrdinalIgnoreCase))
                        underNamed.Add(candidates[i]);
                // If none, or two or more, of the candidates sit under a folder with that name,
                // the full list is kept and the result is Ambiguous.
                if (underNamed.Count == 1) candidates = underNamed;
            }

            if (candidates.Count == 1)
            {
                result.Rule = ModelTextureRule.ParentSearch;
                result.Path = Path.GetFullPath(candidates[0]);
                result.Candidates = null;
                return result;
            }
            if (candidates.Count > 1)
            {
                result.Candidates = candidates;
                result.Rule = ModelTextureRule.Ambiguous;
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// The folder one level above, or null when there is no parent to
    /// look in (drive root, missing, or unreadable).
    /// </summary>
    public static string ParentOf(string directory)
    {
        try
        {
            // Trimmed first because GetParent on "C:/a/b/" returns "C:/a/b" rather than "C:/a".
            var info = Directory.GetParent(Path.GetFullPath(directory).TrimEnd('/', '\\'));
            // A drive root has no parent, so this returns null and the parent rules are skipped.
            return info == null || !info.Exists ? null : info.FullName;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Finds <paramref name="leafName"/> in <paramref name="parentDirectory"/>
    /// itself and in each of its immediate subfolders.
    ///
    /// Deliberately not a search of all subdirectories: only direct children
    /// are looked at, to keep the cost bounded.
    /// </summary>
    /// <param name="skipDirectory">
    /// The model's own folder - already covered by the earlier rules.
    /// </param>
    public static List<string> FindOneLevelDown(string parentDirectory, string leafName,
                                                string skipDirectory)
    {
        var results = new List<string>();
        if (string.IsNullOrEmpty(leafName) || string.IsNullOrEmpty(parentDirectory))
            return results;

        string skip = null;
        try
        {
            if (!string.IsNullOrEmpty(skipDirectory))
                skip = Path.GetFullPath(skipDirectory).TrimEnd('/', '\\');
        }
        catch (Exception) { skip = null; }

        try
        {
            // The parent folder itself is searched, so a texture lying directly one level up is
            // found.
            foreach (var f in Directory.GetFiles(parentDirectory, leafName,
                                                 SearchOption.TopDirectoryOnly))
                results.Add(f);
        }
        catch (Exception) { /* unreadable - skip level */ }

        string[] children;
        // If subfolders cannot be listed, the matches from the parent folder alone are still
        // returned.
        try { children = Directory.GetDirectories(parentDirectory); }
        catch (Exception) { return results; }

        for (int i = 0; i < children.Length; i++)
        {
            string full;
            try { full = Path.GetFullPath(children[i]).TrimEnd('/', '\\'); }
            catch (Exception) { continue; }

            // The model folder's whole subtree has already been searched by the leaf-name rule.
            if (skip != null && string.Equals(full, skip, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                foreach (var f in Directory.GetFiles(children[i], leafName,
                                                     SearchOption.TopDirectoryOnly))
                    results.Add(f);
            }
            catch (Exception) { /* unreadable - skip level */ }
        }

        return results;
    }

    /// <summary>
    /// Splits a Windows or Unix texture reference into path components,
    /// dropping empty entries and current/parent directory markers.
    /// </summary>
    public static string[] SplitReference(string reference)
    {
        // Null or empty input gives no parts, and with no parts every path and search rule is
        // skipped.
        if (string.IsNullOrEmpty(reference)) return new string[0];

        string normalized = reference.Replace('\\', '/');
        var raw = normalized.Split(new[] { '/' }, StringSplitOptions.None);
        var kept = new List<string>(raw.Length);

        for (int i = 0; i < raw.Length; i++)
        {
            // Each part is trimmed, so " tex " matches a folder named "tex".
            string part = raw[i].Trim();
            if (part.Length == 0) continue;
            if (part == ".") continue;
            if (part == "..") continue;
            // strip drive-letter prefix on the first component only
            if (i == 0 && part.Length == 2 && part[1] == ':') continue;
            kept.Add(part);
        }
        return kept.ToArray();
    }

    public static bool IsRooted(string reference)
    {
        if (string.IsNullOrEmpty(reference)) return false;
        string normalized = reference.Replace('\\', '/');
        if (normalized.StartsWith("//")) return true;
        if (normalized.StartsWith("/")) return true;
        // Any "X:" start counts as rooted, including a drive-relative form such as "C:tex.png".
        if (normalized.Length >= 2 && normalized[1] == ':') return true;
        return false;
    }

    /// <summary>
    /// Returns every file under <paramref name="modelDirectory"/> whose
    /// name matches <paramref name="leafName"/>.
    /// Returns an empty list when nothing matches or the directory is
    /// unreadable.
    /// </summary>
    public static List<string> FindByLeafName(string modelDirectory, string leafName)
    {
        var results = new List<string>();
        if (string.IsNullOrEmpty(leafName)) return results;
        if (string.IsNullOrEmpty(modelDirectory)) return results;
        if (!Directory.Exists(modelDirectory)) return results;

        try
        {
            // Searches the whole subtree, with the leaf used as the search pattern. Only the two
            // exceptions below are caught; any other exception reaches the caller of Resolve.
            foreach (var f in Directory.GetFiles(modelDirectory, leafName, SearchOption.AllDirectories))
                results.Add(f);
        }
        catch (IOException) { /* unreadable directory - drop the search result */ }
        catch (UnauthorizedAccessException) { /* unreadable directory - same */ }

        return results;
    }
}
