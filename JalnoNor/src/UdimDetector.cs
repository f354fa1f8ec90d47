/*
 * Walks every renderer under a model, asks UdimMeshSplitter to analyse the renderer's mesh into
 * per-submesh plans, and splits the mesh when any plan is UDIM, caching both per mesh so a shared
 * mesh is handled once. The split mesh then replaces the renderer's mesh, and a new material list
 * is built with one cloned material per tile, optionally bound to tile textures from a texture
 * table. Polygon sizes and two side tables (roughness capture and slot names) are rewritten to the
 * new submesh indices. A UdimSplitRecord is added on the first split and collects groups, meshes,
 * materials, textures and counts; export names and a status line are filled in after the loop. The
 * last* fields are cleared at the start of every call and set only when a split happens.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XDPaint;

// Finds UDIM layouts on a freshly imported model and splits them into
// one submesh per tile.
//
// Handed a model, the detector rewrites the mesh and the renderer's
// material list and returns a UdimSplitRecord describing what it did.
public class UdimDetector : MonoBehaviour
{
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>
    /// When false, ProcessModel returns null at once and leaves the model unchanged.
    /// </summary>
    public bool splitEnabled = true;

    /// <summary>
    /// When false, tiles still get cloned materials, but no tile textures are looked up and TileOf
    /// hands back the texture it was given.
    /// </summary>
    public bool bindTileTextures = true;

    // Leave null to use UdimTextureSourceTable.Instance.
    public UdimTextureSourceTable textureTable;

    /// <summary>
    /// Passed unchanged to UdimMeshSplitter.Analyze for every mesh analysed.
    /// </summary>
    public float maxStraddleFraction = 0.02f;

    /// <summary>
    /// Gates both Debug.Log calls; the report is still built and, after a split, kept in
    /// lastReport.
    /// </summary>
    public bool logReport = true;

    // Everything the last ProcessModel decided, readable after the fact.
    public bool lastSplit;
    public string lastReport = "";
    public string lastStatusLine = "";
    public UdimSplitRecord lastRecord;

    // Splits a model at import.  Returns the record, or null when the
    // model has no UDIM layout worth splitting.
    public UdimSplitRecord ProcessModel(GameObject model)
    {
        // Reset first so an early return never leaves the previous model's results in place.
        lastSplit = false;
        lastRecord = null;
        lastReport = "";
        lastStatusLine = "";
        if (!splitEnabled || model == null)
        {
            return null;
        }

        // An already split model keeps its record.
        var existing = model.GetComponent<UdimSplitRecord>();
        // A repeat call on a model that already has a record returns it without analysing again;
        // the last* fields stay cleared in that case.
        if (existing != null)
        {
            return existing;
        }

        var table = textureTable != null ? textureTable : UdimTextureSourceTable.Instance;
        if (table != null)
        {
            table.Purge();
        }

        var report = new StringBuilder();

        // Analysis and the split are both per mesh, so a mesh given to
        // two renderers is still split once.
        var cache = new Dictionary<Mesh, SplitCacheEntry>();

        // One dictionary shared by every BindMaterial and ResolveTileTexture call in this run,
        // across all tiles and renderers.
        var boundTextures = new Dictionary<string, Texture2D>();

        var counts = new UdimBindCounts();
        UdimSplitRecord record = null;
        // Keyed by every UDIM number seen across all groups; the sorted order lets BuildStatusLine
        // take the first and last keys as the range.
        var allTiles = new SortedDictionary<int, bool>();

        // Passing true includes renderers on inactive objects.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            var skinned = renderer as SkinnedMeshRenderer;
            MeshFilter filter = null;
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else if (renderer is MeshRenderer)
            {
                filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            if (mesh == null)
            {
                continue;
            }
            // An unreadable mesh cannot be analysed, so it is only noted in the report and left as
            // it is.
            if (!mesh.isReadable)
            {
                report.Append("  '").Append(renderer.name).Append("': mesh not readable, UDIM check skipped\n");
                continue;
            }

            SplitCacheEntry entry;
            // Only the first renderer to reach a mesh runs analysis, split and LogRejected; later
            // renderers with the same mesh reuse the entry.
            if (!cache.TryGetValue(mesh, out entry))
            {
                var sizes = PolygonSizesFor(renderer.gameObject, mesh);
                var plans = UdimMeshSplitter.Analyze(mesh, sizes, maxStraddleFraction);
                entry = new SplitCacheEntry();
                entry.plans = plans;
                if (UdimMeshSplitter.AnyUdim(plans))
                {
                    entry.split = UdimMeshSplitter.Split(mesh, plans, out entry.duplicated);
                }
                cache[mesh] = entry;
                LogRejected(renderer, plans, report);
            }

            // No UDIM plan, or no split mesh came back: this renderer keeps its mesh and
            // materials.
            if (entry.split == null)
            {
                continue;
            }

            // The record is added lazily, so a model with no split mesh gets no component and
            // ProcessModel returns null.
            if (record == null)
            {
                record = model.AddComponent<UdimSplitRecord>();
                record.sourceFilePath = modelImporter != null ? modelImporter.currentFilePath : "";
            }
            // Keeps a mesh shared by two renderers from being recorded twice or having its
            // duplicated vertices summed twice.
            if (!record.splitMeshes.Contains(entry.split))
            {
                record.originalMeshes.Add(mesh);
                record.splitMeshes.Add(entry.split);
                record.createdMeshes.Add(entry.split);
                record.duplicatedVertices += entry.duplicated;
            }

            if (skinned != null)
            {
                skinned.sharedMesh = entry.split;
            }
            else
            {
                // filter cannot be null here, since a non-skinned renderer only yields a mesh
                // through its MeshFilter.
                filter.sharedMesh = entry.split;
            }

            var originalMats = renderer.sharedMaterials;
            // A renderer can have fewer materials than its mesh has
            // submeshes; the last material then covers the rest.
            var materials = new List<Material>();
            var rendererPath = PathBelow(model.transform, renderer.transform);
            var groups = new List<UdimSurfaceGroup>();

            // Materials are added in plan order: one per non-UDIM plan and one per tile of a UDIM
            // plan, so plans [plain, UDIM with 3 tiles] give 4 materials.
            for (int s = 0; s < entry.plans.Count; s++)
            {
                var plan = entry.plans[s];
                // With 2 materials and submesh 3, the second material is used; with no materials
                // at all, original is null.
                Material original = s < originalMats.Length ? originalMats[s]
                    : (originalMats.Length > 0 ? originalMats[originalMats.Length - 1] : null);

                if (!plan.isUdim)
                {
                    // Different submesh, but the same surface it was.
                    materials.Add(original);
                    continue;
                }

                var group = new UdimSurfaceGroup();
                group.renderer = renderer;
                group.rendererPath = rendererPath;
                group.originalSubmeshIndex = s;
                group.originalMaterial = original;
                // Falls back to the renderer's name when there is no material, then strips Unity's
                // instance/clone suffix.
                group.originalMaterialName = CleanName(original != null ? original.name : renderer.name);
                group.straddlingTriangles = plan.straddlingTriangles;
                group.originalPolygonSizes = plan.polygonSizes;
                record.straddlingTriangles += plan.straddlingTriangles;

                for (int t = 0; t < plan.udims.Count; t++)
                {
                    var tile = new UdimTileEntry();
                    tile.udimNumber = plan.udims[t];
                                tile.tileOffset = new Vector2Int(UdimTileMath.TileU(tile.udimNumber), UdimTileMath.TileV(tile.udimNumber));
                    // The tiles of one plan take consecutive new submesh indices starting at
                    // firstNewSubmesh.
                    tile.slotIndex = plan.firstNewSubmesh + t;
                    tile.triangleCount = plan.triangleCounts[t];
                    allTiles[tile.udimNumber] = true;

                    // Each tile gets its own copy of the material, named like "Skin 1002"; with no
                    // original material the tile's material stays null.
                    var material = original != null ? new Material(original) : null;
                    if (material != null)
                    {
                        material.name = group.originalMaterialName + " " + tile.udimNumber;
                        record.createdMaterials.Add(material);
                    }
                    tile.material = material;
                    group.tiles.Add(tile);
                    materials.Add(material);
                }

                // Runs once all tiles of the group exist; BindMaterial's returned note is kept per
                // tile, and the counts object is passed into every call.
                if (bindTileTextures && table != null)
                {
                    for (int k = 0; k < group.tiles.Count; k++)
                    {
                        var tile = group.tiles[k];
                        tile.textureNote = UdimTileTextureBinder.BindMaterial(
                            tile.material, tile.udimNumber, group,
                            table, boundTextures,
                            record.createdTextures, counts);
                    }
                }

                record.groups.Add(group);
                groups.Add(group);
            }

            // Assigned once after all plans, because the sharedMaterials setter replaces the whole
            // array.
            renderer.sharedMaterials = materials.ToArray();

            // Takes the original mesh, as the renderer now holds the split one, while the polygon
            // source is looked up against the original.
            ReattachPolygons(renderer.gameObject, mesh, entry);

            RemapSideTables(model, renderer, entry.plans, groups, table, boundTextures, record);
        }

        // Nothing split anywhere: any collected report is only logged, and lastReport stays empty.
        if (record == null)
        {
            if (logReport && report.Length > 0)
            {
                Debug.Log("[UdimDetector] No UDIM layout.\n" + report.ToString());
            }
            return null;
        }

        // Runs after every renderer, so export names are unique across all groups of the model,
        // not just one renderer's.
        AssignExportNames(record);

        record.surfaceCount = record.groups.Count;
        record.tileCount = allTiles.Count;
        record.statusLine = BuildStatusLine(record, allTiles, counts);
        lastStatusLine = record.statusLine;

        var lines = new StringBuilder();
        lines.Append(record.Dump());
        lines.Append("  tile textures: ").Append(counts.Describe()).Append('\n');
        if (report.Length > 0) lines.Append(report);
        lastReport = lines.ToString();
        lastSplit = true;
        lastRecord = record;
        if (logReport)
        {
            Debug.Log("[UdimDetector] " + lastReport);
        }

        if (statusBar != null)
        {
            // Missing or unreadable tile textures, or triangles crossing a tile edge, turn the
            // status into a warning.
            if (counts.missing > 0 || counts.unreadable > 0 ||
                record.straddlingTriangles > 0)
            {
                statusBar.SetWarning(record.statusLine);
            }
            else
            {
                statusBar.SetStatus(record.statusLine);
            }
        }
        return record;
    }

    // The status-bar sentence, kept as its own function so it can be
    // compared word for word without running a load.
    public static string BuildStatusLine(UdimSplitRecord record,
        SortedDictionary<int, bool> tiles, UdimBindCounts counts)
    {
        // Tiles {1001, 1002, 1005}, 2 groups, 2 bound and 1 missing give "UDIM: 3 tiles
        // (1001-1005) on 2 surfaces - each tile paints as its own part. 2 tile texture(s) loaded.
        // 1 tile texture(s) not found, those tiles start blank." The range does not show gaps, and
        // an empty dictionary gives "0 tiles (0)".
        int first = 0, last = 0, n = 0;
        foreach (var pair in tiles)
        {
            if (n == 0) first = pair.Key;
            last = pair.Key;
            n++;
        }
        var line = new StringBuilder();
        line.Append("UDIM: ").Append(tiles.Count).Append(tiles.Count == 1 ? " tile (" : " tiles (").Append(first);
        if (last != first) line.Append("-").Append(last);
        line.Append(") on ").Append(record.groups.Count).Append(record.groups.Count == 1 ? " surface" : " surfaces").Append(" - each tile paints as its own part.");
        if (counts.bound + counts.kept > 0)
        {
            line.Append(" ").Append(counts.bound + counts.kept).Append(" tile texture(s) loaded.");
        }
        if (counts.missing > 0)
        {
            line.Append(" ").Append(counts.missing).Append(" tile texture(s) not found, those tiles start blank.");
        }
        if (counts.unreadable > 0)
        {
            line.Append(" ").Append(counts.unreadable).Append(" tile texture(s) could not be read.");
        }
        if (record.straddlingTriangles > 0)
        {
            line.Append(" ").Append(record.straddlingTriangles).Append(" triangle(s) cross a tile edge and may stretch.");
        }
        return line.ToString();
    }

    // Gives each surface a unique export name built from its material name.
    static void AssignExportNames(UdimSplitRecord record)
    {
        // Names are made unique in group order, so an earlier group keeps the plain name when two
        // clean to the same text.
        var used = new HashSet<string>();
        for (int g = 0; g < record.groups.Count; g++)
        {
            var group = record.groups[g];
            var name = ExportFileNamer.MeshNamePart(group.originalMaterialName);
            // A material name that yields nothing usable becomes "Surface1", "Surface2" and so on,
            // by the group's position.
            if (string.IsNullOrEmpty(name))
            {
                name = "Surface" + (g + 1);
            }
            group.exportName = ExportFileNamer.Uniquify(name, used);
        }
    }

    // One polygon-size array per submesh, only when any submesh needed one.
    static List<int[]> PolygonSizesFor(GameObject go, Mesh mesh)
    {
        // Stays null when no submesh has sizes; otherwise holds one slot per submesh, with null
        // for those without sizes.
        List<int[]> sizes = null;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            var sp = SourcePolygons.ForRendererObject(go, mesh, i);
            var s = sp != null ? sp.SizesFor(i) : null;
            if (s != null)
            {
                if (sizes == null)
                {
                    sizes = new List<int[]>();
                    for (int k = 0; k < mesh.subMeshCount; k++) sizes.Add(null);
                }
                sizes[i] = s;
            }
        }
        return sizes;
    }

    // Put the source polygon sizes back onto the split mesh, one array per
    // new submesh, so polygons survive the split.
    static void ReattachPolygons(GameObject go, Mesh original,
        SplitCacheEntry entry)
    {
        SourcePolygons sp = null;
        bool any = false;
        // Uses the SourcePolygons found for the first plan that carries sizes, looked up against
        // the original mesh.
        for (int i = 0; i < entry.plans.Count; i++)
        {
            if (entry.plans[i].polygonSizes != null)
            {
                any = true;
                if (sp == null) sp = SourcePolygons.ForRendererObject(go, original, i);
            }
        }
        if (!any || sp == null) return;

        var perSubmesh = new List<int[]>();
        // Expanded in the same order as the material list, so each entry matches one submesh of
        // the split mesh; a tile without sizes gets null.
        for (int i = 0; i < entry.plans.Count; i++)
        {
            var p = entry.plans[i];
            if (!p.isUdim) perSubmesh.Add(p.polygonSizes);
            else
                for (int t = 0; t < p.udims.Count; t++)
                    perSubmesh.Add(p.tilePolygonSizes != null ? p.tilePolygonSizes[t] : null);
        }
        // Attaches to the object that holds the found sizes, keyed by the split mesh.
        SourcePolygons.Attach(sp.gameObject, entry.split, perSubmesh);
    }

    // Re-point importedRoughnessMapCapture and ImportedMaterialSlotNames at the
    // slots this split materialised.
    void RemapSideTables(GameObject model, Renderer renderer, List<UdimSubmeshPlan> plans,
        List<UdimSurfaceGroup> groups,
        UdimTextureSourceTable table, Dictionary<string, Texture2D> cache,
        UdimSplitRecord record)
    {
        // Entries for other renderers, or with a slot outside the original submesh range, pass
        // through untouched.
        var capture = modelImporter != null ? modelImporter.importedRoughnessMapCapture : null;
        if (capture != null)
        {
            var updated = new List<ImportedRoughnessSource>();
            for (int i = 0; i < capture.sources.Count; i++)
            {
                var src = capture.sources[i];
                if (src == null || src.renderer != renderer || src.slot < 0 || src.slot >= plans.Count)
                {
                    updated.Add(src);
                    continue;
                }
                var plan = plans[src.slot];
                if (!plan.isUdim)
                {
                    // A non-UDIM entry is edited in place and only moves to its new submesh index.
                    src.slot = plan.firstNewSubmesh;
                    updated.Add(src);
                    continue;
                }
                var group = GroupFor(groups, src.slot);
                // A UDIM entry is replaced by one copy per tile, named with the tile number and
                // given that tile's resolved textures; the original entry is dropped.
                for (int t = 0; t < plan.udims.Count; t++)
                {
                    var copy = new ImportedRoughnessSource();
                    copy.renderer = src.renderer;
                    copy.slot = plan.firstNewSubmesh + t;
                    copy.isGloss = src.isGloss;
                    copy.materialName = src.materialName + " " + plan.udims[t];
                    copy.texture = TileOf(src.texture, plan.udims[t], group, table, cache, record);
                    copy.height = TileOf(src.height, plan.udims[t], group, table, cache, record);
                    updated.Add(copy);
                }
            }
            // Cleared and refilled instead of replaced, so the order of entries, untouched ones
            // included, is kept.
            capture.sources.Clear();
            capture.sources.AddRange(updated);
        }

        var names = model.GetComponent<ImportedMaterialSlotNames>();
        if (names != null)
        {
            var updated = new List<ImportedMaterialSlot>();
            for (int i = 0; i < names.slots.Count; i++)
            {
                var slot = names.slots[i];
                if (slot == null || slot.renderer != renderer || slot.slotIndex < 0 || slot.slotIndex >= plans.Count)
                {
                    updated.Add(slot);
                    continue;
                }
                var plan = plans[slot.slotIndex];
                if (!plan.isUdim)
                {
                    // As with the roughness sources, a non-UDIM slot is edited in place and only
                    // gets its new index.
                    slot.slotIndex = plan.firstNewSubmesh;
                    updated.Add(slot);
                    continue;
                }
                // The original Unity name stays.
                for (int t = 0; t < plan.udims.Count; t++)
                {
                    var copy = new ImportedMaterialSlot();
                    copy.renderer = slot.renderer;
                    copy.rendererPath = slot.rendererPath;
                    copy.slotIndex = plan.firstNewSubmesh + t;
                    copy.sourceName = slot.sourceName + " " + plan.udims[t];
                    copy.cleanName = slot.cleanName + " " + plan.udims[t];
                    copy.originalUnityName = slot.originalUnityName;
                    updated.Add(copy);
                }
            }
            names.slots.Clear();
            names.slots.AddRange(updated);
            // Called after the list is refilled, so whatever it rebuilds reflects the split slots.
            names.Rebuild();
        }
    }

    // The texture a tile uses in place of the given one.
    UnityEngine.Texture TileOf(UnityEngine.Texture tex, int udim, UdimSurfaceGroup group,
        UdimTextureSourceTable table, Dictionary<string, Texture2D> cache,
        UdimSplitRecord record)
    {
        // Returns the given texture when it is null, binding is off or there is no table; the
        // binder's note is dropped.
        if (tex == null || !bindTileTextures || table == null) return tex;
        string note;
        return UdimTileTextureBinder.ResolveTileTexture(tex, udim, group, table,
                                                        cache, record.createdTextures, out note);
    }

    /// <summary>
    /// First group built from that original submesh of this renderer, or null when none was.
    /// </summary>
    static UdimSurfaceGroup GroupFor(List<UdimSurfaceGroup> groups, int originalSubmesh)
    {
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].originalSubmeshIndex == originalSubmesh) return groups[i];
        return null;
    }

    // -----------------------------------------------------------------

    static void LogRejected(Renderer renderer, List<UdimSubmeshPlan> plans, StringBuilder log)
    {
        // Only non-UDIM submeshes with an unusual reason are reported, one line each.
        for (int i = 0; i < plans.Count; i++)
        {
            var p = plans[i];
            if (p.isUdim) continue;
            // Ordinary non-UDIM submeshes are not worth reporting.
            if (p.reason == "all in 1001" || p.reason == "empty"
                || p.reason == "not triangles" || p.reason == "no UVs") continue;
            log.Append("  '").Append(renderer.name).Append("' submesh ").Append(i).Append(": not UDIM - ").Append(p.reason).Append('\n');
        }
    }

    static string PathBelow(Transform root, Transform t)
    {
        // For a Head under Body under root, returns "Body/Head"; if root is not an ancestor, the
        // path runs up to the scene root.
        if (t == root) return "";
        string path = t.name;
        Transform cur = t.parent;
        while (cur != null && cur != root)
        {
            path = cur.name + "/" + path;
            cur = cur.parent;
        }
        return path;
    }

    static string CleanName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "Surface";
        string s = raw;
        // " (Instance)" is cut first, so "Skin (Clone) (Instance)" becomes "Skin (Clone)" and then
        // "Skin"; anything after a suffix is cut along with it.
        int i = s.IndexOf(" (Instance)", System.StringComparison.Ordinal);
        if (i >= 0) s = s.Substring(0, i);
        i = s.IndexOf(" (Clone)", System.StringComparison.Ordinal);
        if (i >= 0) s = s.Substring(0, i);
        s = s.Trim();
        // A name that trims to nothing becomes "Surface", the same fallback as a null or empty
        // one.
        return s.Length > 0 ? s : "Surface";
    }

    /// <summary>
    /// Per-mesh result shared by every renderer using that mesh; split stays null when no plan was
    /// UDIM.
    /// </summary>
    class SplitCacheEntry
    {
        public Mesh split;
        public List<UdimSubmeshPlan> plans;
        public int duplicated;
    }
}
