/*
 * Reads a .blend with BlendDocument.Read and builds a root GameObject with one child per buildable
 * mesh object. Each child gets its mesh from BlendMeshBuilder, its materials from
 * BlendMaterialBuilder, a BlendObjectMarker with source data, and its per-submesh polygon edges
 * and source polygons. The texture cache, the unreadable-image list and the used-name set are
 * shared by every child of one load, so an image decodes once and sibling names stay distinct. The
 * roughness capture is begun before any material is built, because the material builder adds its
 * sources to it. Failures return null with one message, and the root's BlendLoadedTextures
 * destroys the loaded textures when the root goes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Turns a parsed Blender file into a hierarchy for painting:
/// a root GameObject, one child per Blender object owning a Mesh + MeshFilter +
/// MeshRenderer. The per-submesh edge sets the painter needs for its polygon
/// outlines are kept as MeshQuadEdges.
/// </summary>
public static class BlendImporter
{
    private const string LogPrefix = "[BlendImporter]";

    /// <summary>
    /// Parses and builds a .blend file.
    ///
    /// When this returns null, `error` is one complete message. On success the
    /// returned root carries a <see cref="BlendLoadedTextures"/> that owns the
    /// textures loaded for it.
    /// </summary>
    public static GameObject Load(string filePath, bool importTextures,
                                  ImportedRoughnessMapCapture roughnessCapture, out BlendDocument doc, out string error)
    {
        error = null;
        // Both outs are set before anything can fail. On the "no mesh objects" and "no faces"
        // returns, doc still holds the parsed document while the root is null.
        doc = null;
        Stopwatch total = Stopwatch.StartNew();
        // The raw timestamp is turned into milliseconds by Ms; total covers the whole load, while
        // stage is restarted for each phase.
        long stage = Stopwatch.GetTimestamp();

        try
        {
            doc = BlendDocument.Read(filePath);
        }
        catch (InvalidDataException ex)
        {
            // The reader's messages are already explanations.
            error = ex.Message;
            return null;
        }
        catch (Exception ex)
        {
            // Unexpected failures get a generic message with the exception text, and the full
            // exception is logged; InvalidDataException messages above pass through unchanged.
            error = "JalnoNor could not read this Blender file.\n\nDetails: " + ex.Message;
            Debug.LogError(LogPrefix + " " + ex);
            return null;
        }

        double parseMs = Ms(stage);

        if (doc.MeshObjectCount() == 0)
        {
            error = "This Blender file has no mesh objects in its scene";
            // Lists the object types that were read but not built, e.g. {"Curve":2,"Text":1} gives
            // " (it has 2 Curve, 1 Text)", in dictionary enumeration order.
            if (doc.skippedTypes.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> kv in doc.skippedTypes)
                    parts.Add(kv.Value + " " + kv.Key);
                error += " (it has " + string.Join(", ", parts.ToArray()) + ")";
            }
            error += ". JalnoNor paints meshes - convert curves or text to a mesh in Blender (Object > Convert > Mesh) and save.";
            if (doc.report.linkedLibraries.Count > 0)
                error += "\n\nSome objects are linked from other files: " + string.Join("; ", doc.report.linkedLibraries.ToArray());
            return null;
        }

        // Restarted so sceneMs measures only hierarchy building, not parsing.
        stage = Stopwatch.GetTimestamp();

        string baseName = Path.GetFileNameWithoutExtension(filePath);
        GameObject root = new GameObject(baseName);
        BlendLoadedTextures owner = root.AddComponent<BlendLoadedTextures>();

        // Keys are built by BlendMaterialBuilder.Load from image index, colour space, channel and
        // inversion, and the cache is shared across all objects in this file.
        Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        List<string> unreadable = new List<string>();
        HashSet<string> usedNames = new HashSet<string>();
        if (roughnessCapture != null)
            roughnessCapture.BeginNativeCapture();

        int builtObjects = 0;
        int totalVerts = 0;
        int totalQuads = 0;
        int totalNgons = 0;

        for (int i = 0; i < doc.objects.Count; i++)
        {
            BlendObjectData obj = doc.objects[i];
            // Non-mesh objects are skipped here, and objects the builder rejects are skipped
            // below; neither counts toward builtObjects.
            if (obj.meshIndex < 0)
                continue;

            BlendBuiltMesh built = BlendMeshBuilder.Build(doc, obj);
            if (built == null)
                continue;

            string childName = Unique(obj.name, usedNames);
            // The mesh name carries the file's base name, e.g. file "robot.blend" and object
            // "Cube" give "robot_Cube".
            built.mesh.name = baseName + "_" + childName;

            GameObject child = new GameObject(childName);
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = built.mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();

            string[] names;
            float[] metallic, roughness;
            // One material is returned per submeshSlots entry, so sharedMaterials lines up with
            // submesh order. The names and scalar arrays have the same length, with NaN where an
            // input is not a plain value.
            renderer.sharedMaterials = BlendMaterialBuilder.Build(doc, obj, built.submeshSlots,
                filePath, importTextures, cache, owner, renderer, roughnessCapture, unreadable,
                out names, out metallic, out roughness);

            BlendObjectMarker marker = child.AddComponent<BlendObjectMarker>();
            marker.objectName = obj.name;
            marker.meshName = obj.dataName;
            marker.collectionPath = obj.collectionPath;
            marker.instancedBy = obj.instancedBy;
            marker.sourceBlendPath = filePath;
            marker.blenderHidden = obj.hidden;
            marker.hiddenReason = obj.hiddenReason;
            List<string> mods = new List<string>();
            // Only modifiers enabled in the viewport are recorded on the marker.
            for (int m = 0; m < obj.modifiers.Count; m++)
                if (obj.modifiers[m].enabledInViewport) mods.Add(obj.modifiers[m].name);
            marker.modifierNames = mods.ToArray();
            marker.materialNames = names;
            marker.metallicScalar = metallic;
            marker.roughnessScalar = roughness;

            // The painter's polygon outlines, per submesh; n-gons are counted
            // as one polygon each.
            PolygonEdgeSet edges = new PolygonEdgeSet();
            // Sized first so AddEdge can index every submesh, including ones with no edges.
            edges.EnsureSubmeshCount(built.edges.Count);
            for (int s = 0; s < built.edges.Count; s++)
            {
                List<int> boundary = built.edges[s];
                // Indices come in flattened pairs. The e + 1 < Count test drops an unpaired last
                // entry, e.g. [0,1,1,2,2] yields (0,1) and (1,2).
                for (int e = 0; e + 1 < boundary.Count; e += 2)
                    edges.AddEdge(s, boundary[e], boundary[e + 1]);

                int[] sizes = built.faceSizes[s];
                // Every face is counted whatever its size, so triangles, quads and n-gons each add
                // one polygon.
                for (int f = 0; f < sizes.Length; f++)
                    edges.CountPolygon(sizes[f]);
            }
            // The outline component is added only when at least one polygon was counted.
            if (edges.polygonCount > 0)
                child.AddComponent<MeshQuadEdges>().SetEdges(edges);

            SourcePolygons.Attach(child, built.mesh, built.faceSizes);

            builtObjects++;
            totalVerts += built.mesh.vertexCount;
            totalQuads += built.quads;
            totalNgons += built.ngons;
        }

        if (builtObjects == 0)
        {
            // Destroy is deferred to the end of the frame; the root and its children are gone
            // after that.
            UnityEngine.Object.Destroy(root);
            error = "The mesh objects in this Blender file have no faces JalnoNor can paint.";
            return null;
        }
        // Called once per load with every unreadable image collected across all objects.
        ImageLoadAlert.Summary("Some textures in this Blender file could not be read", unreadable);
        double sceneMs = Ms(stage);

        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.format += " [Blender " + doc.blenderVersion + " native]";
            LoadProfiler.Instance.importParseMs = (long)parseMs;
            LoadProfiler.Instance.importSceneMs = (long)sceneMs;
        }

        Debug.Log(LogPrefix + " Imported " + builtObjects + " object(s), " + doc.materials.Count
                  + " material(s), " + totalVerts + " verts (" + totalQuads + " quads, "
                  + totalNgons + " n-gons kept for export) from Blender " + doc.blenderVersion
                  + " file in " + total.ElapsedMilliseconds + " ms: " + filePath);

        return root;
    }

    /// <summary>
    /// The object's name, with a numbered suffix when it is already taken
    /// ("Cube.002").
    /// </summary>
    private static string Unique(string name, HashSet<string> used)
    {
        // Null or empty names become "Object", and '/' becomes '_'. With "Cube" already used, the
        // first Add fails and the next candidate is "Cube.002", because n starts at 2 and is
        // padded to three digits.
        string baseName = string.IsNullOrEmpty(name) ? "Object" : name.Replace('/', '_');
        string candidate = baseName;
        int n = 2;
        while (!used.Add(candidate))
            candidate = baseName + "." + (n++).ToString("000");
        return candidate;
    }

    private static double Ms(long start)
    {
        // Ticks become milliseconds through Stopwatch.Frequency, e.g. 25,000,000 ticks at a
        // frequency of 10,000,000 give 2500 ms.
        return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
    }
}

/// <summary>
/// Destroys textures built by <see cref="BlendMaterialBuilder"/> when the model
/// is destroyed.
/// </summary>
public class BlendLoadedTextures : MonoBehaviour
{
    public List<Texture2D> owned = new List<Texture2D>();

    public void Own(Texture2D t)
    {
        // Contains skips duplicates, so a texture reached through two cache keys is added, and so
        // destroyed, once.
        if (t != null && !owned.Contains(t))
            owned.Add(t);
    }

    void OnDestroy()
    {
        for (int i = 0; i < owned.Count; i++)
            if (owned[i] != null)
                UnityEngine.Object.Destroy(owned[i]);
        owned.Clear();
    }
}
