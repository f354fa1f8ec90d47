using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using XDPaint;

// The export naming decision, as one place that places and exports both
// call instead of each building a suffix.
//
// For a non-UDIM surface it returns the ordinary suffix unchanged.  Only a
// UDIM tile gets the tile representation.
public static class UdimExportNaming
{
    // The one marker character the scheme uses.
    public const char Marker = '@';

    // The marker for one tile: "@" and the UDIM number, nothing else.
    public static string TileMarker(int udim)
    {
        // Must match MarkerPattern; a number outside 1000-1999 would be written but never moved or
        // stripped.
        return "@" + udim;
    }

    // Removes every tile marker from a stem and appends the last one's
    // number after a dot, so the tile ends the file name.
    //
    // No marker at all is the common case; those pass through after one
    // IndexOf.
    public static string MoveTileToEnd(string stem)
    {
        // The IndexOf check skips the regex when there is no '@'.
        if (string.IsNullOrEmpty(stem) || stem.IndexOf('@') < 0) return stem;
        var ms = MarkerPattern.Matches(stem);
        if (ms.Count == 0) return stem;
        // With several markers all are removed and only the last number is kept, so
        // "a@1001_b@1002" becomes "a_b.1002".
        string udim = ms[ms.Count - 1].Groups[1].Value;
        return MarkerPattern.Replace(stem, "") + "." + udim;
    }

    public static string StripMarker(string stem)
    {
        if (string.IsNullOrEmpty(stem) || stem.IndexOf('@') < 0) return stem;
        return MarkerPattern.Replace(stem, "");
    }

    // The record covering a paint manager's target, or null.
    public static UdimSplitRecord RecordOf(PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        return pm.ObjectForPainting.GetComponentInParent<UdimSplitRecord>();
    }

    // The record attached to a model, or null - for callers that address
    // the model rather than one of its paint managers.
    public static UdimSplitRecord RecordOf(GameObject model)
    {
        if (model == null) return null;
        // Searches the model's children, inactive ones too, whereas the paint-manager overload
        // searches upward from the target.
        return model.GetComponentInChildren<UdimSplitRecord>(true);
    }

    // The tile a positional currently addresses, if it is one.  Re-reads
    // SubMesh on every call - it is never cached, so the index cannot go
    // stale.
    public static bool TryTile(PaintEngine engine, int positional,
        out UdimSurfaceGroup group, out UdimTileEntry tile)
    {
        group = null;
        tile = null;
        if (engine == null) return false;
        var pm = engine.GetPaintManagerByIndex(positional);
        var record = RecordOf(pm);
        if (record == null) return false;
        var r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return false;
        for (int g = 0; g < record.groups.Count; g++)
        {
            var grp = record.groups[g];
            if (grp.renderer != r) continue;
            for (int t = 0; t < grp.tiles.Count; t++)
            {
                // Matched against the renderer and its submesh index, so two renderers sharing a
                // slot number are told apart.
                if (grp.tiles[t].slotIndex == pm.SubMesh)
                {
                    group = grp;
                    tile = grp.tiles[t];
                    return true;
                }
            }
        }
        return false;
    }

    // The export name of a UDIM tile, or null when the surface is not one.
    // It is the same for every map the tile has.
    public static string TileSuffix(PaintEngine engine, int positional)
    {
        UdimSurfaceGroup group;
        UdimTileEntry tile;
        if (!TryTile(engine, positional, out group, out tile)) return null;
        var name = string.IsNullOrEmpty(group.exportName) ? "Surface" : group.exportName;
        // For example exportName "Hull" and tile 1002 give "_Hull@1002", which MoveTileToEnd later
        // turns into a trailing ".1002".
        return "_" + name + TileMarker(tile.udimNumber);
    }

    // What a positional's suffix becomes in the sub-file name and material
    // name.  Falls back to the ordinary one for a non-UDIM slot.
    public static string PbrSub(PaintEngine engine, int positional, string ordinarySub)
    {
        return TileSuffix(engine, positional) ?? ordinarySub;
    }

    // The positionals of every tile on the same surface as the given one.
    // A positional that is not a UDIM tile gets just itself back.
    public static List<int> SiblingPositionals(PaintEngine engine, int positional)
    {
        var result = new List<int>();
        UdimSurfaceGroup group;
        UdimTileEntry tile;
        if (engine == null || !TryTile(engine, positional, out group, out tile))
        {
            result.Add(positional);
            return result;
        }
        int count = engine.GetSubmeshCount();
        for (int t = 0; t < group.tiles.Count; t++)
        {
            // For each tile only the first positional on that renderer and slot is taken, so
            // result follows tile order.
            for (int j = 0; j < count; j++)
            {
                var pm = engine.GetPaintManagerByIndex(j);
                if (pm == null || pm.ObjectForPainting == null) continue;
                if (pm.SubMesh != group.tiles[t].slotIndex) continue;
                if (pm.ObjectForPainting.GetComponent<Renderer>() != group.renderer) continue;
                result.Add(j);
                break;
            }
        }
        // When no positional matches, the input comes back alone, just as for a non-UDIM one.
        if (result.Count == 0) result.Add(positional);
        return result;
    }

    // The number of positionals that address a UDIM tile.
    public static int CountTiles(PaintEngine engine)
    {
        if (engine == null) return 0;
        int n = 0;
        int count = engine.GetSubmeshCount();
        UdimSurfaceGroup group;
        UdimTileEntry tile;
        for (int i = 0; i < count; i++)
            if (TryTile(engine, i, out group, out tile)) n++;
        return n;
    }

    // "@" and a four-digit number starting with 1, with no further digit
    // after it.  What MoveTileToEnd moves and StripMarker removes.
    static readonly Regex MarkerPattern = new Regex(@"@(1[0-9]{3})(?![0-9])",
        RegexOptions.CultureInvariant);
}
