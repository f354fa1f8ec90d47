/*
 * Builds a Unity object hierarchy from a parsed LWO document. It creates a root at the origin and
 * adds one child per layer whose mesh builder returns a mesh. Each child gets a MeshFilter and a
 * MeshRenderer with materials from LwoMaterialBuilder, plus quad edges and source polygons when
 * present. A single texture cache is shared by every layer's material build. If no layer yields a
 * mesh, the root is destroyed and null is returned with an error message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns an LWO / LWOB <see cref="LwoDocument"/> into a hierarchy of `MeshFilter` +
/// `MeshRenderer` objects, one per layer that yields a mesh.
/// </summary>
public static class PolygonDocumentImporter
{
    /// <param name="roughnessCapture">
    /// Optional. When supplied, native capture is started before the layers' materials are built.
    /// See <see cref="ImportedRoughnessMapCapture"/>.
    /// </param>
    public static GameObject Build(LwoDocument doc, string filePath, bool importTextures, string logPrefix,
        ImportedRoughnessMapCapture roughnessCapture, out string error)
    {
        // Cleared first so a successful build leaves error null; each failure path sets a message
        // and returns null.
        error = null;
        if (doc == null) { error = "Nothing was read from the file."; return null; }

        GameObject root = new GameObject(doc.name);
        root.transform.position = Vector3.zero;
        root.transform.rotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        // Textures are shared across layers, cached by image path so each is loaded once.
        var texCache = new Dictionary<string, Texture2D>();

        // Started before the loop because every layer's material build receives this capture.
        if (roughnessCapture != null) roughnessCapture.BeginNativeCapture();

        int built = 0, verts = 0, polys = 0;
        for (int i = 0; i < doc.layers.Count; i++)
        {
            LwoLayer layer = doc.layers[i];
            List<string> surfaceNames;
            PolygonEdgeSet edgeSet;
            List<int[]> polygonFaces;
            Mesh m = LwoMeshBuilder.Build(doc, layer, false, false, out surfaceNames, out edgeSet, out polygonFaces);
            // Layers with no mesh are skipped and not counted in built.
            if (m == null) continue;

            // An unnamed layer falls back to its number, so layer 2 becomes "Layer 2".
            string layerName = string.IsNullOrEmpty(layer.name) ? "Layer " + layer.number : layer.name;
            m.name = doc.name + "_" + layerName;

            GameObject go = new GameObject(layerName);
            // Passing false keeps the child's local transform at identity under the root.
            go.transform.SetParent(root.transform, false);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = m;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();

            Material[] materials = LwoMaterialBuilder.Build(doc, surfaceNames, filePath, importTextures, texCache,
                renderer, roughnessCapture);
            renderer.sharedMaterials = materials;

            if (edgeSet != null && edgeSet.polygonCount > 0)
                go.AddComponent<MeshQuadEdges>().SetEdges(edgeSet);

            SourcePolygons snap = SourcePolygons.Attach(go, m, polygonFaces);
            if (snap != null)
                Debug.Log(logPrefix + " " + layerName + ": " + snap.polygonFaceCount + " of " + snap.faceCount +
                          " faces are quads or n-gons; kept for OBJ / FBX export.");

            built++;
            verts += m.vertexCount;
            // Counts the layer's source polygons, not triangles, while verts counts mesh vertices.
            polys += layer.polygons.Count;
        }

        // With nothing built, the empty root is discarded so a failed import leaves no object
        // behind.
        if (built == 0)
        {
            UnityEngine.Object.Destroy(root);
            error = "The file contains no importable polygon geometry.";
            return null;
        }

        Debug.Log(logPrefix + " Built " + built + " layer(s), " + doc.surfaces.Count + " surface(s), " +
                  polys + " polygons, " + verts + " verts: " + filePath);
        return root;
    }
}
