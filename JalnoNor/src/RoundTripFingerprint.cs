/*
 * Measures a set of meshes as plain numbers: part, triangle and vertex counts, scene-space bounds,
 * UV range, and how each UV axis correlates with a scene axis. FromParts and FromHierarchy differ
 * only in where the meshes and their object-to-scene matrices come from. Both feed each mesh to
 * one Accumulator, then call Finish once to copy the totals into the fingerprint. Correlation sums
 * are opened and closed for each mesh by Add, so every part is measured about its own mean before
 * its totals join the model's. Describe turns the result into a readable report line.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Describes a set of meshes and their object transforms in SCENE space as plain
/// numbers. It holds no live reference, so a fingerprint stays usable after the
/// objects it measured have been destroyed.
///
/// The quantities are the same whichever side of a round trip they were taken on,
/// so an export and its reimport can be compared field by field.
/// </summary>
public class RoundTripFingerprint
{
    /// <summary>
    /// Copied unchanged into Describe. Nothing checks or uses it otherwise.
    /// </summary>
    public string label = "";

    /// <summary>
    /// When valid is false, this and every measured field below keep their defaults, because Finish
    /// returns before assigning them.
    /// </summary>
    public int partCount;
    /// <summary>
    /// Each part adds its index count divided by 3, so a 6-index quad adds 2.
    /// </summary>
    public int triangleCount;
    /// <summary>
    /// Counts distinct indices that are in range. The indices [0,1,2,0,2,3] give 4 vertices, not 6.
    /// </summary>
    public int vertexCount;   // unique vertices per part, summed
    /// <summary>
    /// Counts only parts whose uv array has exactly as many entries as the vertex array. Other
    /// parts add nothing here.
    /// </summary>
    public int uvVertexCount; // unique vertices that had UVs

    /// <summary>
    /// Both corners stay zero when no mesh was measured, and Size then also returns zero.
    /// </summary>
    public Vector3 boundsMin = Vector3.zero;
    public Vector3 boundsMax = Vector3.zero;

    /// <summary>
    /// Left at zero when no measured part had usable UVs.
    /// </summary>
    public Vector2 uvMin = Vector2.zero;
    public Vector2 uvMax = Vector2.zero;

    // Pearson correlation between a UV axis and a scene axis, taken over every
    // triangle corner. +1 means the UV axis runs the same way as that scene axis,
    // -1 the opposite way, 0 unrelated.
    //
    // It is accumulated PER PART and summed, so each part is measured about its
    // own mean rather than about the mean of the whole model.
    public float uvVsX;
    /// <summary>
    /// Correlates the V axis with scene Y.
    /// </summary>
    public float uvVsY;
    /// <summary>
    /// Also uses the V axis, correlated with scene Z.
    /// </summary>
    public float uvVsZ;

    /// <summary>
    /// Set by Finish, and true only when at least one readable mesh with a non-empty triangle list
    /// was added.
    /// </summary>
    public bool valid;

    // Parts whose mesh had isReadable false and which therefore contributed nothing
    // to any number above. Surfaced so a report can say the measurement is
    // incomplete instead of treating the missing mesh as empty geometry.
    public int unreadableParts;

    /// <summary>Size of all parts together, in SCENE space, before any normalising.</summary>
    public Vector3 Size() { return valid ? boundsMax - boundsMin : Vector3.zero; }

    /// <summary>
    /// From meshes whose vertices are still in their own local space. `matrices` is the
    /// object->scene transform for each mesh. If `matrices` has fewer entries than
    /// meshes, the identity is used for the remainder; a missing submesh index means
    /// the whole mesh.
    /// </summary>
    public static RoundTripFingerprint FromParts(string label, List<Mesh> meshes,
        List<Matrix4x4> matrices, List<int> submeshIndices)
    {
        var fp = new RoundTripFingerprint();
        fp.label = label;
        // A null list yields an invalid fingerprint with only its label set.
        if (meshes == null) return fp;

        Accumulator acc = new Accumulator();
        for (int i = 0; i < meshes.Count; i++)
        {
            Mesh mesh = meshes[i];
            if (mesh == null) continue;

            // Matrices and submesh indices are matched to meshes by list position. A null mesh
            // still uses up its slot, so later entries stay aligned.
            Matrix4x4 matrix = matrices != null && i < matrices.Count
                ? matrices[i] : Matrix4x4.identity;
            // A submesh index of -1, or one outside the mesh's submesh range, makes Add read the
            // whole triangle list.
            int submesh = submeshIndices != null && i < submeshIndices.Count
                ? submeshIndices[i] : -1;

            acc.Add(mesh, matrix, submesh);
        }

        acc.Finish(fp);
        return fp;
    }

    /// <summary>
    /// From every mesh filter and skinned mesh renderer under `root`, measured in the
    /// local space of `root`.
    /// </summary>
    public static RoundTripFingerprint FromHierarchy(string label, GameObject root)
    {
        var fp = new RoundTripFingerprint();
        fp.label = label;
        if (root == null) return fp;

        // Folding the root's world-to-local matrix into each child's local-to-world matrix puts
        // every vertex in the root's space. Moving or rotating the root itself therefore leaves
        // the result unchanged.
        Matrix4x4 rootWorldToLocal = root.transform.worldToLocalMatrix;
        Accumulator acc = new Accumulator();

        // Passing true includes inactive children, so a root that was deactivated after import is
        // still measured.
        MeshFilter[] meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            Mesh mesh = meshFilters[i].sharedMesh;
            if (mesh == null) continue;

            Matrix4x4 matrix = rootWorldToLocal * meshFilters[i].transform.localToWorldMatrix;
            acc.Add(mesh, matrix, -1);
        }

        SkinnedMeshRenderer[] skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            // Skinned meshes are read from sharedMesh vertices, so they are measured in their
            // unskinned pose.
            Mesh mesh = skinned[i].sharedMesh;
            if (mesh == null) continue;

            Matrix4x4 matrix = rootWorldToLocal * skinned[i].transform.localToWorldMatrix;
            acc.Add(mesh, matrix, -1);
        }

        acc.Finish(fp);
        return fp;
    }

    /// <summary>One line, for a gate failure that otherwise only says what was expected.</summary>
    public string Describe()
    {
        // For example, 1 gives "[1 mesh UNREADABLE…]" and 3 gives "[3 meshes UNREADABLE…]".
        string unread = unreadableParts > 0
            ? "  [" + unreadableParts + " mesh" + (unreadableParts == 1 ? "" : "es") + " UNREADABLE and not measured]" : "";
        // The unreadable note is appended even when nothing was measured, so a fully unreadable
        // set reports why it is empty.
        if (!valid) return label + ": NOTHING (no measurable mesh found)" + unread;

        Vector3 size = Size();
        return label + unread
            + ": " + partCount + " parts, " + triangleCount + " tris, " + vertexCount
            + " verts (" + uvVertexCount + " with UVs)"
            + "\n    bounds " + F3(boundsMin) + " to " + F3(boundsMax) + "  size " + F3(size)
            + "\n    uv " + F2(uvMin) + " to " + F2(uvMax)
            + "  orientation u/x " + uvVsX.ToString("0.###")
            + "  v/y " + uvVsY.ToString("0.###")
            + "  v/z " + uvVsZ.ToString("0.###");
    }

    static string F3(Vector3 v) { return "(" + v.x.ToString("0.####") + ", "+ v.y.ToString("0.####") + ", " + v.z.ToString("0.####") + ")"; }
    static string F2(Vector2 v) { return "(" + v.x.ToString("0.####") + ", "+ v.y.ToString("0.####") + ")"; }

    /// <summary>
    /// Running totals for one fingerprint. Call Add once per mesh, then Finish once.
    /// </summary>
    class Accumulator
    {
        public int parts;
        public int tris;
        public int verts;
        public int uvVerts;
        /// <summary>
        /// Starts at the extremes so the first measured vertex replaces both corners.
        /// </summary>
        public Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        public Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        public Vector2 uvMin = new Vector2(float.MaxValue, float.MaxValue);
        public Vector2 uvMax = new Vector2(float.MinValue, float.MinValue);
        /// <summary>
        /// Set together with parts in Add, so Finish sees them agree.
        /// </summary>
        public bool any;

        // Pearson covariance, ACCUMULATED PER PART and summed over parts rather than
        // over the whole model (see the comment on RoundTripFingerprint.uvVsX).
        double covUX, covVY, covVZ;
        double varU, varV;
        double varX, varY, varZ;
        /// <summary>
        /// Raw sums for the current part only: count, sums, cross products and squares. They are in
        /// double so that long sums of float products keep precision.
        /// </summary>
        double pn, pU, pV, pX, pY, pZ, pUX, pVY, pVZ, pU2, pV2, pX2, pY2, pZ2;

        void ResetPart()
        {
            pn = pU = pV = pX = pY = pZ = 0;
            pUX = pVY = pVZ = pU2 = pV2 = pX2 = pY2 = pZ2 = 0;
        }

        /// <summary>
        /// Turns the current part's raw sums into co-moments about that part's mean and adds them
        /// to the model totals. For the two corners (u,x) = (0,0) and (1,2), pn=2, pU=1, pX=2 and
        /// pUX=2, so covUX gains 2−1·2/2 = 1, varU gains 1−1/2 = 0.5, and varX gains 4−4/2 = 2.
        /// </summary>
        void FlushPart()
        {
            //  sum(xy) - sum(x) * sum(y) / n is the part's co-moment about its own mean.
            if (pn < 2) { ResetPart(); return; }

            covUX += pUX - pU * pX / pn;
            covVY += pVY - pV * pY / pn;
            covVZ += pVZ - pV * pZ / pn;
            varU += pU2 - pU * pU / pn;
            varV += pV2 - pV * pV / pn;
            varX += pX2 - pX * pX / pn;
            varY += pY2 - pY * pY / pn;
            varZ += pZ2 - pZ * pZ / pn;

            ResetPart();
        }

        public int unreadable;

        /// <summary>
        /// Every measured quantity for one mesh passes through here. The matrix is applied to each
        /// vertex before bounds and correlations are taken.
        /// </summary>
        public void Add(Mesh mesh, Matrix4x4 m, int submeshIndex)
        {
            if (!mesh.isReadable)
            {
                //  A mesh without a CPU copy cannot be measured. It contributes nothing
                //  to any number below, and is counted so the report can say so.
                unreadable++;
                Debug.LogWarning("[RoundTrip] Mesh '" + mesh.name + "' came back with no CPU copy "
                    + "(isReadable false), so it cannot be measured. The importer needs "
                    + "AssetLoaderOptions.ReadEnabled = true.");
                return;
            }

            // Any index that is negative or not below subMeshCount falls back to mesh.triangles
            // for the whole mesh.
            int[] indices = submeshIndex >= 0 && submeshIndex < mesh.subMeshCount
                ? mesh.GetTriangles(submeshIndex) : mesh.triangles;

            // An empty triangle list is neither counted as a part nor marked unreadable. It simply
            // adds nothing.
            if (indices == null || indices.Length == 0) return;

            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            // UVs are only trusted when they map one-to-one onto vertices. Any other length turns
            // off every UV statistic for this part.
            bool hasUvs = uvs != null && uvs.Length == vertices.Length;

            parts++;
            tris += indices.Length / 3;
            any = true;

            // Unique vertices are visited by INDEX, not by position, so vertices that
            // an importer duplicates along a seam are each counted.
            HashSet<int> seen = new HashSet<int>();
            // A HashSet counts each index once, however many triangles share it.
            for (int i = 0; i < indices.Length; i++) seen.Add(indices[i]);

            foreach (int v in seen)
            {
                // Indices outside the vertex array are skipped in both loops, without any warning.
                if (v < 0 || v >= vertices.Length) continue;

                verts++;

                // MultiplyPoint3x4 applies rotation, scale and translation, and ignores any
                // projective row of the matrix.
                Vector3 world = m.MultiplyPoint3x4(vertices[v]);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);

                if (hasUvs)
                {
                    uvVerts++;
                    Vector2 uv = uvs[v];
                    uvMin = Vector2.Min(uvMin, uv);
                    uvMax = Vector2.Max(uvMax, uv);
                }
            }

            //  One term per TRIANGLE corner, not per vertex: a vertex shared by four
            //  triangles counts four times.
            if (hasUvs)
            {
                for (int i = 0; i < indices.Length; i++)
                {
                    int v = indices[i];
                    if (v < 0 || v >= vertices.Length) continue;

                    // The same transform as the vertex loop, repeated for each corner, so a vertex
                    // shared by four triangles is transformed four times here.
                    Vector3 world = m.MultiplyPoint3x4(vertices[v]);
                    Vector2 uv = uvs[v];

                    pn++;
                    pU += uv.x; pV += uv.y; pX += world.x; pY += world.y; pZ += world.z;
                    pUX += (double)uv.x * world.x;
                    pVY += (double)uv.y * world.y;
                    pVZ += (double)uv.y * world.z;
                    pU2 += (double)uv.x * uv.x;
                    pV2 += (double)uv.y * uv.y;
                    pX2 += (double)world.x * world.x;
                    pY2 += (double)world.y * world.y;
                    pZ2 += (double)world.z * world.z;
                }
            }

            // Close this part's sums before the next one, so each part is measured
            // about its own mean.
            FlushPart();
        }

        /// <summary>
        /// r = cov / sqrt(va·vb). With the worked sums from FlushPart, 1/sqrt(0.5·2) = 1. A
        /// near-zero variance means that axis has no spread, so 0 is returned instead of dividing.
        /// The clamp holds r inside [−1, 1] against rounding error.
        /// </summary>
        static float Correlation(double cov, double va, double vb)
        {
            if (va <= 1e-12 || vb <= 1e-12) return 0f;

            double r = cov / System.Math.Sqrt(va * vb);
            if (r > 1d) r = 1d;
            if (r < -1d) r = -1d;
            return (float)r;
        }

        public void Finish(RoundTripFingerprint fp)
        {
            fp.unreadableParts = unreadable;
            // Unreadable counts are copied before this check, so an invalid fingerprint still
            // reports them.
            fp.valid = any && parts > 0;
            if (!fp.valid) return;

            fp.partCount = parts;
            fp.triangleCount = tris;
            fp.vertexCount = verts;
            fp.uvVertexCount = uvVerts;
            fp.boundsMin = min;
            fp.boundsMax = max;

            // Correlations are only assigned when some UVs were seen. Otherwise they keep their
            // zero default, which reads as "unrelated".
            if (uvVerts > 0)
            {
                fp.uvMin = uvMin;
                fp.uvMax = uvMax;

                fp.uvVsX = Correlation(covUX, varU, varX);
                fp.uvVsY = Correlation(covVY, varV, varY);
                fp.uvVsZ = Correlation(covVZ, varV, varZ);
            }
        }
    }
}
