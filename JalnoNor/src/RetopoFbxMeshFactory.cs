using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds a plain Unity Mesh out of a retopo cage, with the author's lift baked straight
/// into the vertex positions, for the scene exporter.
///
/// The cage keeps its quads as quads; triangles are written as degenerate quads. Winding
/// is never touched here.
/// </summary>
public static class RetopoFbxMeshFactory
{
    /// <summary>Quad faces written out as 4-corner polygons.</summary>
    public static int LastQuadCount;

    /// <summary>Tri faces written out as degenerate quads.</summary>
    public static int LastTriangleCount;

    /// <summary>
    /// Faces refused here: invalid, or referring to a vertex past the end of the cage.
    /// </summary>
    public static int LastSkippedCount;

    /// <summary>
    /// Builds the exportable mesh. Null when there is nothing worth exporting. The caller
    /// owns the result and destroys it once the exporter has consumed it.
    /// </summary>
    public static Mesh Build(RetopoMeshBuilder builder, float lift, string meshName)
    {
        LastQuadCount = 0;
        LastTriangleCount = 0;
        LastSkippedCount = 0;

        if (builder == null || builder.VertexCount == 0 || builder.FaceCount == 0)
        {
            return null;
        }

        int vertices = builder.VertexCount;
        var positions = new Vector3[vertices];
        var normals = new Vector3[vertices];
        for (int i = 0; i < vertices; i++)
        {
            RetopoVertex v = builder.vertices[i];
            // Positions get the lift baked in, so the file matches what the viewport shows at this
            // offset.
            positions[i] = v.Displayed(lift);
            // Informational only - never baked into positions, never used for winding.
            normals[i] = v.normal.sqrMagnitude > 1e-12f ? v.normal.normalized : Vector3.up;
        }

        var indices = new List<int>(builder.FaceCount * 4);
        for (int f = 0; f < builder.FaceCount; f++)
        {
            RetopoFace face = builder.faces[f];
            if (face == null || !face.Valid)
            {
                LastSkippedCount++;
                continue;
            }

            int[] fi = face.indices;
            bool inRange = true;
            for (int i = 0; i < fi.Length; i++)
            {
                // Negative indices are already refused by Valid, so only the upper bound is
                // checked.
                if (fi[i] >= vertices) inRange = false;
            }
            if (!inRange)
            {
                LastSkippedCount++;
                continue;
            }

            indices.Add(fi[0]);
            indices.Add(fi[1]);
            indices.Add(fi[2]);
            if (fi.Length == 4)
            {
                indices.Add(fi[3]);
                LastQuadCount++;
            }
            else
            {
                // Triangle written as a degenerate quad - same winding.
                indices.Add(fi[2]);
                LastTriangleCount++;
            }
        }

        // Every face was skipped, so the mesh would hold no polygons.
        if (indices.Count == 0)
        {
            return null;
        }

        var mesh = new Mesh();
        mesh.name = string.IsNullOrEmpty(meshName) ? "RetopoMesh" : meshName;
        // The mesh is temporary and is kept out of scene saves.
        mesh.hideFlags = HideFlags.DontSave;

        // Past 65,000 vertices the cage switches to a 32-bit index buffer; smaller
        // cages stay on 16-bit indices.
        mesh.indexFormat = vertices > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;

        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.subMeshCount = 1;
        // Set after the vertices, since indices are checked against the current vertex count.
        mesh.SetIndices(indices.ToArray(), MeshTopology.Quads, 0);

        return mesh;
    }
}
