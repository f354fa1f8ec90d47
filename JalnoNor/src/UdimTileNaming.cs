using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Reads and writes the tile number carried by a texture reference.
///
/// Conventions, in search order:
///   &lt;UDIM&gt;, &lt;UVTILE&gt;   a token standing for the tile
///   u1_v1                     a u/v pair in the file name, 1 unit a tile
///   1001..                    a bare number in the file name
///
/// A bare number is only trusted as a tile when it is itself a legal
/// UDIM.
/// </summary>
public static class UdimTileNaming
{
    public enum TileNameKind
    {
        None,
        Token,
        Number,
        UvPair,
    }

    private static readonly string[] UdimTokens = new string[]
    {
        "<UDIM>", "%(UDIM)d", "$UDIM", "<udim>", "%(udim)d", "$udim",
    };

    private static readonly string[] UvTileTokens = new string[]
    {
        "<UVTILE>", "<uvtile>",
    };

    /// <summary>A number with no other digit touching it.</summary>
    private static readonly Regex NumberPattern = new Regex(
        @"(?<![0-9])(1[0-9]{3})(?![0-9])",
        RegexOptions.CultureInvariant);

    /// <summary>u1_v1 with 1 unit a tile.</summary>
    private static readonly Regex UvPairPattern = new Regex(
        @"(?<![A-Za-z0-9])([uU])([0-9]{1,2})_([vV])([0-9]{1,3})(?![0-9])",
        RegexOptions.CultureInvariant);

    /// <summary>True when the reference carries any tile token.</summary>
    public static bool HasToken(string reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return false;
        }

        for (int i = 0; i < UdimTokens.Length; i++)
        {
            if (reference.IndexOf(UdimTokens[i], StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }

        for (int i = 0; i < UvTileTokens.Length; i++)
        {
            if (reference.IndexOf(UvTileTokens[i], StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Replaces every tile token with the given tile.</summary>
    public static string ExpandToken(string reference, int udim)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return reference;
        }

        string result = reference;
        string number = udim.ToString();

        for (int i = 0; i < UdimTokens.Length; i++)
        {
            // All token spellings are replaced, so a reference mixing spellings still expands
            // fully.
            result = result.Replace(UdimTokens[i], number);
        }

        // UVTILE pairs are 1-based: udim 1012 gives u2_v2.
        string pair = "u" + (UdimTileMath.TileU(udim) + 1)
            + "_v" + (UdimTileMath.TileV(udim) + 1);

        for (int i = 0; i < UvTileTokens.Length; i++)
        {
            result = result.Replace(UvTileTokens[i], pair);
        }

        return result;
    }

    /// <summary>Which convention, if any, a reference or path uses.</summary>
    public static TileNameKind KindOf(string reference)
    {
        if (HasToken(reference))
        {
            return TileNameKind.Token;
        }

        string leaf = LeafWithoutExtension(reference);
        if (string.IsNullOrEmpty(leaf))
        {
            return TileNameKind.None;
        }

        // A u/v pair is checked before a bare number, so "u1_v1_1001" is read as a pair.
        if (UvPairPattern.IsMatch(leaf))
        {
            return TileNameKind.UvPair;
        }

        Match match = LastNumberMatch(leaf);
        // A number outside the legal UDIM range, such as 2048 with u 7 past v 99, or 0999, is not
        // a tile.
        if (match != null && UdimTileMath.IsLegalUdim(int.Parse(match.Groups[1].Value)))
        {
            return TileNameKind.Number;
        }

        return TileNameKind.None;
    }

    /// <summary>The UDIM number carried by a path, or 0 when there is none.</summary>
    public static int TileInName(string reference)
    {
        string leaf = LeafWithoutExtension(reference);
        if (string.IsNullOrEmpty(leaf))
        {
            return 0;
        }

        Match uv = LastUvPairMatch(leaf);
        if (uv != null)
        {
            // Pair values are 1-based in the name; u0 or v0 becomes -1 and fails IsLegalTile,
            // returning 0.
            int u = int.Parse(uv.Groups[2].Value) - 1;
            int v = int.Parse(uv.Groups[4].Value) - 1;
            if (!UdimTileMath.IsLegalTile(u, v))
            {
                return 0;
            }

            return UdimTileMath.UdimNumber(u, v);
        }

        Match number = LastNumberMatch(leaf);
        if (number == null)
        {
            return 0;
        }

        int candidate = int.Parse(number.Groups[1].Value);
        if (!UdimTileMath.IsLegalUdim(candidate))
        {
            return 0;
        }

        return candidate;
    }

    /// <summary>
    /// Writes the target tile into the path, in whatever form the
    /// path already uses. Null when there is no tile to rewrite.
    /// </summary>
    public static string SwapTile(string path, int udim)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        if (HasToken(path))
        {
            return ExpandToken(path, udim);
        }

        string directory = DirectoryOf(path);
        string leaf = LeafOf(path);
        string extension = Path.GetExtension(leaf);
        // The extension is cut off before matching so digits in it never count as the tile.
        string stem = leaf.Substring(0, leaf.Length - extension.Length);

        Match uv = LastUvPairMatch(stem);
        if (uv != null)
        {
            // The original letter case of u and v is kept, so "U3_V1" stays upper case after the
            // swap.
            string marked = uv.Groups[1].Value + (UdimTileMath.TileU(udim) + 1)
                + "_" + uv.Groups[3].Value + (UdimTileMath.TileV(udim) + 1);
            stem = stem.Substring(0, uv.Index) + marked
                + stem.Substring(uv.Index + uv.Length);
            return Join(directory, stem + extension);
        }

        Match number = LastNumberMatch(stem);
        // Returns null rather than the unchanged path so callers can tell nothing was rewritten.
        if (number == null || !UdimTileMath.IsLegalUdim(int.Parse(number.Groups[1].Value)))
        {
            return null;
        }

        stem = stem.Substring(0, number.Index) + udim.ToString()
            + stem.Substring(number.Index + number.Length);
        return Join(directory, stem + extension);
    }

    /// <summary>
    /// The first tile of a token reference that exists on disk, or null.
    /// Tried 1001 upward.
    /// </summary>
    public static string FirstExistingTileReference(string reference, string modelDirectory)
    {
        if (!HasToken(reference))
        {
            return null;
        }

        if (string.IsNullOrEmpty(modelDirectory) || !Directory.Exists(modelDirectory))
        {
            return null;
        }

        // Only v 0..9 is searched, tiles 1001 to 1100, even though v may legally reach 99.
        for (int v = 0; v <= 9; v++)
        {
            for (int u = 0; u <= 9; u++)
            {
                string candidate = ExpandToken(reference, UdimTileMath.UdimNumber(u, v));
                if (ExistsRelative(candidate, modelDirectory))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>True when the reference names a file under its model folder.</summary>
    public static bool ExistsRelative(string reference, string modelDirectory)
    {
        string[] segments = ModelTexturePathResolver.SplitReference(reference);
        for (int i = 0; i < segments.Length; i++)
        {
            // Tries the whole relative path, then drops leading folders one at a time, so
            // "C:/old/tex/a.png" can still match "tex/a.png" under the model folder.
            string candidate = string.Join("/", segments, i, segments.Length - i);
            if (File.Exists(Path.Combine(modelDirectory, candidate)))
            {
                return true;
            }
        }

        if (ModelTexturePathResolver.IsRooted(reference)
            && File.Exists(reference.Replace('\\', '/')))
        {
            return true;
        }

        return false;
    }

    /// <summary>The file name of a path, with any directory stripped.</summary>
    public static string LeafOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        // Both separators are considered, since references may come from either platform.
        int start = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        if (start < 0)
        {
            return path;
        }

        return path.Substring(start + 1);
    }

    /// <summary>The directory of a path, including its closing separator.</summary>
    public static string DirectoryOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        int start = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        if (start < 0)
        {
            return "";
        }

        return path.Substring(0, start + 1);
    }

    /// <summary>The file name of a path without its extension.</summary>
    public static string LeafWithoutExtension(string path)
    {
        string leaf = LeafOf(path);
        string extension = Path.GetExtension(leaf);
        return leaf.Substring(0, leaf.Length - extension.Length);
    }

    private static string Join(string dirWithSlash, string leaf)
    {
        if (string.IsNullOrEmpty(dirWithSlash))
        {
            return leaf;
        }

        return dirWithSlash + leaf;
    }

    /// <summary>
    /// The LAST plausible number, not the first: a name may carry
    /// several numbers, and the tile is the one at the end.
    /// </summary>
    private static Match LastNumberMatch(string text)
    {
        MatchCollection matches = NumberPattern.Matches(text);
        if (matches.Count <= 0)
        {
            return null;
        }

        return matches[matches.Count - 1];
    }

    private static Match LastUvPairMatch(string text)
    {
        MatchCollection matches = UvPairPattern.Matches(text);
        if (matches.Count <= 0)
        {
            return null;
        }

        return matches[matches.Count - 1];
    }
}
