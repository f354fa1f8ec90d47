/*
 * Reads an .lwo file, parses it and turns each layer into a child GameObject with mesh, materials
 * and markers under a root named after the file. Before the layer loop it counts SubPatch polygons
 * across all layers and picks one smoothing decision and level for the whole file, unless a
 * per-file override matches. Each smoothed layer is built twice, smoothed for display and from the
 * untouched layer as an export cage, linked only when both surface lists agree. Parse failures and
 * files with no buildable layer return null and set error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// Parses an .lwo file and builds a GameObject hierarchy: one marked child
/// per LightWave layer, one Mesh per layer and one Material per surface.
/// SubPatch polygons are smoothed when enabled; the unsmoothed cage is kept
/// beside the smoothed mesh for export.
public static class LwoImporter
{
    const string LogPrefix = "[LwoImporter]";

    /// <summary>
    /// Consulted only when subpatchOverridePath names the file being loaded; it then replaces the
    /// file's own SubPatch decision.
    /// </summary>
    public static bool subpatchOverrideOn;
    public static bool debugDumpChunkTree = false;
    public static int defaultSubpatchLevel = 2;
    /// <summary>
    /// Level used by the most recent Load, 0 when smoothing was off; left unchanged when a load
    /// fails before the decision.
    /// </summary>
    public static int lastSubpatchLevel = 0;
    public static string subpatchOverridePath = "";

    /// <summary>
    /// With no roughness capture, roughness and height images found on surfaces are not forwarded
    /// anywhere.
    /// </summary>
    public static GameObject Load(string filePath, bool importTextures, bool flipV, bool flipWinding, out string error)
    {
        return Load(filePath, importTextures, flipV, flipWinding, null, out error);
    }

    public static GameObject Load(string filePath, bool importTextures, bool flipV, bool flipWinding,
        ImportedRoughnessMapCapture roughnessCapture, out string error)
    {
        error = null;
        Stopwatch total = Stopwatch.StartNew();

        byte[] bytes;
        LwoDocument doc;
        double parseMs;
        // Reading and parsing share one try block: any failure returns null with the exception
        // message before any GameObject exists, so nothing needs cleaning up.
        try
        {
            long parseStart = Stopwatch.GetTimestamp();
            bytes = File.ReadAllBytes(filePath);
            doc = LwoParser.Parse(bytes);
            parseMs = ElapsedMilliseconds(parseStart);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
        // The file name without extension names the root and prefixes every mesh, e.g. 'Robot.lwo'
        // gives meshes like 'Robot_Body'.
        doc.name = Path.GetFileNameWithoutExtension(filePath);

        if (debugDumpChunkTree)
        {
            List<LwoChunk> tree = LwoChunkWalker.Walk(bytes, 12, bytes.Length, 0);
            Debug.Log(LogPrefix + " Chunk tree of " + filePath + ":\n" + LwoChunkWalker.DumpTree(tree));
        }

        long sceneStart = Stopwatch.GetTimestamp();
        GameObject root = new GameObject(doc.name);
        LwoSourceFile source = root.AddComponent<LwoSourceFile>();
        source.path = filePath;
        source.bytes = bytes;
        root.transform.position = Vector3.zero;
        root.transform.rotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        // Shared across all layers and keyed by clip index plus colour space, so a clip used by
        // several layers or surfaces loads once per space.
        Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        // Capture starts before any material is built, because building materials is what adds
        // roughness and height sources to it.
        if (roughnessCapture != null)
            roughnessCapture.BeginNativeCapture();

        // Counted over every layer first, because smoothing is switched on or off for the whole
        // file, not per layer.
        int flagged = 0;
        for (int i = 0; i < doc.layers.Count; i++)
            flagged += LwoSubdivider.CountSubpatch(doc.layers[i]);

        // The override applies only when its path equals this file's path, ignoring case; an empty
        // path never matches.
        bool overridden = !string.IsNullOrEmpty(subpatchOverridePath) &&
            string.Equals(subpatchOverridePath, filePath, StringComparison.OrdinalIgnoreCase);
        bool subpatchOn = overridden ? subpatchOverrideOn : flagged > 0;
        // Covers smoothing forced on for a file with no flagged polygons: override on with 0
        // flagged gives subpatchOn and everyPolygon both true, so every polygon is smoothed.
        bool everyPolygon = subpatchOn && flagged == 0;
        // Example: a returned preference of 6 clamps to 4 and 0 clamps to 1; with smoothing off
        // the level is 0, which disables subdivision below.
        int level = subpatchOn
            ? Mathf.Clamp(UserPreferences.GetLwoSubpatchLevel(defaultSubpatchLevel), 1, 4)
            : 0;
        lastSubpatchLevel = level;
        Debug.Log(LogPrefix + " SubPatch " + (subpatchOn ? "ON level " + level : "OFF") +
            " (flagged polygons " + flagged +
            (overridden ? ", set by Tab" : ", from the file") +
            (everyPolygon ? ", smoothing every polygon" : "") + ")");

        int layerCount = 0;
        int vertexCount = 0;
        for (int li = 0; li < doc.layers.Count; li++)
        {
            LwoLayer layer = doc.layers[li];
            // cageLayer keeps the unsmoothed layer; layer is rebound to the smoothed result when
            // subdivision runs.
            LwoLayer cageLayer = layer;
            int levelsRun = 0;

            // In everyPolygon mode any layer with polygons qualifies; otherwise a layer is
            // smoothed only if it holds flagged polygons itself.
            bool subdivide = level > 0 &&
                (everyPolygon ? layer.polygons.Count > 0 : LwoSubdivider.CountSubpatch(layer) > 0);
            if (subdivide)
            {
                layer = LwoSubdivider.Subdivide(cageLayer, level, everyPolygon, out levelsRun);
                Debug.Log(LwoSubdivider.lastReport);
            }

            List<string> surfaceNames;
            PolygonEdgeSet edges;
            List<int[]> polygonSizes;
            Mesh mesh = LwoMeshBuilder.Build(doc, layer, flipV, flipWinding,
                out surfaceNames, out edges, out polygonSizes);
            // Layers that build no mesh are skipped and do not count toward layerCount.
            if (mesh == null)
                continue;

            // An unnamed layer numbered 3 becomes 'Layer 3'.
            string layerName = string.IsNullOrEmpty(layer.name) ? "Layer " + layer.number : layer.name;
            mesh.name = doc.name + "_" + layerName;

            GameObject child = new GameObject(layerName);
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = LwoMaterialBuilder.Build(doc, surfaceNames, filePath,
                importTextures, textureCache, renderer, roughnessCapture);

            LwoLayerMarker marker = child.AddComponent<LwoLayerMarker>();
            marker.layerNumber = layer.number;
            marker.layerName = layer.name;
            // LwoHiddenLayerApplier later reads this flag to hide the matching paint submeshes
            // once.
            marker.lightwaveHidden = layer.hidden;

            if (layer.weightMapNames.Count > 0)
                LwoWeightMaps.Attach(child, layer);
            if (layer.morphMapNames.Count > 0)
                LwoMorphMaps.Attach(child, layer);

            if (edges != null && edges.polygonCount > 0)
            {
                child.AddComponent<MeshQuadEdges>().SetEdges(edges);
                Debug.Log(LogPrefix + " " + layerName + ": " + edges.Describe());
            }

            SourcePolygons polygons = SourcePolygons.Attach(child, mesh, polygonSizes);
            if (polygons != null)
                Debug.Log(LogPrefix + " " + layerName + ": " + polygons.polygonFaceCount + " of " +
                    polygons.faceCount + " faces are quads or n-gons; kept for OBJ export.");

            // levelsRun stays 0 when no subdivision ran, so only smoothed layers get a cage.
            if (levelsRun > 0)
                AttachCage(doc, cageLayer, child, mesh, flipV, flipWinding, surfaceNames, levelsRun, everyPolygon);

            layerCount++;
            vertexCount += mesh.vertexCount;
        }

        // The root was created before the loop, so it is destroyed here when no layer produced a
        // mesh.
        if (layerCount == 0)
        {
            UnityEngine.Object.Destroy(root);
            error = "The LWO file contains no importable polygon geometry (only FACE/PTCH/SUBD polygons import).";
            return null;
        }

        double sceneMs = ElapsedMilliseconds(sceneStart);
        total.Stop();

        LwoTextureFolder.Learn(doc, filePath);

        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.format += doc.isLwo2 ? " [LWO2 managed]" : " [LWO3 managed]";
            LoadProfiler.Instance.importParseMs = (long)parseMs;
            LoadProfiler.Instance.importSceneMs = (long)sceneMs;
        }

        Debug.Log(LogPrefix + " Imported " + layerCount + " layer(s), " + doc.surfaces.Count +
            " surface(s), " + vertexCount + " verts in " + total.ElapsedMilliseconds + " ms: " + filePath);
        return root;
    }

    // Keeps the unsmoothed layer beside the smoothed display mesh so exports
    // can write the original polygons.
    static void AttachCage(LwoDocument doc, LwoLayer cageLayer, GameObject child, Mesh smooth,
        bool flipV, bool flipWinding, List<string> smoothSurfaceNames, int levelsRun, bool everyPolygon)
    {
        List<string> cageSurfaceNames;
        PolygonEdgeSet cageEdges;
        List<int[]> cagePolygonSizes;
        Mesh cage = LwoMeshBuilder.Build(doc, cageLayer, flipV, flipWinding,
            out cageSurfaceNames, out cageEdges, out cagePolygonSizes);
        // Materials were built one per smoothed surface name, so the cage is linked only when its
        // surface list matches name for name; otherwise the method returns before adding any
        // component.
        if (cage == null || cageSurfaceNames.Count != smoothSurfaceNames.Count)
        {
            Debug.LogWarning(LogPrefix + " " + child.name +
                ": cage surfaces do not match the smoothed mesh; exports will write the smoothed mesh.");
            return;
        }
        for (int i = 0; i < cageSurfaceNames.Count; i++)
        {
            if (cageSurfaceNames[i] != smoothSurfaceNames[i])
            {
                Debug.LogWarning(LogPrefix + " " + child.name +
                    ": cage surface order differs; exports will write the smoothed mesh.");
                return;
            }
        }

        cage.name = smooth.name;
        LwoSubpatchCage link = child.AddComponent<LwoSubpatchCage>();
        link.cageMesh = cage;
        link.smoothMesh = smooth;
        // Stored with the level run and everyPolygon so the link records how the smoothed mesh was
        // made from the cage.
        link.smoothChecksum = LwoSubpatchCage.Checksum(smooth);
        link.level = levelsRun;
        link.everyPolygon = everyPolygon;

        List<int[]> kept = new List<int[]>();
        int polygonFaces = 0;
        int faces = 0;
        // Min guards against the builder returning fewer polygon-size lists than the cage has
        // submeshes.
        int submeshes = Mathf.Min(cage.subMeshCount, cagePolygonSizes.Count);
        for (int s = 0; s < submeshes; s++)
        {
            int[] sizes = cagePolygonSizes[s];
            // A submesh whose sizes don't fit its index count gets a null entry, keeping kept[s]
            // aligned with submesh s.
            if (!PolygonRebuilder.SizesFit(sizes, cage.GetSubMesh(s).indexCount))
            {
                kept.Add(null);
            }
            else
            {
                kept.Add(sizes);
                faces += sizes.Length;
                polygonFaces += PolygonRebuilder.CountPolygons(sizes);
            }
        }

        // A SourcePolygons component is added for the cage only when at least one quad or n-gon
        // passed the fit check.
        if (polygonFaces > 0)
        {
            SourcePolygons polygons = child.AddComponent<SourcePolygons>();
            polygons.mesh = cage;
            polygons.vertexCount = cage.vertexCount;
            polygons.polygonSizes = kept;
            polygons.polygonFaceCount = polygonFaces;
            polygons.faceCount = faces;
        }

        Debug.Log(LogPrefix + " " + child.name + ": cage kept for export (" + cage.vertexCount +
            " verts, " + polygonFaces + " quads/n-gons); display mesh " + smooth.vertexCount + " verts.");
    }

    static double ElapsedMilliseconds(long startTimestamp)
    {
        // Converts raw Stopwatch ticks to milliseconds: e.g. 2,500,000 ticks at a frequency of
        // 10,000,000 gives 250 ms.
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
    }
}

/// <summary>
/// Layer container that merges points by exact position within a (group, twin) bucket and stores
/// polygons as three parallel lists.
/// </summary>
public class LwoLayerData
{
    public string name = "Layer";
    // Positions only - LWO stores one point per position; UVs live per polygon.
    public List<Vector3> points = new List<Vector3>();
    public List<int[]> polygons = new List<int[]>();
    public List<Vector2[]> polygonUvs = new List<Vector2[]>();   // parallel to polygons
    public List<int> polygonSurface = new List<int>();            // parallel to polygons

    public List<string> weightMapNames = new List<string>();
    public List<Dictionary<int, float>> weightMapValues = new List<Dictionary<int, float>>(); // [map][point] -> weight

    // Keyed by (group, twin), then by position.
    Dictionary<long, Dictionary<Vector3, int>> pointIndex = new Dictionary<long, Dictionary<Vector3, int>>();

    // Morph targets - offsets per point index; the first value set for a point is kept.
    public List<string> morphMapNames = new List<string>();
    public List<Dictionary<int, Vector3>> morphMapValues = new List<Dictionary<int, Vector3>>();

    /// <summary>
    /// An unknown map name appends a new map at the end of both morph lists, keeping names and
    /// values index-aligned.
    /// </summary>
    public void SetMorph(string mapName, int point, Vector3 offset)
    {
        int index = morphMapNames.IndexOf(mapName);
        if (index < 0)
        {
            morphMapNames.Add(mapName);
            morphMapValues.Add(new Dictionary<int, Vector3>());
            index = morphMapNames.Count - 1;
        }
        if (!morphMapValues[index].ContainsKey(point))
            morphMapValues[index][point] = offset;
    }

    /// <summary>
    /// Same pattern for weights: a new name appends a map, and only the first weight given for a
    /// point is stored, e.g. 0.5 then 1.0 for point 7 leaves 0.5.
    /// </summary>
    public void SetWeight(string mapName, int point, float value)
    {
        int index = weightMapNames.IndexOf(mapName);
        if (index < 0)
        {
            weightMapNames.Add(mapName);
            weightMapValues.Add(new Dictionary<int, float>());
            index = weightMapNames.Count - 1;
        }
        if (!weightMapValues[index].ContainsKey(point))
            weightMapValues[index][point] = value;
    }

    /// <summary>
    /// Twin 0 and group 0: every call through this overload shares one bucket, so equal positions
    /// return the same index.
    /// </summary>
    public int PointFor(Vector3 p)
    {
        return PointFor(p, 0);
    }

    public int PointFor(Vector3 p, int twin)
    {
        return PointFor(p, twin, 0);
    }

    /// <summary>
    /// Example: group 1, twin 3 gives key 4294967299; the same position under twin 4 lands in
    /// another bucket and gets a new index, duplicating the position in points.
    /// </summary>
    public int PointFor(Vector3 p, int twin, int group)
    {
        p = new Vector3(p.x + 0f, p.y + 0f, p.z + 0f); // no -0 keys
        // Group 0 keys by twin alone.
        long key = ((long)group << 32) | (uint)twin;
        Dictionary<Vector3, int> map;
        if (!pointIndex.TryGetValue(key, out map))
        {
            map = new Dictionary<Vector3, int>();
            pointIndex[key] = map;
        }
        int i;
        if (!map.TryGetValue(p, out i))
        {
            // New indices equal the current count, so points stay dense and in first-seen order.
            i = points.Count;
            points.Add(p);
            map[p] = i;
        }
        return i;
    }

    /// <summary>
    /// Appends to all three lists together so index i names the same polygon in each.
    /// </summary>
    public void AddPolygon(int[] pointIndices, Vector2[] uvs, int surfaceIndex)
    {
        polygons.Add(pointIndices);
        polygonUvs.Add(uvs);
        polygonSurface.Add(surfaceIndex);
    }
}
