/*
 * Exports several mesh submeshes as one OBJ in three steps. First every part is checked, and the
 * file decides once whether it carries UVs and normals. Then
 * ObjMultiMaterialMtlWriter.WriteBlankLibrary is asked for the material library and the final
 * material names. Last, each part's used vertices are moved into root space and written, and
 * ObjFaceLines adds one face block per part, with indices shifted past earlier parts. The text is
 * built in memory and written in one call; LastPolygonCount and LastSplitFaceCount report totals
 * of the latest call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes several mesh parts as one OBJ, one MTL with one blank material per part, and
/// one blank albedo per part. Each part's used vertices are written once, in first-use order.
/// </summary>
public static class ObjMultiMaterialWriter
{
    private const string LogPrefix = "[ObjMultiMaterialWriter]";

    /// <summary>
    /// These are static and reset at the start of every call, so they only describe the most recent
    /// export and are shared by all callers.
    /// </summary>
    public static int LastPolygonCount = 0;
    public static int LastSplitFaceCount = 0;

    public static bool Write(List<ObjExportPart> parts, string objPath, bool rightHandedObj, out ObjMultiMaterialWriteResult result)
    {
        result = null;
        if (parts == null || parts.Count == 0)
        {
            Debug.LogError(LogPrefix + " Nothing to write (no parts).");
            return false;
        }
        if (string.IsNullOrEmpty(objPath))
        {
            Debug.LogError(LogPrefix + " No output path.");
            return false;
        }

        int partCount = parts.Count;

        LastPolygonCount = 0;
        LastSplitFaceCount = 0;

        // --- Find out what the meshes have ----------------------------------------------------------
        // UVs and normals have to be the same decision for every part, because there is one shared set.
        // A part that does not have them drops them for the whole file.
        bool anyMissingUv = false;
        bool anyMissingNormal = false;
        // Checking stops at the first bad part and returns false before any file is written.
        for (int partIndex = 0; partIndex < partCount; partIndex++)
        {
            ObjExportPart part = parts[partIndex];
            if (part == null || part.mesh == null)
            {
                Debug.LogError(LogPrefix + " Part " + (partIndex + 1) + " of " + partCount + " has no mesh.");
                return false;
            }
            if (part.submeshIndex < 0 || part.submeshIndex >= part.mesh.subMeshCount)
            {
                Debug.LogError(LogPrefix + " Part " + (partIndex + 1) + " asks for submesh " + part.submeshIndex
                               + " of a mesh with " + part.mesh.subMeshCount + ".");
                return false;
            }
            if (part.mesh.GetSubMesh(part.submeshIndex).indexCount == 0)
            {
                Debug.LogError(LogPrefix + " Part " + (partIndex + 1) + " of " + partCount + " has no triangles.");
                return false;
            }
            int vertexCount = part.mesh.vertexCount;
            Vector2[] uvs = part.mesh.uv;
            Vector3[] normals = part.mesh.normals;
            // A uv or normal array whose length differs from vertexCount counts as missing. For
            // example, if three of four parts have UVs, the file gets no vt lines at all.
            if (uvs == null || uvs.Length != vertexCount) { anyMissingUv = true; }
            if (normals == null || normals.Length != vertexCount) { anyMissingNormal = true; }
        }

        // Only missing UVs produce a warning; missing normals drop the vn lines without one.
        if (anyMissingUv)
        {
            Debug.LogWarning(LogPrefix
                + " At least one part has no UVs, so the whole file is written without vt (one face format per file). "
                + "The export will not be paintable elsewhere.");
        }

        // --- Blank MTL and images, one flat albedo per part -----------------------------------------
        List<string> submeshNamesForMaterial = new List<string>(partCount);
        List<int> resolutions = new List<int>(partCount);
        for (int partIndex = 0; partIndex < partCount; partIndex++)
        {
            submeshNamesForMaterial.Add(parts[partIndex].materialName);
            resolutions.Add(parts[partIndex].resolution);
        }

        string mtlFileName;
        List<string> materialNames;
        List<string> albedoPaths;
        // The returned material names feed both the o and usemtl lines. If this step fails, no OBJ
        // text is written.
        if (!ObjMultiMaterialMtlWriter.WriteBlankLibrary(objPath, submeshNamesForMaterial, resolutions,
                out mtlFileName, out materialNames, out albedoPaths))
        {
            Debug.LogError(LogPrefix + " Could not write the material library for '" + objPath + "'.");
            return false;
        }

        // --- Shared pools ----------------------------------------------------------------------------
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder header = new StringBuilder(1024);
        header.Append("# JalnoNor - multi-material export (").Append(partCount).Append(" surfaces)\n");
        header.Append("mtllib ").Append(mtlFileName).Append('\n');

        // Per part: the used mesh vertices, mesh vertex -> written index, and the triangles.
        // The polygons are written afterwards, in a second pass.
        List<List<int>> cornerOfWelded = new List<List<int>>(partCount);
        List<Dictionary<int, int>> weldedOfCorner = new List<Dictionary<int, int>>(partCount);
        List<int[]> trianglesPerPart = new List<int[]>(partCount);

        // Vertex lines of every part, then all vt, then all vn; each part's "f" lines follow below.
        StringBuilder positions = new StringBuilder(4096);
        StringBuilder uvLines = new StringBuilder(4096);
        StringBuilder normalLines = new StringBuilder(4096);

        for (int partIndex = 0; partIndex < partCount; partIndex++)
        {
            ObjExportPart part = parts[partIndex];
            Mesh mesh = part.mesh;
            Vector3[] meshVertices = mesh.vertices;
            Vector2[] meshUvs = anyMissingUv ? null : mesh.uv;
            Vector3[] meshNormals = anyMissingNormal ? null : mesh.normals;
            int[] meshTriangles = mesh.GetTriangles(part.submeshIndex);
            // Normals use the inverse transpose of the point transform, so they stay perpendicular
            // under non-uniform scale; they are normalized after the transform.
            Matrix4x4 normalBakeMatrix = part.toRootLocal.inverse.transpose;

            Dictionary<int, int> byMainVertex = new Dictionary<int, int>(meshTriangles.Length);
            List<int> usedVertices = new List<int>();
            // Each mesh vertex gets its written index on first use. Example: triangles 5,2,5,7,2,9
            // give usedVertices 5,2,7,9 and the map 5→0, 2→1, 7→2, 9→3. Vertices that no triangle
            // of this submesh touches are not written.
            for (int tri = 0; tri < meshTriangles.Length; tri++)
            {
                int meshVertex = meshTriangles[tri];
                if (!byMainVertex.ContainsKey(meshVertex))
                {
                    byMainVertex[meshVertex] = usedVertices.Count;
                    usedVertices.Add(meshVertex);
                }
            }

            for (int weldedIndex = 0; weldedIndex < usedVertices.Count; weldedIndex++)
            {
                int meshVertex = usedVertices[weldedIndex];

                Vector3 planetLocal = part.toRootLocal.MultiplyPoint3x4(meshVertices[meshVertex]);
                // Negating x mirrors the mesh to switch handedness. The normals get the same flip,
                // and the flag is also passed to ObjFaceLines.
                if (rightHandedObj) { planetLocal.x = -planetLocal.x; }
                // "R" with the invariant culture writes '.' as the decimal separator and enough
                // digits for the value to read back unchanged.
                positions.Append("v ").Append(planetLocal.x.ToString("R", inv))
                         .Append(' ').Append(planetLocal.y.ToString("R", inv))
                         .Append(' ').Append(planetLocal.z.ToString("R", inv)).Append('\n');

                // Each written vertex adds exactly one vt and one vn line when those are kept. So
                // across all parts, the nth v, vt and vn lines belong to the same vertex, and one
                // index can address all three.
                if (meshUvs != null)
                {
                    Vector2 uv = meshUvs[meshVertex];
                    uvLines.Append("vt ").Append(uv.x.ToString("R", inv)).Append(' ')
                           .Append(uv.y.ToString("R", inv)).Append('\n');
                }
                if (meshNormals != null)
                {
                    Vector3 normal = normalBakeMatrix.MultiplyVector(meshNormals[meshVertex]).normalized;
                    if (rightHandedObj) { normal.x = -normal.x; }
                    normalLines.Append("vn ").Append(normal.x.ToString("R", inv))
                               .Append(' ').Append(normal.y.ToString("R", inv))
                               .Append(' ').Append(normal.z.ToString("R", inv)).Append('\n');
                }
            }

            cornerOfWelded.Add(usedVertices);
            weldedOfCorner.Add(byMainVertex);
            trianglesPerPart.Add(meshTriangles);
        }

        header.Append(positions);
        // UV and normal blocks are appended only when every part had them, matching the flags
        // passed to ObjFaceLines.
        if (!anyMissingUv)    { header.Append(uvLines); }
        if (!anyMissingNormal) { header.Append(normalLines); }

        // --- Faces, one block per part ---------------------------------------------------------------
        // Indices continue at the end of the previous part, one line is one polygon.
        int polygonOffset = 0;
        for (int partIndex = 0; partIndex < partCount; partIndex++)
        {
            List<int> usedVertices = cornerOfWelded[partIndex];
            Dictionary<int, int> byMainVertex = weldedOfCorner[partIndex];
            int[] triangles = trianglesPerPart[partIndex];

            // The o name goes through FileBase so it is a single token without whitespace, while
            // usemtl keeps the library's name unchanged.
            header.Append("o ").Append(ObjNameSanitizer.FileBase(materialNames[partIndex])).Append('\n');
            header.Append("usemtl ").Append(materialNames[partIndex]).Append('\n');

            int splitHere;
            // ObjFaceLines gets the part's triangles, polygon sizes, vertex map and offset, plus
            // whether vt and vn exist. It returns the number of polygons written and reports split
            // faces through splitHere.
            LastPolygonCount += ObjFaceLines.Append(header, triangles, parts[partIndex].polygonSizes,
                byMainVertex, polygonOffset, rightHandedObj, !anyMissingUv, !anyMissingNormal, out splitHere);
            LastSplitFaceCount += splitHere;
            polygonOffset += usedVertices.Count;
        }

        // --- Write -----------------------------------------------------------------------------------
        try
        {
            // If this write fails, the method returns false and result stays null; the material
            // library written earlier is not removed here.
            File.WriteAllText(objPath, header.ToString());
        }
        catch (Exception ex)
        {
            Debug.LogError(LogPrefix + " Failed to write '" + objPath + "': " + ex.Message);
            return false;
        }

        string directory = Path.GetDirectoryName(objPath);
        // A bare file name without a folder resolves against the current directory, and the MTL
        // path is built beside the OBJ.
        if (string.IsNullOrEmpty(directory)) { directory = Directory.GetCurrentDirectory(); }

        result = new ObjMultiMaterialWriteResult();
        result.objPath = objPath;
        result.mtlPath = Path.Combine(directory, mtlFileName);
        result.materialNames = materialNames;
        result.albedoPaths = albedoPaths;
        return true;
    }

}
