using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Groups the polygons of one mesh into the pieces a marked cut leaves behind.
///
/// Nothing here is about UV space: it is a region-grouping over a connectivity
/// graph, and <see cref="Build"/> is pure - arrays in, an answer out, no scene,
/// no Unity object.
/// </summary>
public static class UVSeamRegionBuilder
{
    /// <summary>What the last build looked like, for the status line.</summary>
    public class Report
    {
        public int regionCount;
        public int marksConsidered;
        /// <summary>
        /// Marks whose two faces ended up in the same region anyway.
        /// </summary>
        public int ineffectiveMarks;
        /// <summary>
        /// Marks with a face outside the submesh being built; they neither cut nor count as
        /// considered.
        /// </summary>
        public int marksElsewhere;

        /// <summary>
        /// Polygon pairs of marks that cut nothing: both faces already lie in one
        /// piece. Kept for at most eight marks.
        /// </summary>
        public List<int> ineffectiveFaces = new List<int>();

        public bool AllMarksEffective() { return ineffectiveMarks == 0; }

        public string Describe()
        {
            // No marks touched this submesh, so nothing is worth reporting.
            if (marksConsidered == 0) return "";
            if (ineffectiveMarks == 0)
                return "Seams: " + marksConsidered + " marked, " + regionCount + " regions.";
            return "Seams: " + marksConsidered + " marked, " + regionCount + " regions - "
                 + ineffectiveMarks + " of them cut nothing because the seam does not go all the way around."
                 + " Finish the loop or that edge will not split.";
        }
    }

    /// <summary>
    /// Pieces of <paramref name="submeshFaceCount"/> polygons starting at
    /// <paramref name="submeshFirstFace"/>, numbered 0..regions-1.
    ///
    /// <paramref name="neighborStart"/>/<paramref name="neighborCount"/>/
    /// <paramref name="neighbors"/> list each polygon's edge-sharing
    /// neighbours, in whole-mesh polygon numbers.
    ///
    /// <paramref name="triangleSubmesh"/> assigns every polygon of the whole mesh
    /// to a submesh; the caller passes the one being unwrapped.
    ///
    /// Returns the per-polygon region numbers, or null when the marks separate
    /// nothing (zero marks, or every mark a no-op). Null means "use the plain
    /// parametrization".
    /// </summary>
    public static int[] Build(int triangleCount,
                              int[] neighborStart, int[] neighborCount, int[] neighbors,
                              int[] triangleSubmesh, int targetSubmesh,
                              int submeshFirstFace, int submeshFaceCount,
                              long[] markKeys,
                              out Report report)
    {
        report = new Report();
        // Any malformed input yields null, the same answer as "no cut", so the caller falls back
        // to the plain parametrization.
        if (triangleCount <= 0 || submeshFaceCount <= 0) return null;
        if (neighborStart == null || neighborCount == null || neighbors == null) return null;
        if (triangleSubmesh == null || triangleSubmesh.Length < triangleCount) return null;
        // The submesh must be a contiguous run of whole-mesh faces; local index = global -
        // submeshFirstFace.
        if (submeshFirstFace < 0 || submeshFirstFace + submeshFaceCount > triangleCount) return null;
        if (markKeys == null || markKeys.Length == 0) return null;

        // Hashed lookup over a few hundred to a few thousand marks is nothing.
        var keys = new HashSet<long>();
        for (int i = 0; i < markKeys.Length; i++)
            keys.Add(markKeys[i]);

        var regionOf = new int[submeshFaceCount];
        for (int i = 0; i < submeshFaceCount; i++) regionOf[i] = -1;

        int regions = 0;
        // Sized to the face count: each face is pushed at most once because it is labelled before
        // the push.
        var stack = new int[submeshFaceCount];
        for (int f = 0; f < submeshFaceCount; f++)
        {
            if (regionOf[f] >= 0) continue;
            int region = regions++;
            int depth = 0;
            stack[depth++] = f;
            regionOf[f] = region;
            while (depth > 0)
            {
                int cur = stack[--depth];
                int gf = submeshFirstFace + cur;
                int n0 = neighborStart[gf];
                int nCount = neighborCount[gf];
                for (int k = 0; k < nCount; k++)
                {
                    int gn = neighbors[n0 + k];
                    // Negative neighbour slots are skipped, so -1 can stand for a boundary edge.
                    if (gn < 0 || gn >= triangleCount) continue;
                    // Cross-submesh neighbours are not in this parametrizer's
                    // index space.
                    if (triangleSubmesh[gn] != targetSubmesh) continue;
                    int f2 = gn - submeshFirstFace;
                    if (f2 < 0 || f2 >= submeshFaceCount) continue;
                    if (regionOf[f2] >= 0) continue;
                    // A marked pair blocks the flood across that edge; the two faces only split if
                    // no other path joins them.
                    if (keys.Contains(UVSeamMarks.PairKey(gf, gn))) continue;
                    regionOf[f2] = region;
                    stack[depth++] = f2;
                }
            }
        }

        report.regionCount = regions;
        for (int i = 0; i < markKeys.Length; i++)
        {
            UVSeamMarks.SplitKey(markKeys[i], out int a, out int b);
            int la = a - submeshFirstFace;
            int lb = b - submeshFirstFace;
            bool inA = la >= 0 && la < submeshFaceCount && triangleSubmesh[a] == targetSubmesh;
            bool inB = lb >= 0 && lb < submeshFaceCount && triangleSubmesh[b] == targetSubmesh;
            if (!inA || !inB) { report.marksElsewhere++; continue; }
            report.marksConsidered++;
            if (regionOf[la] == regionOf[lb])
            {
                report.ineffectiveMarks++;
                // 16 ints hold eight pairs.
                if (report.ineffectiveFaces.Count < 16)
                {
                    report.ineffectiveFaces.Add(a);
                    report.ineffectiveFaces.Add(b);
                }
            }
        }

        // One region means the marks separated nothing, so null is returned even though marks
        // exist.
        if (regions <= 1) return null;
        return regionOf;
    }
}
