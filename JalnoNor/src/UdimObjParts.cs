using System.Collections.Generic;
using JalnoNor.Export;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// One OBJ object per UDIM surface: the first part of a surface is re-pointed at the original mesh and
/// submesh and takes the surface's export name, the surface's other tile parts are dropped.
/// </summary>
public static class UdimObjParts
{
    /// <summary>Surfaces collapsed and tile parts seen by the last Collapse, for the status line - both zero when no part belonged to a record.</summary>
    public static int lastSurfaces;
    public static int lastTiles;

    /// <summary>
    /// Collapse the parts of a pass that come from a record's split meshes: the first part of each UDIM
    /// surface is kept, re-pointed at the original mesh and submesh and named after the surface's export
    /// name; later parts of the same surface are removed together with their texture names and maps.
    /// Returns the temporary N-gon holders made for the kept renderers; DestroyTemp removes them.
    /// </summary>
    public static List<SourcePolygons> Collapse(List<GlbExportPart> parts, List<string> texNames, List<PbrSubmeshFiles> maps, PaintEngine engine)
    {
        lastSurfaces = 0;
        lastTiles = 0;
        List<SourcePolygons> temps = new List<SourcePolygons>();
        if (parts == null || engine == null) return temps;
        // Texture names and maps are only removed along with parts when their lists match the
        // parts one for one; otherwise they are left as they are.
        bool haveTexNames = texNames != null && texNames.Count == parts.Count;
        bool haveMaps     = maps     != null && maps.Count     == parts.Count;
        Dictionary<UdimSurfaceGroup, int> keep = new Dictionary<UdimSurfaceGroup, int>();
        HashSet<Renderer> charged = new HashSet<Renderer>();
        for (int i = 0; i < parts.Count; i++)
        {
            GlbExportPart part = parts[i];
            if (part == null || !UdimExportNaming.TryTile(engine, part.positional, out UdimSurfaceGroup group, out _)) continue;
            // Every tile part is counted, both the kept ones and the dropped ones.
            lastTiles++;
            // When a part is removed, i is stepped back so the part that slid into slot i is
            // checked next; the keep entry is the first part index of its surface.
            if (keep.ContainsKey(group)) { parts.RemoveAt(i); if (haveTexNames) texNames.RemoveAt(i); if (haveMaps) maps.RemoveAt(i); i--; continue; }
            UdimSplitRecord record  = group.renderer != null ? group.renderer.GetComponentInParent<UdimSplitRecord>() : null;
            Mesh             split  = part.mesh;
            Mesh             original = record != null ? record.OriginalOf(split) : null;
            // When no original mesh can be found, the part is exported unchanged and is not marked
            // as kept, so a later tile of the same surface can still become the kept part.
            if (original == null) continue;
            keep[group] = i;
            lastSurfaces++;
            part.mesh         = original;
            part.submeshIndex = group.originalSubmeshIndex;
            part.name         = string.IsNullOrEmpty(group.exportName) ? part.name : group.exportName;

            // the faces rebuild onto the original surfaces' submeshes, so the N-gon counts go with the
            // part, once per renderer
            if (charged.Add(group.renderer) && record.SlotLayout(group.renderer, out int[] layoutSlot, out _))
            {
                SourcePolygons holder = UdimFbxMeshSwap.OriginalPolygons(group.renderer, record, split, original, layoutSlot);
                if (holder != null) temps.Add(holder);
            }
        }
        return temps;
    }

    public static void DestroyTemp(List<SourcePolygons> temps)
    {
        if (temps == null) return;
        // These holders are components on scene objects; they are destroyed immediately so they
        // cannot affect a later export pass.
        for (int i = 0; i < temps.Count; i++) if (temps[i] != null) Object.DestroyImmediate(temps[i]);
        temps.Clear();
    }

    /// <summary>A line for the status line saying UDIM objects were collapsed; empty when the pass had no UDIM part. Reads the lastSurfaces/lastTiles Collapse left behind.</summary>
    public static string Describe()
    {
        if (lastSurfaces == 0) return "";
        return "UDIM: " + lastSurfaces + (lastSurfaces == 1 ? " surface" : " surfaces") + " with original UVs over " + lastTiles + " tiles; OBJ cannot name a tile set, point your app at the .1001 files";
    }
}
