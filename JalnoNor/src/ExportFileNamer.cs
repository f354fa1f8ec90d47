using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// File names for exported maps: a stem followed by a channel suffix. The "mesh names" stem
/// (MeshNamesStem) means each file takes its own mesh's name instead of one shared stem.
/// </summary>
public static class ExportFileNamer
{
    public const string MeshNamesStem = "*";

    public static bool IsMeshNamesStem(string stem)
    {
        return stem != null && stem.Trim() == MeshNamesStem;
    }

    /// <summary>
    /// stem + suffix, file-safe. A mesh-names or empty stem uses meshNameFallback's usable part,
    /// and "Texture" when that has none. A UDIM tile marker ends the name: "a@1001_BaseColor"
    /// gives "a_BaseColor.1001".
    /// </summary>
    public static string Compose(string stem, string suffix, string meshNameFallback)
    {
        string head = stem;
        if (string.IsNullOrEmpty(head) || IsMeshNamesStem(head))
            head = MeshNamePart(meshNameFallback) ?? "Texture";
        return UdimExportNaming.MoveTileToEnd(Safe(head + (suffix ?? "")));
    }

    /// <summary>
    /// The part of a mesh or material name usable in a file name: invalid characters and spaces
    /// become '_', runs of '_' fold to one and ends are trimmed. Null when nothing is left.
    /// </summary>
    public static string MeshNamePart(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        string s = Safe(name.Trim()).Replace(' ', '_');
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c == '_' && sb.Length > 0 && sb[sb.Length - 1] == '_') continue;
            sb.Append(c);
        }
        string result = sb.ToString().Trim('_', '.');
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// name itself when the set doesn't hold it yet (ignoring case), else name_2, name_3, ...;
    /// the returned name is added to the set.
    /// </summary>
    public static string Uniquify(string name, HashSet<string> taken)
    {
        if (string.IsNullOrEmpty(name)) name = "Part";
        string pick = name;
        for (int n = 2; Contains(taken, pick); n++) pick = name + "_" + n;
        taken.Add(pick);
        return pick;
    }

    private static bool Contains(HashSet<string> taken, string name)
    {
        foreach (string t in taken)
            if (string.Equals(t, name, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string Safe(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
