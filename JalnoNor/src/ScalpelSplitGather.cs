/*
 * Walks each triangle of the edit once, by sub-mesh, skipping those already dead before the cut
 * and collecting those the cut killed. A dead triangle that starts a polygon whose triangles were
 * all cut together goes out with that polygon's corners and its polygon size. Any other dead
 * triangle goes out alone with size 3. The outputs are one corner-triplet array and one sizes
 * array per sub-mesh, plus the lowest sub-mesh that had live triangles before and none after, or
 * -1.
 */
using System.Collections.Generic;

// Collects the faces a cut removed, per sub-mesh: the triangle corners, the polygon sizes, and the
// first sub-mesh the cut emptied.
public static class ScalpelSplitGather
{
    public static void Gather(DecimateMeshEdit edit, bool[] wasDead,
        out List<int[]> corners, out List<int[]> sizes,
        out int tris, out int polygons, out int emptiedSub)
    {
        int subCount = edit.subCount;
        List<int>[] keptFlat = new List<int>[subCount];
        List<int>[] keptSizes = new List<int>[subCount];
        int[] afterCount = new int[subCount];
        int[] beforeCount = new int[subCount];
        for (int s = 0; s < subCount; s++)
        {
            keptFlat[s] = new List<int>();
            keptSizes[s] = new List<int>();
        }
        int n = edit.triCount;
        // Marks triangles already emitted as part of a whole polygon, so later passes of the loop
        // do not add them twice.
        bool[] handled = new bool[n];
        tris = 0;
        polygons = 0;
        for (int f = 0; f < n; f++)
        {
            int s = edit.triSub[f];
            if (s < 0 || s >= subCount)
            {
                continue;
            }
            // A wasDead array shorter than triCount counts the extra triangles as alive before the
            // cut.
            bool isWasDead = f < wasDead.Length && wasDead[f];
            if (!isWasDead)
            {
                beforeCount[s]++;
            }
            if (!edit.dead[f])
            {
                afterCount[s]++;
                continue;
            }
            if (handled[f] || isWasDead)
            {
                continue;
            }
            // A polygon whose triangles were all cut off together rides out as that polygon.
            int face = edit.triFace[f];
            bool whole = false;
            // Only the polygon's first triangle can start this check; if it fails, the polygon's
            // triangles are emitted one at a time.
            if (face >= 0 && face < edit.faceFirstTri.Count && edit.faceFirstTri[face] == f)
            {
                int faceTris = edit.faceTriCount[face];
                // A polygon of c corners needs c - 2 consecutive triangles from f, e.g. a quad has
                // 4 corners and 2 triangles; single triangles never qualify.
                whole = faceTris >= 2 && edit.faceCorners[face] == faceTris + 2 && f + faceTris <= n;
                for (int k = 0; whole && k < faceTris; k++)
                {
                    int j = f + k;
                    if (!edit.dead[j] || (j < wasDead.Length && wasDead[j]) || edit.triSub[j] != s || edit.triFace[j] != face)
                    {
                        whole = false;
                    }
                }
                if (whole)
                {
                    for (int j = f; j < f + faceTris; j++)
                    {
                        handled[j] = true;
                        keptFlat[s].Add(edit.triCorner[j * 3]);
                        keptFlat[s].Add(edit.triCorner[j * 3 + 1]);
                        keptFlat[s].Add(edit.triCorner[j * 3 + 2]);
                    }
                    keptSizes[s].Add(edit.faceCorners[face]);
                    tris += faceTris;
                    polygons++;
                    continue;
                }
            }
            handled[f] = true;
            keptFlat[s].Add(edit.triCorner[f * 3]);
            keptFlat[s].Add(edit.triCorner[f * 3 + 1]);
            keptFlat[s].Add(edit.triCorner[f * 3 + 2]);
            keptSizes[s].Add(3);
            tris++;
        }
        corners = new List<int[]>();
        sizes = new List<int[]>();
        emptiedSub = -1;
        for (int s = 0; s < subCount; s++)
        {
            corners.Add(keptFlat[s].ToArray());
            sizes.Add(keptSizes[s].ToArray());
            // Only the lowest emptied index is reported, since later matches are ignored once
            // emptiedSub is set.
            if (emptiedSub < 0 && beforeCount[s] > 0 && afterCount[s] == 0)
            {
                emptiedSub = s;
            }
        }
    }
}
