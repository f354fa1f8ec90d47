using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Applies static-mesh UV rebuild results to a loaded model. Results are grouped by source mesh,
/// so each source mesh gets one assembled mesh. Only the rebuilt submeshes take the result's
/// data. The other submeshes keep their original triangles and UVs, so sibling UV islands are
/// not erased.
///
/// Models with a SkinnedMeshRenderer are rejected by CanApply, because the rebuild result does
/// not include bone weights, bind poses or blendshapes.
/// </summary>
public class StaticUVRebuildApplier : MonoBehaviour
{
    public int lastMeshesRebuilt;
    public int lastObjectsUpdated;
    public int lastSubmeshesRebuilt;
    public int lastSubmeshesKept;
    public int lastQuadRecords;   // objects that received a polygon record
    public string lastReport = "";

    public List<Mesh> lastBuiltMeshes = new List<Mesh>();

    public bool CanApply(GameObject modelRoot)
    {
        // Only static models with at least one MeshFilter can be written to.
        if (modelRoot == null) return false;
        if (modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0) return false;
        return modelRoot.GetComponentsInChildren<MeshFilter>(true).Length != 0;
    }

    /// <summary>
    /// Apply a batch of rebuild results. Results are assembled per source mesh, so the other
    /// submeshes that share that mesh keep their original UVs. A result without a new mesh or
    /// a source mesh is skipped.
    /// </summary>
    public int Apply(GameObject modelRoot, List<UVUnwrapSubmeshResult> results)
    {
        lastMeshesRebuilt = 0;
        lastObjectsUpdated = 0;
        lastSubmeshesRebuilt = 0;
        lastSubmeshesKept = 0;
        lastQuadRecords = 0;
        lastBuiltMeshes.Clear();
        lastReport = "";

        if (modelRoot == null || results == null || results.Count == 0)
        {
            lastReport = "Nothing to apply.";
            return 0;
        }

        // One slot per source submesh; a later result for the same submesh overwrites an earlier
        // one.
        Dictionary<Mesh, UVUnwrapSubmeshResult[]> bySourceMesh = new Dictionary<Mesh, UVUnwrapSubmeshResult[]>();
        // Kept alongside the dictionary so sources are processed in the order results first
        // mention them.
        List<Mesh> orderedSources = new List<Mesh>();

        for (int i = 0; i < results.Count; i++)
        {
            UVUnwrapSubmeshResult r = results[i];
            if (r == null || r.newMesh == null || r.sourceMesh == null) continue;

            // Skip a result whose submesh index is outside the source mesh.
            int subCount = r.sourceMesh.subMeshCount;
            // Checked before indexing so a bad index cannot throw out of the slot array.
            if (r.sourceSubmeshIndex < 0 || r.sourceSubmeshIndex >= subCount) continue;

            UVUnwrapSubmeshResult[] slots;
            if (!bySourceMesh.TryGetValue(r.sourceMesh, out slots))
            {
                slots = new UVUnwrapSubmeshResult[subCount];
                bySourceMesh.Add(r.sourceMesh, slots);
                orderedSources.Add(r.sourceMesh);
            }
            slots[r.sourceSubmeshIndex] = r;
        }

        // Cache scene lookups once across all results.
        MeshFilter[] meshFilters = modelRoot.GetComponentsInChildren<MeshFilter>(true);
        MeshCollider[] meshColliders = modelRoot.GetComponentsInChildren<MeshCollider>(true);

        for (int s = 0; s < orderedSources.Count; s++)
        {
            Mesh sourceMesh = orderedSources[s];
            UVUnwrapSubmeshResult[] slots = bySourceMesh[sourceMesh];

            int rebuilt;
            int kept;
            Mesh assembled = Assemble(sourceMesh, slots, out rebuilt, out kept);
            // A source with any non-triangle submesh is left entirely unchanged, including its
            // filters and colliders.
            if (assembled == null) continue;

            int objectsTouched = 0;
            for (int fi = 0; fi < meshFilters.Length; fi++)
            {
                MeshFilter mf = meshFilters[fi];
                if (mf == null) continue;
                // Every filter sharing this mesh gets the same assembled mesh, so shared instances
                // stay shared.
                if (mf.sharedMesh != sourceMesh) continue;
                mf.sharedMesh = assembled;
                objectsTouched++;
                // The record is attached before the albedo is cleared; both run once per matching
                // object.
                AttachQuadRecord(mf.gameObject, sourceMesh, assembled, slots);
                ClearRebuiltAlbedo(mf.GetComponent<Renderer>(), slots);
            }

            if (objectsTouched == 0)
            {
                Debug.LogWarning("[StaticUVRebuildApplier] No MeshFilter under the model holds '" + sourceMesh.name + "'. Skipped - it keeps its original UVs.");
                // Destroyed so an unused assembled mesh does not leak.
                Object.Destroy(assembled);
                continue;
            }

            for (int ci = 0; ci < meshColliders.Length; ci++)
            {
                if (meshColliders[ci] == null) continue;
                // Colliders are swapped only after a filter was, so none is left pointing at an
                // assembled mesh destroyed above.
                if (meshColliders[ci].sharedMesh == sourceMesh) meshColliders[ci].sharedMesh = assembled;
            }

            lastBuiltMeshes.Add(assembled);
            lastMeshesRebuilt += 1;
            lastObjectsUpdated += objectsTouched;
            lastSubmeshesRebuilt += rebuilt;
            lastSubmeshesKept += kept;
        }

        lastReport = lastObjectsUpdated.ToString() + " object(s) kept in place, "
                   + lastSubmeshesRebuilt.ToString() + " surface(s) given new UVs"
                   + (lastSubmeshesKept > 0 ? ", " + lastSubmeshesKept.ToString() + " surface(s) left as they were" : "")
                   + (lastQuadRecords > 0 ? ", quads kept on " + lastQuadRecords.ToString() + " object(s)" : "")
                   + ".";
        Debug.Log("[StaticUVRebuildApplier] " + lastReport);
        // Counts assembled meshes, not objects or submeshes.
        return lastMeshesRebuilt;
    }

    /// <summary>
    /// Build a single mesh whose submesh layout mirrors the source mesh. Submeshes that were
    /// actually unwrapped use the rebuild result's mesh data; submeshes that the request filtered
    /// out reuse the original triangles and UVs so the rest of the model stays untouched.
    /// Returns null when a submesh is not made of triangles.
    /// </summary>
    Mesh Assemble(Mesh src, UVUnwrapSubmeshResult[] slots, out int rebuilt, out int kept)
    {
        rebuilt = 0;
        kept = 0;

        int subCount = src.subMeshCount;

        for (int sub = 0; sub < subCount; sub++)
        {
            // All submeshes are checked first so a mixed mesh is rejected before any buffers are
            // built.
            if (src.GetTopology(sub) != MeshTopology.Triangles)
            {
                Debug.LogWarning("[StaticUVRebuildApplier] '" + src.name + "' submesh " + sub.ToString() + " is " + src.GetTopology(sub).ToString() + ", which this path cannot reassemble. Skipped - the mesh keeps its original UVs.");
                return null;
            }
        }

        // Shared list-style accumulation so vertex sharing stays inside each result but does not
        // collide across different submesh results.
        Vector3[] srcVertices = src.vertices;
        Vector3[] srcNormals = src.normals;
        Vector2[] srcUVs = src.uv;
        Vector4[] srcTangents = src.tangents;

        // An attribute counts only when it has one entry per vertex; otherwise defaults are used.
        bool srcHasNormals = srcNormals != null && srcNormals.Length == srcVertices.Length;
        bool srcHasUVs = srcUVs != null && srcUVs.Length == srcVertices.Length;
        bool srcHasTangents = srcTangents != null && srcTangents.Length == srcVertices.Length;

        // Per-submesh triangle arrays whose values get added to a single vertex stream below.
        List<Vector3> allVertices = new List<Vector3>(srcVertices.Length * 2);
        List<Vector3> allNormals = new List<Vector3>(srcVertices.Length * 2);
        List<Vector2> allUVs = new List<Vector2>(srcVertices.Length * 2);

        bool allRebuiltHaveNormals = true;
        int[][] subTriangleLists = new int[subCount][];

        for (int sub = 0; sub < subCount; sub++)
        {
            // Each submesh's vertices are appended after earlier ones, so its indices are offset
            // by this base.
            int subVertexBase = allVertices.Count;

            UVUnwrapSubmeshResult slot = slots[sub];
            if (slot != null)
            {
                Mesh mesh = slot.newMesh;
                Vector3[] v = mesh.vertices;
                Vector3[] n = mesh.normals;
                Vector2[] uv = mesh.uv;
                bool haveNormals = n != null && n.Length == v.Length;
                if (!haveNormals) allRebuiltHaveNormals = false;

                for (int k = 0; k < v.Length; k++)
                {
                    allVertices.Add(v[k]);
                    allNormals.Add(haveNormals ? n[k] : Vector3.up);
                    // Missing or short UV arrays fill with zero rather than throwing.
                    allUVs.Add(uv != null && k < uv.Length ? uv[k] : Vector2.zero);
                }

                // A rebuilt result is read only from its submesh 0, treated as one submesh.
                int[] rt = mesh.GetTriangles(0);
                // Shifts the result's local indices into the combined stream; e.g. base 120 turns
                // index 3 into 123.
                for (int k = 0; k < rt.Length; k++) rt[k] += subVertexBase;
                subTriangleLists[sub] = rt;
                rebuilt += 1;
            }
            else
            {
                // Source-preserved submesh. Copy its triangles into the assembled vertex stream,
                // de-duplicating vertices on the fly so this does not balloon the buffer for meshes
                // with many non-rebuilt submeshes.
                int[] srcTri = src.GetTriangles(sub);
                // Remapping is per submesh, so a vertex shared by two kept submeshes is written
                // once for each.
                Dictionary<int, int> remap = new Dictionary<int, int>(srcTri.Length);
                // One missing-normal source disables provided normals for the whole assembled
                // mesh.
                if (!srcHasNormals) allRebuiltHaveNormals = false;

                for (int k = 0; k < srcTri.Length; k++)
                {
                    int sv = srcTri[k];
                    int dv;
                    if (!remap.TryGetValue(sv, out dv))
                    {
                        dv = allVertices.Count;
                        remap.Add(sv, dv);
                        allVertices.Add(srcVertices[sv]);
                        allNormals.Add(srcHasNormals ? srcNormals[sv] : Vector3.up);
                        allUVs.Add(srcHasUVs ? srcUVs[sv] : Vector2.zero);
                    }
                    // GetTriangles returns a copy, so rewriting it in place leaves the source mesh
                    // unchanged.
                    srcTri[k] = dv;
                }
                subTriangleLists[sub] = srcTri;
                kept += 1;
            }
        }

        Mesh assembled = new Mesh();
        assembled.name = src.name;

        // Switch to 32-bit indices when the assembled vertex stream outgrows 16-bit limits.
        if (allVertices.Count > 65534) assembled.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        assembled.SetVertices(allVertices);
        // Normals are set only when every part supplied them; otherwise all are recalculated
        // below.
        if (allRebuiltHaveNormals) assembled.SetNormals(allNormals);
        assembled.SetUVs(0, allUVs);
        assembled.subMeshCount = subCount;
        for (int sub = 0; sub < subCount; sub++)
            assembled.SetTriangles(subTriangleLists[sub], sub, false);

        assembled.RecalculateBounds();
        if (!allRebuiltHaveNormals) assembled.RecalculateNormals();
        // Tangents are rebuilt only when the source had them, so meshes without tangents stay
        // without them.
        if (srcHasTangents)
        {
            // Recalculate tangents for the new UVs, then sanitize them so that no zero tangent
            // is left for the normal map to sample.
            MeshTangentSanitizer.RecalculateAndSanitize(assembled);
        }

        return assembled;
    }

    /// <summary>
    /// A mesh that was quad-merged on its way in carries a record of its polygons. An apply that
    /// rebuilt only SOME of its submeshes has to replace that record with one that still describes
    /// the assembled mesh.
    ///
    /// Attached to every object whose MeshFilter now holds the assembled mesh.
    /// </summary>
    void AttachQuadRecord(GameObject go, Mesh src, Mesh built, UVUnwrapSubmeshResult[] slots)
    {
        SourcePolygons existing = go.GetComponent<SourcePolygons>();

        List<int[]> sizes = new List<int[]>(slots.Length);
        bool any = false;
        for (int i = 0; i < slots.Length; i++)
        {
            // A slot with no polygon record stays null in the list, keeping one entry per submesh.
            int[] q = null;
            if (slots[i] != null)
            {
                q = slots[i].polygonSizes;
            }
            else if (existing != null && existing.AppliesTo(src, i))
            {
                // A submesh this apply left alone keeps its existing polygon sizes - its
                // data is unchanged.
                q = existing.SizesFor(i);
            }

            if (q != null) any = true;
            sizes.Add(q);
        }

        // With no sizes for any submesh, no record is attached and any existing one is left as is.
        if (!any) return;

        SourcePolygons attached = SourcePolygons.Attach(go, built, sizes);
        if (attached != null) lastQuadRecords += 1;
    }

    /// <summary>
    /// A rebuilt result already has the new UVs for its surfaces. Keeping the source material's
    /// albedo would show that image at the stale original mapping.
    ///
    /// Cleared on the renderer's per-object material instances. Each instance is also given
    /// the name of its source material.
    ///
    /// Non-rebuilt slots keep their textures.
    /// </summary>
    static void ClearRebuiltAlbedo(Renderer renderer, UVUnwrapSubmeshResult[] slots)
    {
        if (renderer == null) return;

        // Per-slot sources, taken before .materials is touched, since reading .materials
        // creates the instances.
        Material[] sources = renderer.sharedMaterials;

        // Reading materials gives this renderer its own instances, so shared materials on other
        // objects keep their textures.
        Material[] instances = renderer.materials;
        if (instances == null) return;

        for (int i = 0; i < instances.Length; i++)
        {
            Material m = instances[i];
            if (m == null) continue;

            // Instances are renamed to the source name so they still match by name.
            if (sources != null && i < sources.Length && sources[i] != null) m.name = sources[i].name;

            // Only slots with a rebuilt result are cleared; extra material slots past the submesh
            // count are untouched.
            if (i < slots.Length && slots[i] != null)
            {
                // Both URP and built-in property names are cleared, since either may exist.
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            }
        }
    }
}
