using System.Collections.Generic;
using JalnoNor.Export;
using UnityEngine;

/// <summary>
/// For an FBX export of a UDIM split model: swap the split meshes back for their originals, give each
/// original surface one material (renamed to the surface's original material name, its map files named
/// like the tile files when the texture swap is applied), and keep what it changed so RestoreMaterials
/// and RestoreMeshes can put it back.
/// </summary>
public static class UdimFbxMeshSwap
{
    /// <summary>lastReport - status text of the last Apply (empty unless it swapped); lastSurfaces, lastTiles - what it swapped.</summary>
    public static string lastReport = "";
    public static int    lastSurfaces;
    public static int    lastTiles;

    /// <summary>Does this export root wear an applied split?</summary>
    public static bool IsUdim(GameObject root)
    {
        return UdimExportNaming.RecordOf(root) != null;
    }

    /// <summary>
    /// Swap the split meshes for their originals and the tile-layout materials for one-per-surface ones
    /// for the body of an FBX export; RestoreMeshes and RestoreMaterials put everything back.
    /// </summary>
    public static void Apply(GameObject root, FbxExportMaterialSwap materialSwap, PaintEngine engine)
    {
        // put back before making anything new, so nothing below tangles with what the last Apply did
        RestoreMaterials();
        RestoreMeshes();
        lastReport   = "";
        lastSurfaces =
        lastTiles    = 0;
        UdimSplitRecord record = UdimExportNaming.RecordOf(root);
        if (record == null) return;

        // rename the materials only if the texture swap is actually writing its own textures
        bool renameMaterials = materialSwap != null && materialSwap.applied && !materialSwap.sharedTexture;

        // Each renderer is visited once, even when several of its surfaces were split, because
        // SplitRenderers drops repeat renderers.
        List<Renderer> splits = record.SplitRenderers();
        for (int i = 0; i < splits.Count; i++)
        {
            Renderer renderer = splits[i];
            // Renderers outside this export root are skipped, so an export of one branch never
            // touches meshes of the rest of the model.
            if (renderer == null || !renderer.transform.IsChildOf(root.transform)) continue;
            Mesh split    = UdimSplitRecord.MeshOf(renderer);
            Mesh original = record.OriginalOf(split);
            // Original submesh s maps to split slot firstSlot[s], its first tile submesh; the
            // other tile slots of that surface are dropped.
            if (original == null || !record.SlotLayout(renderer, out int[] firstSlot, out _)) continue;

            Material[] saved = renderer.sharedMaterials;
            Material[] replacements = new Material[original.subMeshCount];
            for (int sub = 0; sub < replacements.Length; sub++)
            {
                int slot = firstSlot[sub];
                // A split slot past the end of the renderer's material array gives a null material
                // rather than an index error.
                Material mat = slot < saved.Length ? saved[slot] : null;
                UdimSurfaceGroup group = record.GroupFor(renderer, sub);
                if (group != null)
                {
                    lastSurfaces++;
                    lastTiles += group.tiles.Count;
                    // The material object itself is renamed, not a copy, so RestoreMaterials does
                    // not undo the name; only the array of materials is put back.
                    if (renameMaterials && mat != null && JalnoNorExporterMaterialMapper.TryGetMaps(mat, out FbxExportMaterialMaps maps))
                    {
                        mat.name = group.originalMaterialName;
                        int positional = maps.positional;
                        string suffix  = UdimExportNaming.TileSuffix(engine, positional);
                        if (suffix != null) materialSwap.NameLikeTileFiles(maps, suffix);
                    }
                }
                replacements[sub] = mat;
            }
            // The four lists below grow in step, one entry per swapped renderer; RestoreMaterials
            // and RestoreMeshes rely on index i meaning the same renderer in each list.
            renderers.Add(renderer);
            savedMeshes.Add(split);
            savedMaterials.Add(saved);
            SetMesh(renderer, original);
            renderer.sharedMaterials = replacements;

            // the faces are back on their original submeshes, so the N-gon counts go with that layout
            SourcePolygons recorded = OriginalPolygons(renderer, record, split, original, firstSlot);
            if (recorded != null) tempRecords.Add(recorded);
        }
        if (lastSurfaces > 0)
            lastReport = "UDIM: " + lastSurfaces + (lastSurfaces == 1 ? " surface" : " surfaces") + " written with original UVs over " + lastTiles + " tiles, one material each pointing at its 1001 files.";
        // The report stays empty unless at least one split surface was found, so nothing is logged
        // when no surface was swapped.
        if (!string.IsNullOrEmpty(lastReport)) Debug.Log("[UdimFbxMeshSwap] " + lastReport);
    }

    /// <summary>Put back only the materials the last Apply replaced.</summary>
    public static void RestoreMaterials()
    {
        // Entries are set to null and the list is kept, so a second call restores nothing twice
        // and RestoreMeshes can still pair the meshes with their renderers.
        for (int i = 0; i < savedMaterials.Count; i++)
        {
            if (i < renderers.Count && renderers[i] != null && savedMaterials[i] != null) renderers[i].sharedMaterials = savedMaterials[i];
            savedMaterials[i] = null;
        }
    }

    /// <summary>Put back the meshes, drop the temporary N-gon records and forget the swap.</summary>
    public static void RestoreMeshes()
    {
        for (int i = 0; i < renderers.Count; i++)
            if (renderers[i] != null && i < savedMeshes.Count && savedMeshes[i] != null) SetMesh(renderers[i], savedMeshes[i]);
        // DestroyImmediate is used because these components have to be gone before the next export
        // pass, not at the end of the frame.
        for (int i = 0; i < tempRecords.Count; i++)
            if (tempRecords[i] != null) Object.DestroyImmediate(tempRecords[i]);
        tempRecords.Clear();
        renderers.Clear();
        savedMeshes.Clear();
        savedMaterials.Clear();
    }

    /// <summary>
    /// The N-gon counts for one split renderer on the original mesh's submesh layout: a split surface's
    /// recorded counts, otherwise the live SourcePolygons at the surface's split slot; counts that do not
    /// fit a submesh are dropped so that surface exports triangulated. Null when no surface has any.
    /// </summary>
    public static SourcePolygons OriginalPolygons(Renderer renderer, UdimSplitRecord record, Mesh split, Mesh original, int[] firstSlot)
    {
        List<int[]> perSubmesh = new List<int[]>();
        bool any = false;
        for (int s = 0; s < original.subMeshCount; s++)
        {
            UdimSurfaceGroup group = record.GroupFor(renderer, s);
            int[] sizes = null;
            if (group != null) sizes = group.originalPolygonSizes;
            else
            {
                // a surface that was not split: its counts sit on the renderer's live record at its split slot
                SourcePolygons live = SourcePolygons.ForRendererObject(renderer.gameObject, split, firstSlot[s]);
                sizes = live != null ? live.SizesFor(firstSlot[s]) : null;
            }
            // Counts are kept only if their triangles add up to the submesh's index count;
            // otherwise the face rebuild would run past the submesh, so the surface exports as
            // triangles instead.
            if (sizes != null && !PolygonRebuilder.SizesFit(sizes, original.GetSubMesh(s).indexCount)) sizes = null;
            if (sizes != null && PolygonRebuilder.CountPolygons(sizes) > 0) any = true;
            perSubmesh.Add(sizes);
        }
        if (!any) return null;
        // The holder is added to the renderer's own GameObject, so the caller must destroy it
        // after the export.
        SourcePolygons holder = renderer.gameObject.AddComponent<SourcePolygons>();
        holder.mesh        = original;
        holder.vertexCount = original.vertexCount;
        holder.polygonSizes.AddRange(perSubmesh);
        for (int i = 0; i < perSubmesh.Count; i++)
            if (perSubmesh[i] != null)
            {
                holder.faceCount        += perSubmesh[i].Length;
                holder.polygonFaceCount += PolygonRebuilder.CountPolygons(perSubmesh[i]);
            }
        return holder;
    }

    static void SetMesh(Renderer r, Mesh mesh)
    {
        // A skinned renderer holds its mesh itself; any other renderer reads it from a MeshFilter,
        // and nothing is set when there is no MeshFilter.
        if (r is SkinnedMeshRenderer smr) { smr.sharedMesh = mesh; return; }
        MeshFilter mf = r.GetComponent<MeshFilter>();
        if (mf != null) mf.sharedMesh = mesh;
    }

    static readonly List<Renderer>   renderers      = new List<Renderer>();
    static readonly List<Mesh>       savedMeshes    = new List<Mesh>();
    static readonly List<Material[]> savedMaterials = new List<Material[]>();
    static readonly List<SourcePolygons> tempRecords = new List<SourcePolygons>();
}
