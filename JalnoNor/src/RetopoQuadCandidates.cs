using System.Collections.Generic;
using UnityEngine;

/// The candidate generator.
///
/// A candidate is offered at every boundary corner C for every pair of boundary
/// edges that meet there (C-P and C-Q). The fourth corner D completes the
/// parallelogram, `C + (P - C) + (Q - C)`, and snaps to an existing point when
/// one lies within the weld distance.
///
/// Among the candidates whose screen outline contains the cursor, the one that
/// reuses the most existing edges wins, and the smallest on screen breaks ties.
public static class RetopoQuadCandidates
{
    /// The best candidate whose projected outline contains `cursor`, or null.
    public static RetopoQuadCandidate Containing(Camera cam, Transform space, RetopoMeshBuilder builder,
                                                 float offset, Vector2 cursor, float weldDistance)
    {
        // With no faces there is no boundary, so no corner can offer a candidate.
        if (cam == null || builder == null || builder.FaceCount == 0)
        {
            return null;
        }

        // Keys are boundary points with at least two boundary neighbours; each value lists those
        // neighbours without duplicates.
        Dictionary<int, List<int>> arms = BoundaryArms(builder);
        if (arms.Count == 0)
        {
            return null;
        }

        RetopoQuadCandidate best = null;
        // One buffer is reused for every candidate; Project overwrites all four slots before it is
        // read.
        Vector2[] screen = new Vector2[4];
        foreach (KeyValuePair<int, List<int>> entry in arms)
        {
            int corner = entry.Key;
            List<int> ends = entry.Value;
            if (ends.Count < 2)
            {
                continue;
            }

            // Each unordered pair of arms is tried once: with three arms at a corner that is three
            // candidates, not six.
            for (int first = 0; first < ends.Count; first++)
            {
                for (int second = first + 1; second < ends.Count; second++)
                {
                    RetopoQuadCandidate cand = Build(builder, corner, ends[first], ends[second], offset, weldDistance);
                    if (cand == null)
                    {
                        continue;
                    }
                    // Projection failure and a cursor outside the outline both drop the candidate
                    // before its area is measured.
                    if (!Project(cam, space, builder, cand, offset, screen) || !Contains(screen, cursor))
                    {
                        continue;
                    }

                    // The outline may wind either way on screen, so the signed shoelace value is
                    // made positive before comparing sizes.
                    cand.screenArea = Mathf.Abs(ShoelaceArea(screen));
                    if (Better(cand, best))
                    {
                        best = cand;
                    }
                }
            }
        }

        return best;
    }

    /// Every boundary point with the boundary points it is joined to. Points
    /// with fewer than two boundary neighbours cannot hold a corner and are
    /// left out.
    public static Dictionary<int, List<int>> BoundaryArms(RetopoMeshBuilder builder)
    {
        Dictionary<int, List<int>> arms = new Dictionary<int, List<int>>();
        List<int> edges = builder.BoundaryEdges();
        // BoundaryEdges is read as a flat list of endpoint pairs; a trailing odd entry is ignored
        // by the i + 1 bound.
        for (int i = 0; i + 1 < edges.Count; i += 2)
        {
            Add(arms, edges[i], edges[i + 1]);
            // Both directions are recorded so each endpoint sees the other as an arm.
            Add(arms, edges[i + 1], edges[i]);
        }

        // Removal is deferred to a second pass because a Dictionary cannot be modified while it is
        // enumerated.
        List<int> lonely = new List<int>();
        foreach (KeyValuePair<int, List<int>> entry in arms)
        {
            if (entry.Value.Count < 2)
            {
                lonely.Add(entry.Key);
            }
        }
        for (int i = 0; i < lonely.Count; i++)
        {
            arms.Remove(lonely[i]);
        }

        return arms;
    }

    private static void Add(Dictionary<int, List<int>> arms, int from, int to)
    {
        List<int> list;
        if (!arms.TryGetValue(from, out list))
        {
            list = new List<int>();
            arms[from] = list;
        }
        // A point joined to the same neighbour by two boundary records still gets one arm, so it
        // is not counted as a corner.
        if (!list.Contains(to))
        {
            list.Add(to);
        }
    }

    /// The quad P-C-Q-D at corner C, or null when the arms are degenerate or
    /// nearly parallel, or when the quad would repeat an existing face or break
    /// the mesh's topology.
    public static RetopoQuadCandidate Build(RetopoMeshBuilder builder, int c, int p, int q,
                                            float offset, float weldDistance)
    {
        // Repeated indices would make a quad with fewer than four distinct corners.
        if (p == q || p == c || q == c)
        {
            return null;
        }

        Vector3 cPos = builder.vertices[c].basePosition;
        Vector3 pPos = builder.vertices[p].basePosition;
        Vector3 qPos = builder.vertices[q].basePosition;
        Vector3 toP = pPos - cPos;
        Vector3 toQ = qPos - cPos;
        // A zero-length arm has no direction to normalise; 1e-12 on the squared length is a length
        // of 1e-6.
        if (toP.sqrMagnitude < 1e-12f || toQ.sqrMagnitude < 1e-12f)
        {
            return null;
        }

        // Nearly parallel arms span no surface.
        float cos = Vector3.Dot(toP.normalized, toQ.normalized);
        // 0.985 is a cosine, so arms within about ten degrees of each other, or of pointing
        // opposite ways, are rejected.
        if (cos > 0.985f || cos < -0.985f)
        {
            return null;
        }

        RetopoQuadCandidate cand = new RetopoQuadCandidate();
        cand.c = c;
        cand.p = p;
        cand.q = q;
        // D = P + Q - C completes the parallelogram: with C at (0,0,0), P at (1,0,0) and Q at
        // (0,1,0), D is (1,1,0).
        cand.dPosition = pPos + qPos - cPos;
        cand.dNormal = (builder.vertices[p].normal + builder.vertices[q].normal).normalized;
        // Opposite normals at P and Q sum to nearly zero; C's normal is used instead.
        if (cand.dNormal.sqrMagnitude < 1e-08f)
        {
            cand.dNormal = builder.vertices[c].normal;
        }

        // Snap the fourth corner onto an existing point nearby.
        int near = builder.FindNear(cand.dPosition);
        // A snap onto C, P or Q would fold the quad back onto one of its own corners, so those
        // matches are ignored.
        if (near >= 0 && near != c && near != p && near != q)
        {
            cand.dIndex = near;
            cand.dPosition = builder.vertices[near].basePosition;
            cand.dNormal = builder.vertices[near].normal;
        }

        // C-P and C-Q are boundary edges, so they always exist; only D's two edges can add to the
        // count.
        cand.existingEdges = 2;
        if (cand.dIndex >= 0)
        {
            if (builder.HasEdge(q, cand.dIndex))
            {
                cand.existingEdges++;
            }
            if (builder.HasEdge(cand.dIndex, p))
            {
                cand.existingEdges++;
            }

            // The loop runs P, C, Q, D, the same order Project uses for the screen outline.
            int[] loop = new int[] { p, c, q, cand.dIndex };
            if (builder.HasFace(loop))
            {
                return null;
            }
            if (!builder.CanAddFace(loop))
            {
                return null;
            }
        }
        else if (!builder.CanUseEdge(p, c) || !builder.CanUseEdge(c, q))
        {
            return null;
        }

        return cand;
    }

    /// Projects the candidate's corners (P, C, Q, D) to the screen, lifted by
    /// `offset`. False when any corner cannot be projected.
    private static bool Project(Camera cam, Transform space, RetopoMeshBuilder builder,
                                RetopoQuadCandidate cand, float offset, Vector2[] poly)
    {
        if (!RetopoPick.ScreenPoint(cam, space, builder.Displayed(cand.p, offset), out poly[0]))
        {
            return false;
        }
        if (!RetopoPick.ScreenPoint(cam, space, builder.Displayed(cand.c, offset), out poly[1]))
        {
            return false;
        }
        if (!RetopoPick.ScreenPoint(cam, space, builder.Displayed(cand.q, offset), out poly[2]))
        {
            return false;
        }

        // An unsnapped D has no stored vertex, so it is lifted here by its own normal the way
        // Displayed lifts existing points.
        Vector3 d = cand.dIndex >= 0
            ? builder.Displayed(cand.dIndex, offset)
            : cand.dPosition + cand.dNormal * offset;
        return RetopoPick.ScreenPoint(cam, space, d, out poly[3]);
    }

    /// Even-odd point-in-polygon test.
    public static bool Contains(Vector2[] poly, Vector2 point)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // Only edges that straddle the cursor's height are counted; this also keeps horizontal
            // edges out of the division below.
            if ((poly[i].y > point.y) != (poly[j].y > point.y))
            {
                float crossX = (poly[j].x - poly[i].x) * (point.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x;
                // Counts crossings of a ray running in +x from the point; an odd count means
                // inside.
                if (point.x < crossX)
                {
                    inside = !inside;
                }
            }
        }
        return inside;
    }

    private static float ShoelaceArea(Vector2[] poly)
    {
        float sum = 0f;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            sum += poly[j].x * poly[i].y - poly[i].x * poly[j].y;
        }
        return sum * 0.5f;
    }

    /// More reused edges first, then the smaller quad on screen.
    private static bool Better(RetopoQuadCandidate cand, RetopoQuadCandidate current)
    {
        if (current == null)
        {
            return true;
        }
        // Reusing more existing edges outranks size; on an exact area tie the earlier candidate is
        // kept.
        if (cand.existingEdges != current.existingEdges)
        {
            return cand.existingEdges > current.existingEdges;
        }
        return cand.screenArea < current.screenArea;
    }
}
