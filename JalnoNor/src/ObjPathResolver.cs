using System.IO;

/// <summary>
/// Turns a texture reference from an obj or mtl file into a path on disk.
/// </summary>
public static class ObjPathResolver
{
    /// <summary>
    /// Resolves one reference. A rooted path that exists wins, then the reference relative to the primary
    /// and then the fallback directory, then a file of the same name below the primary directory.
    /// Returns null when nothing is found.
    /// </summary>
    public static string Resolve(string primaryDirectory, string fallbackDirectory, string reference)
    {
        if (string.IsNullOrEmpty(reference)) { return null; }

        // Both separator styles become the local one, so references written on either platform
        // combine correctly.
        reference = reference.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

        // Tile-numbered set: prefer a tile that is actually on disk, then the first tile.
        if (UdimTileNaming.HasToken(reference))
        {
            string tile = null;
            if (!string.IsNullOrEmpty(primaryDirectory))
            {
                tile = UdimTileNaming.FirstExistingTileReference(reference, primaryDirectory);
            }
            if (tile == null && !string.IsNullOrEmpty(fallbackDirectory))
            {
                tile = UdimTileNaming.FirstExistingTileReference(reference, fallbackDirectory);
            }
            // With no tile found on disk, the reference falls back to tile 1001 and goes through
            // the usual lookups.
            reference = tile ?? UdimTileNaming.ExpandToken(reference, 1001);
        }

        // A rooted path that does not exist still gets the relative tries. Path.Combine returns a
        // rooted second argument unchanged.
        if (Path.IsPathRooted(reference) && File.Exists(reference)) { return reference; }

        if (!string.IsNullOrEmpty(primaryDirectory))
        {
            // GetFullPath collapses "..", so the returned path is absolute.
            string candidate = Path.GetFullPath(Path.Combine(primaryDirectory, reference));
            if (File.Exists(candidate)) { return candidate; }
        }
        if (!string.IsNullOrEmpty(fallbackDirectory))
        {
            string candidate = Path.GetFullPath(Path.Combine(fallbackDirectory, reference));
            if (File.Exists(candidate)) { return candidate; }
        }

        // Last resort, by bare name anywhere below the primary directory.
        string bareName = Path.GetFileName(reference);
        if (!string.IsNullOrEmpty(bareName) && !string.IsNullOrEmpty(primaryDirectory) && Directory.Exists(primaryDirectory))
        {
            // This walks the whole tree below the primary directory. With several matches, the
            // first one the file system returns wins.
            string[] hits = Directory.GetFiles(primaryDirectory, bareName, SearchOption.AllDirectories);
            if (hits.Length > 0) { return hits[0]; }
        }

        return null;
    }
}
