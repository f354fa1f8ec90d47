using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Leaf
{
    // Turns a leaf outline into a leaf mesh WITH veins.
    //
    // The midrib is a straight line from the outline vertex nearest the pin
    // (the base) to the outline vertex farthest from it (the tip).  Evenly
    // spaced stations along it each fire one ray to either side, leaning
    // veinTiltDeg off the perpendicular toward the tip, until it meets the
    // silhouette.
    //
    //   * a ray that lands close to an outline vertex snaps to that vertex;
    //     otherwise its hit point is inserted into the outline edge it met
    //   * a vein is dropped if it lands on the base or tip, runs backwards
    //     along its face's outline chain, leaves the leaf (VeinClear) or
    //     crosses the previous vein on its side (SegCross)
    //   * each vein gets evenly spaced points between midrib and outline
    //
    // The panels between consecutive veins (and the base and tip) are closed
    // along the midrib, the veins and the outline, then triangulated.  The
    // result holds the points, the outline count, the base/tip indices and
    // the triangles.
    public static class LeafVeinMesher
    {
        // Angle a vein leans from the perpendicular of the midrib toward the tip.
        public static float veinTiltDeg = 35f;

        // A hit within this share of the station spacing from an outline
        // vertex adopts that vertex rather than adding a near-coincident point.
        public static float snapShare = 0.2f;


        private class Vein
        {
            public int station;          // index into the midrib stations
            public int edge = -1;        // the one outline edge it hit (<0 = landed on a vertex)
            public int vertex = -1;      // when it landed on a vertex
            public float s;              // how far along that edge it hit (0..1)
            public Vector2 end;
            public float param;          // position along its OWN face's outline chain, 0 at the base
            public List<int> ring = new List<int>();  // points along the vein, from the midrib out
            public int endIndex;         // where it lands, once the points exist
        }
    
    
        // The base is the outline vertex nearest `basePu`, the tip the outline
        // vertex farthest from the base.
        public static bool FindAxis(List<Vector2> poly, Vector2 basePu, out int iB, out int iT)
        {
            iB = -1; iT = -1;
            int n = poly == null ? 0 : poly.Count;
            // The build needs at least four vertices so that each side of the midrib can have one.
            if (n < 4) return false;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                float d = (poly[i] - basePu).sqrMagnitude;
                if (d < best) { best = d; iB = i; }
            }
            best = -1f;
            for (int i = 0; i < n; i++)
            {
                // Squared distance gives the same ordering as true distance without any square
                // roots. Ties keep the earliest vertex.
                float d = (poly[i] - poly[iB]).sqrMagnitude;
                if (d > best) { best = d; iT = i; }
            }
            return iT >= 0 && iT != iB;
        }

        public static bool Build(List<Vector2> poly, Vector2 basePu, int veinsPerSide, LeafVeinResult r)
        {
            r.points.Clear(); r.tris.Clear();
            r.veins = 0; r.failReason = "";
            int n = poly == null ? 0 : poly.Count;
            int iB, iT;
            if (!FindAxis(poly, basePu, out iB, out iT)) { r.failReason = "outline too small"; return false; }
            // With base and tip next to each other, one chain is a single edge and has no room for
            // any vein.
            if ((iB + 1) % n == iT || (iT + 1) % n == iB) { r.failReason = "base and tip are neighbours"; return false; }

            Vector2 P0 = poly[iB], P1 = poly[iT];
            Vector2 d = P1 - P0;
            float L = d.magnitude;
            if (L < 1e-6f) { r.failReason = "zero-length midrib"; return false; }
            Vector2 unit = d / L;

            // A straight midrib is the whole design; it is only safe if it
            // really stays inside the silhouette.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Edges that touch the base or tip share an endpoint with the midrib and would be
                // tested against it at a touching point.
                if (i == iB || j == iB || i == iT || j == iT) continue;
                if (SegCross(P0, P1, poly[i], poly[j])) { r.failReason = "the midrib leaves the leaf"; return false; }
            }
            // The crossing test only sees proper crossings, so the midpoint check is what catches
            // a midrib lying wholly outside a concave outline.
            if (!Inside(poly, (P0 + P1) * 0.5f)) { r.failReason = "the midrib leaves the leaf"; return false; }

            // NS+1 evenly spaced points along the midrib.
            int NS = Mathf.Max(2, veinsPerSide + 1);
            float spacing = L / NS;
            Vector2[] station = new Vector2[NS + 1];
            for (int k = 0; k <= NS; k++)
                station[k] = P0 + unit * (L * k / NS);

            // chain A runs from the base forward to the tip, chain B the rest
            int lenA = (iT - iB + n) % n;
            int lenB = n - lenA;

            // which side of the midrib chain A lies on
            float side = 0f;
            // The vertex farthest from the midrib decides the side, so points lying close to the
            // line cannot flip it. If chain A has no interior vertex, or every one lies on the
            // midrib, it falls back to -1.
            for (int k = 1; k < lenA; k++)
            {
                float c = LeafTriangulator.Cross(unit, poly[(iB + k) % n] - P0);
                if (Mathf.Abs(c) > Mathf.Abs(side)) side = c;
            }
            if (side == 0f) side = -1f;
            int sideA = side > 0f ? 1 : -1;
            float tilt = veinTiltDeg * Mathf.Deg2Rad;

            List<Vein>[] faces = { new List<Vein>(), new List<Vein>() };
            for (int f = 0; f < 2; f++)
            {
                bool isA = f == 0;
                int sign = isA ? sideA : -sideA;
                // This is the perpendicular turned to chain A's side (or the opposite side for B),
                // tilted toward the tip. At 35° that is about 0.82 across and 0.57 forward.
                Vector2 dir = new Vector2(-unit.y, unit.x) * sign * Mathf.Cos(tilt) + unit * Mathf.Sin(tilt);
                float faceLen = isA ? lenA : lenB;
                float lastParam = 0f;
                Vein prev = null;
                for (int k = 1; k < NS; k++)
                {
                    int edge;
                    float s;
                    Vector2 hit;
                    if (!RayHit(poly, station[k], dir, out edge, out s, out hit)) continue;
                    // A ray can reach the other side of the outline across the midrib. A hit off
                    // its own face's chain cannot form a panel there.
                    if (OnChainA(edge, iB, lenA, n) != isA) continue;

                    Vein v = new Vein();
                    v.station = k;
                    int next = (edge + 1) % n;
                    float edgeLen = (poly[next] - poly[edge]).magnitude;
                    // Snapping compares the distance along the edge with the station spacing.
                    // Example: a spacing of 10 and snapShare 0.2 make anything within 2 units of
                    // either end adopt that vertex.
                    if (s * edgeLen < snapShare * spacing) { v.vertex = edge; v.end = poly[edge]; }
                    else if ((1f - s) * edgeLen < snapShare * spacing) { v.vertex = next; v.end = poly[next]; }
                    else { v.edge = edge; v.s = s; v.end = hit; }

                    if (v.vertex == iB || v.vertex == iT) continue;
                    // An edge hit counts as its edge index plus the fraction s. Example: edge iB+3
                    // with s 0.4 gives pos 3.4 on chain A.
                    float pos = v.vertex >= 0
                        ? (isA ? (v.vertex - iB + n) % n : (v.vertex - iT + n) % n)
                        : (isA ? (v.edge - iB + n) % n : (v.edge - iT + n) % n) + v.s;
                    // Chain B is measured from the tip, so it is flipped to count from the base.
                    // Example: faceLen 10 and pos 3 give param 7, putting both faces on the same
                    // base-to-tip scale.
                    v.param = isA ? pos : faceLen - pos;
                    // Params must rise strictly from one vein to the next along a face. A vein
                    // that lands at or behind the last one, or at the tip end of the chain, would
                    // fold its panel back over itself.
                    if (v.param <= lastParam + 1e-4f || v.param >= faceLen - 1e-4f) continue;
                    if (!VeinClear(poly, station[k], v)) continue;
                    if (prev != null && SegCross(station[prev.station], prev.end, station[k], v.end)) continue;

                    faces[f].Add(v);
                    lastParam = v.param;
                    prev = v;
                }
            }

            // veins that end inside an edge, grouped by that edge
            List<Vein>[] onEdge = new List<Vein>[n];
            for (int f = 0; f < 2; f++)
            {
                for (int k = 0; k < faces[f].Count; k++)
                {
                    Vein v = faces[f][k];
                    if (v.edge < 0) continue;
                    if (onEdge[v.edge] == null) onEdge[v.edge] = new List<Vein>();
                    onEdge[v.edge].Add(v);
                }
            }

            // the new outline: every vertex followed by the vein ends on its edge
            int[] outlineIdx = new int[n];
            List<Vector2> pts = r.points;
            for (int i = 0; i < n; i++)
            {
                outlineIdx[i] = pts.Count;
                pts.Add(poly[i]);
                List<Vein> bucket = onEdge[i];
                if (bucket == null) continue;
                // Sorting by s keeps the inserted ends in edge order, so the outline stays a
                // simple ring.
                bucket.Sort((a, b) => a.s.CompareTo(b.s));
                for (int k = 0; k < bucket.Count; k++)
                {
                    bucket[k].endIndex = pts.Count;
                    pts.Add(bucket[k].end);
                }
            }
            // Outline points, original vertices and vein ends together, take indices [0,
            // edgeCount). The panel walk wraps on this count.
            int edgeCount = pts.Count;
            r.edgeCount = edgeCount;
            int baseIdx = outlineIdx[iB];
            int tipIdx = outlineIdx[iT];
            r.baseIndex = baseIdx;
            r.tipIndex = tipIdx;

            for (int f = 0; f < 2; f++)
                for (int k = 0; k < faces[f].Count; k++)
                    if (faces[f][k].vertex >= 0)
                        faces[f][k].endIndex = outlineIdx[faces[f][k].vertex];

            // the midrib: base, interior stations, tip
            int[] midrib = new int[NS + 1];
            midrib[0] = baseIdx;
            midrib[NS] = tipIdx;
            for (int k = 1; k < NS; k++)
            {
                midrib[k] = pts.Count;
                pts.Add(station[k]);
            }
            r.midribPoints = NS + 1;

            // points along each vein, roughly one station spacing apart
            for (int f = 0; f < 2; f++)
            {
                for (int k = 0; k < faces[f].Count; k++)
                {
                    Vein v = faces[f][k];
                    Vector2 from = station[v.station];
                    // Interior points are spaced about one station spacing apart. Example: length
                    // 35 and spacing 10 give 3 points at quarters; a vein shorter than 1.5
                    // spacings gets none.
                    int count = Mathf.Max(0, Mathf.RoundToInt((v.end - from).magnitude / spacing) - 1);
                    for (int c = 1; c <= count; c++)
                    {
                        v.ring.Add(pts.Count);
                        pts.Add(Vector2.Lerp(from, v.end, (float)c / (count + 1)));
                    }
                    r.veins++;
                }
            }

            // one panel between each pair of consecutive veins, with the base
            // and the tip as the outermost bounds
            for (int f = 0; f < 2; f++)
            {
                List<Vein> chain = new List<Vein>();
                Vein startStub = new Vein();
                startStub.station = 0;
                startStub.endIndex = baseIdx;
                Vein endStub = new Vein();
                endStub.station = NS;
                endStub.endIndex = tipIdx;
                chain.Add(startStub);
                chain.AddRange(faces[f]);
                chain.Add(endStub);
                // Chain A lies on sideA, so walking back from the later vein to the earlier one
                // stays inside that face's own outline chain.
                int step = f == 0 ? -1 : 1;

                for (int k = 0; k + 1 < chain.Count; k++)
                {
                    Vein va = chain[k];
                    Vein vb = chain[k + 1];
                    List<int> loop = new List<int>();
                    // The stub veins at stations 0 and NS make the first and last panels reach the
                    // base and the tip.
                    for (int m = va.station; m <= vb.station; m++) loop.Add(midrib[m]);
                    loop.AddRange(vb.ring);
                    // Skips re-adding the end when it is already the last entry.
                    if (vb.endIndex != loop[loop.Count - 1]) loop.Add(vb.endIndex);

                    int w = vb.endIndex;
                    // A walk can take at most edgeCount steps before it comes back round, so
                    // running past edgeCount + 2 means va's end was never reached.
                    int guard = edgeCount + 2;
                    while (guard-- > 0)
                    {
                        // Walks the outline one index at a time around the whole index ring, vein
                        // end points included, so every inserted end is picked up in order. Face 0
                        // (chain A) walks backwards and face 1 forwards from the later vein's end
                        // toward the earlier one's.
                        w = (w + step + edgeCount) % edgeCount;
                        if (w == va.endIndex) break;
                        loop.Add(w);
                    }
                    if (guard <= 0) { r.failReason = "panel walk ran away"; return false; }

                    if (va.endIndex != loop[0]) loop.Add(va.endIndex);
                    for (int m = va.ring.Count - 1; m >= 0; m--) loop.Add(va.ring[m]);

                    if (!AddPanel(pts, loop, r.tris)) { r.failReason = "a panel would not close cleanly"; return false; }
                }
            }
            return true;
        }

        // Triangulate one closed panel and append its triangles; false if any
        // part of it was left out.
        static bool AddPanel(List<Vector2> pts, List<int> loop, List<int> tris)
        {
            // An empty loop counts as closed. One or two points cannot be triangulated, so they
            // are reported as a failure.
            if (loop.Count < 3) return loop.Count == 0;

            // CCW orientation for the triangulator
            List<Vector2> chain = new List<Vector2>(loop.Count);
            for (int k = 0; k < loop.Count; k++) chain.Add(pts[loop[k]]);
            // Both lists are reversed together so triangulator indices still map back through
            // loop.
            if (LeafContour.SignedArea(chain) < 0f) { chain.Reverse(); loop.Reverse(); }

            int missed;
            List<int> ct = LeafTriangulator.TriangulateBest(chain, out missed);
            if (missed > 0) return false;
            for (int k = 0; k < ct.Count; k++) tris.Add(loop[ct[k]]);
            return true;
        }

        static bool OnChainA(int edge, int iB, int lenA, int n)
        {
            return (edge - iB + n) % n < lenA;
        }

        static bool RayHit(List<Vector2> poly, Vector2 o, Vector2 d,
                           out int edge, out float s, out Vector2 hit)
        {
            edge = -1; s = 0f; hit = o;
            float best = float.MaxValue;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 e = poly[i];
                Vector2 ed = poly[(i + 1) % n] - e;
                float den = LeafTriangulator.Cross(d, ed);
                if (Mathf.Abs(den) < 1e-12f) continue;
                Vector2 w = e - o;
                float t = LeafTriangulator.Cross(w, ed) / den;
                float u = LeafTriangulator.Cross(w, d) / den;
                // t is the distance along the ray in units of d and u is the position along the
                // edge. Hits at the ray origin itself are rejected.
                if (t <= 1e-7f || u < 0f || u > 1f) continue;
                if (t < best) { best = t; edge = i; s = u; }
            }
            if (edge < 0) return false;
            hit = o + d * best;
            return true;
        }

        // every outline edge that `from` -> `v.end` might cross, except the
        // ones it ends on
        static bool VeinClear(List<Vector2> poly, Vector2 from, Vein v)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                // The vein ends on this edge, so it touches it at its own end point.
                if (v.edge >= 0 && i == v.edge) continue;
                // the vein's own endpoint vertex sits on two separate edges; a
                // vein that ends on one vertex has no business crossing either
                if (v.vertex >= 0)
                {
                    int j = (i + 1) % poly.Count;
                    if (i == v.vertex || j == v.vertex) continue;
                }
                if (SegCross(from, v.end, poly[i], poly[(i + 1) % poly.Count])) return false;
            }
            // Proper crossings miss a vein that only grazes vertices, so its midpoint must also
            // lie inside.
            return Inside(poly, (from + v.end) * 0.5f);
        }

        public static bool SegCross(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
        {
            float d1 = LeafTriangulator.Cross(p2 - p1, q1 - p1);
            float d2 = LeafTriangulator.Cross(p2 - p1, q2 - p1);
            float d3 = LeafTriangulator.Cross(q2 - q1, p1 - q1);
            float d4 = LeafTriangulator.Cross(q2 - q1, p2 - q1);
            // Only strict crossings count. Collinear or touching segments return false.
            return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f)) &&
                   ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
        }

        public static bool Inside(List<Vector2> poly, Vector2 p)
        {
            bool inside = false;
            int n = poly.Count;
            // Even-odd ray cast toward +x. The strict > on y keeps a vertex lying on the ray from
            // being counted twice.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }

    public class LeafVeinResult
    {
        public List<Vector2> points = new List<Vector2>();
        public List<int> tris = new List<int>();
        public int edgeCount;          // the outline occupies indices [0, edgeCount)
        public int baseIndex;          // outline points at the two ends of the midrib
        public int tipIndex;
        public int veins;
        public int midribPoints;
        public string failReason = "";
    }
}
