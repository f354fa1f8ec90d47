using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Hands each UDIM tile the texture that belongs to it.
///
/// A texture whose name carries no tile is kept only on the group's
/// first tile; the other tiles do not get it.
/// </summary>
public static class UdimTileTextureBinder
{
    /// <summary>
    /// Rebinds every texture on one tile's material. Returns a short
    /// label of what happened, for the conversion log.
    /// </summary>
    public static string BindMaterial(Material tileMaterial, int udim,
                                      UdimSurfaceGroup group,
                                      UdimTextureSourceTable table,
                                      Dictionary<string, Texture2D> cache,
                                      List<Texture2D> created,
                                      UdimBindCounts counts)
    {
        if (tileMaterial == null || table == null)
        {
            return "";
        }

        StringBuilder detail = new StringBuilder();
        int[] ids = tileMaterial.GetTexturePropertyNameIDs();
        string[] names = tileMaterial.GetTexturePropertyNames();

        for (int i = 0; i < ids.Length; i++)
        {
            Texture tex = tileMaterial.GetTexture(ids[i]);
            if (tex == null)
            {
                continue;
            }

            string outcome;
            Texture bound = ResolveTileTexture(tex, udim, group, table, cache, created, out outcome);
            // Textures with no recorded source file are left untouched and not counted or logged.
            if (outcome == "not a file")
            {
                continue;
            }

            if (bound != tex)
            {
                // A null bound is set too, clearing the slot so the tile does not show another
                // tile's texture.
                tileMaterial.SetTexture(ids[i], bound);
            }

            if (counts != null)
            {
                counts.Add(outcome);
            }

            if (detail.Length > 0)
            {
                detail.Append(", ");
            }

            detail.Append(i < names.Length ? names[i] : ids[i].ToString())
                .Append(' ')
                .Append(outcome);
        }

        return detail.ToString();
    }

    /// <summary>
    /// Which texture a tile should use, given the one that was bound
    /// for the group. Null means the tile should not get it at all.
    /// </summary>
    /// <remarks>
    /// The source is looked up from the texture object itself, never
    /// from its name: the file it came from is on record in the table.
    /// </remarks>
    public static Texture ResolveTileTexture(Texture tex, int udim, UdimSurfaceGroup group,
                                             UdimTextureSourceTable table,
                                             Dictionary<string, Texture2D> cache,
                                             List<Texture2D> created,
                                             out string outcome)
    {
        outcome = "not a file";
        if (tex == null || table == null)
        {
            return tex;
        }

        UdimTextureSource src = table.Lookup(tex);
        if (src == null)
        {
            return tex;
        }

        // The group's first tile is the one that keeps untiled textures; with no group the current
        // tile counts as first.
        int winner = group != null && group.tiles.Count > 0 ? group.tiles[0].udimNumber : udim;

        UdimTileNaming.TileNameKind kind = UdimTileNaming.KindOf(src.reference);
        // The reference is checked first because it may carry a token the resolved file name has
        // lost.
        if (kind == UdimTileNaming.TileNameKind.None
            && !string.IsNullOrEmpty(src.resolvedPath))
        {
            kind = UdimTileNaming.KindOf(src.resolvedPath);
        }

        // A bare number is demoted to untiled unless it proves to be a tile, so resolution-like
        // numbers are not swapped.
        if (kind == UdimTileNaming.TileNameKind.Number && !NumberIsTile(src, group))
        {
            kind = UdimTileNaming.TileNameKind.None;
        }

        if (kind == UdimTileNaming.TileNameKind.None)
        {
            if (udim == winner)
            {
                outcome = "kept (untiled)";
                return tex;
            }

            outcome = "untiled";
            return null;
        }

        string path = FindTilePath(src, udim);
        if (path == null)
        {
            outcome = "missing";
            return null;
        }

        // The tile's own file is already the bound texture, so no reload is done.
        if (!string.IsNullOrEmpty(src.resolvedPath) && SamePath(path, src.resolvedPath))
        {
            outcome = "kept";
            return tex;
        }

        bool linear = !tex.isDataSRGB;
        bool mipmaps = tex.mipmapCount > 1;
        // The key includes colour space and mip state, since the same file loaded linear and sRGB
        // gives two different textures.
        string key = Path.GetFullPath(path) + (linear ? "|L" : "|S") + (mipmaps ? "|M" : "");
        Texture2D loaded;
        if (cache == null || !cache.TryGetValue(key, out loaded))
        {
            loaded = ImageFileLoader.Load(path, linear, mipmaps);
            if (loaded != null)
            {
                // Sampling settings are copied from the group texture so every tile samples the
                // same way.
                loaded.wrapMode = tex.wrapMode;
                loaded.filterMode = tex.filterMode;
                loaded.anisoLevel = tex.anisoLevel;
                if (created != null)
                {
                    created.Add(loaded);
                }
            }
            else
            {
                Debug.LogWarning("[UdimTileTextureBinder] Could not read tile "
                    + udim + " file " + path + ": " + ImageFileLoader.LastError);
            }

            if (cache != null)
            {
                // Failed loads are cached as null too, so an unreadable file is tried and warned
                // about only once per cache.
                cache[key] = loaded;
            }
        }

        if (loaded == null)
        {
            outcome = "unreadable";
            return null;
        }

        outcome = "bound";
        return loaded;
    }

    /// <summary>
    /// The file a tile needs, found from what the source file was named
    /// rather than from what its object happens to be called now.
    /// </summary>
    public static string FindTilePath(UdimTextureSource src, int udim)
    {
        if (src == null)
        {
            return null;
        }

        // A token reference: the tile is first looked for beside the
        // resolved file, then resolved against the model folder.
        if (UdimTileNaming.HasToken(src.reference))
        {
            string token = UdimTileNaming.ExpandToken(src.reference, udim);
            if (!string.IsNullOrEmpty(src.resolvedPath))
            {
                // The expanded leaf is tried beside the resolved file first, because that folder
                // is known to hold the textures.
                string sibling = Path.Combine(
                    Path.GetDirectoryName(src.resolvedPath) ?? "",
                    UdimTileNaming.LeafOf(token));
                if (File.Exists(sibling))
                {
                    return sibling;
                }
            }

            return ResolveReference(token, src.modelDirectory);
        }

        if (!string.IsNullOrEmpty(src.resolvedPath))
        {
            string swapped = UdimTileNaming.SwapTile(src.resolvedPath, udim);
            if (swapped != null && File.Exists(swapped))
            {
                return swapped;
            }
        }

        string relative = UdimTileNaming.SwapTile(src.reference, udim);
        if (relative != null)
        {
            return ResolveReference(relative, src.modelDirectory);
        }

        return null;
    }

    /// <summary>
    /// A number counts as a tile only when it is one this group
    /// actually uses, or when the sibling it swaps to really exists -
    /// so a resolution such as "2048_albedo.jpg" is never swapped.
    /// </summary>
    private static bool NumberIsTile(UdimTextureSource src, UdimSurfaceGroup group)
    {
        int number = UdimTileNaming.TileInName(
            !string.IsNullOrEmpty(src.resolvedPath) ? src.resolvedPath : src.reference);
        if (number == 0)
        {
            return false;
        }

        if (group == null)
        {
            // With no group to check against, a legal UDIM number in the name is taken as a tile.
            return true;
        }

        for (int i = 0; i < group.tiles.Count; i++)
        {
            if (group.tiles[i].udimNumber == number)
            {
                return true;
            }
        }

        for (int i = 0; i < group.tiles.Count; i++)
        {
            int other = group.tiles[i].udimNumber;
            // Searching for other tiles' files calls FindTilePath per tile, so this costs file
            // lookups per group tile.
            if (other != number && FindTilePath(src, other) != null)
            {
                return true;
            }
        }

        return false;
    }

    private static string ResolveReference(string reference, string modelDirectory)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return null;
        }

        if (Path.IsPathRooted(reference) && File.Exists(reference))
        {
            return reference;
        }

        if (string.IsNullOrEmpty(modelDirectory))
        {
            return null;
        }

        ModelTextureResolution res = ModelTexturePathResolver.Resolve(
            reference, modelDirectory, false, false);
        if (!res.HasPath)
        {
            return null;
        }

        return res.Path;
    }

    /// <summary>Whether two paths name the same file, ignoring case.</summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            // Ignoring case treats paths differing only in letter case as the same file.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception)
        {
            // GetFullPath throws on malformed paths; the raw strings are compared instead.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
