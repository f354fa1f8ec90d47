using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ribbon tool's path in WORLD space, sampled densely along a curve through the stored control points.
/// Stretches between dots are curved (CentripetalCR), or follow the author's handles (Bezier) where a dot has them.
/// Every dot lies exactly ON the curve.
/// </summary>
public class RibbonPathCurve
{
    /// <summary>How many samples a strand is allowed to end up with.</summary>
    public const int MaxSamples = 256;

    public readonly List<Vector3> pos = new List<Vector3>();   // where the ribbon's CENTRE runs
    public readonly List<Vector3> nrm = new List<Vector3>();   // the surface's outward normal AT the centre, UNIT length
    public readonly List<float> arc = new List<float>();   // arc[i] = world distance from pos[0] to pos[i]
    public readonly List<float> ctrlParam = new List<float>();   // the curve parameter of each sample

    // (control-point index + within-segment fraction)
    public readonly List<bool> sharpAt = new List<bool>();   // sharpAt[i] is true where the sample sits on a sharp point
    public readonly List<bool> nearFloat = new List<bool>();
    public readonly List<int> pieceFrom = new List<int>();    // inclusive sample range per piece
    public readonly List<int> pieceTo = new List<int>();
    public readonly List<Vector2> middleGaps = new List<Vector2>();
    public float floatReach;                 // how far a floating sample searches for the surface
    public int airborne;                   // floating samples that found NO surface, left at their floating height
    public float length;                   // total arc length
    public bool closed;                    // the path runs as a ring
    public bool mirrored;                  // built from a mirrored copy of the points

    public float modelSize = 1f;             // the size of the model in world units
    public float stampWidth = -1f;             // the width the path was stamped at. -1 = not recorded.

    public HashSet<long> dotPieces;      // every piece a DOT itself stands on
    public HashSet<long> snapPieces;     // the dots' pieces plus every one they touch. the snap SEARCHES these
    public HashSet<long> allowedPieces;  // dot pieces, plus every piece a SAMPLE really snapped to

    public bool loopCut;                 // a ring cut open at its first sharp point. `closed` stays true, so use IsClosedLoop(), not `closed`

    public bool stampPiece;
    public bool stampFlip;

    public int Count => pos.Count;
    public bool Usable => pos.Count >= 2 && length > 1e-6f;

    /// <summary>Build the world-space curve from the stored model points. `snap` re-finds the surface;
    /// `mirror` non-null builds the mirrored copy of the path; `splitAtSharp` cuts the strand into pieces at sharp
    /// points, and false keeps it one piece.</summary>
    public static RibbonPathCurve Build(RibbonPathData d, Transform root, int raycastMask, bool snap = true, SymmetrySettings mirror = null, bool splitAtSharp = false)
    {
        var c = new RibbonPathCurve();
        if (d == null || root == null || d.Count == 0) return c;

        // Floored so that the step and reach derived from it never reach zero.
        c.modelSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));

        c.mirrored = mirror != null;

        // How far a floating sample searches for the surface: generous against `width`.
        c.floatReach = Mathf.Max(d.width * c.modelSize * 3f, c.modelSize * 0.05f);

        int n = d.Count;
        c.closed = d.LoopsAsCurve && n >= 3;

        // a ring with a sharp point is cut open there
        int from = 0;
        if (c.closed && splitAtSharp)
        {
            for (int i = 0; i < n; i++)
            {
                if (d.IsSharp(i)) { from = i; c.loopCut = true; break; }
            }
        }

        var pts = new Vector3[n];
        var nr = new Vector3[n];
        var sharp = new bool[n];
        var near = new bool[n];
        var hasH = new bool[n];
        var tipIn = new Vector3[n];   // handle tips in world space
        var tipOut = new Vector3[n];
        d.Pad();
        for (int i = 0; i < n; i++)
        {
            // Rotating by `from` makes the cut sharp point index 0, so the cut ring starts and
            // ends there.
            int ii = (i + from) % n;               // every index below is LOOP order
            sharp[i] = d.IsSharp(ii);
            near[i] = d.IsFloating(ii);
            pts[i] = NotesProjection.ModelLocalToWorld(root, d.points[ii]);
            hasH[i] = d.HasHandles(ii);
            if (hasH[i])
            {
                tipIn[i] = NotesProjection.ModelLocalToWorld(root, d.points[ii] + d.handleIn[ii]);
                tipOut[i] = NotesProjection.ModelLocalToWorld(root, d.points[ii] + d.handleOut[ii]);
                if (mirror != null) { tipIn[i] = mirror.MirrorPoint(tipIn[i]); tipOut[i] = mirror.MirrorPoint(tipOut[i]); }
            }
            // Points without a stored normal fall back to model up.
            Vector3 m = ii < d.normals.Count ? d.normals[ii] : Vector3.up;
            Vector3 w = root.TransformDirection(m);
            nr[i] = w.sqrMagnitude > 1e-12f ? w.normalized : Vector3.up;
            if (mirror != null)
            {
                pts[i] = mirror.MirrorPoint(pts[i]);
                Vector3 nn = mirror.MirrorDirection(nr[i]);
                nr[i] = nn.sqrMagnitude > 1e-12f ? nn.normalized : nr[i];   // normal too, else the ribbon twists
            }
        }

        if (n == 1)  // a single point: no segment
        {
            c.pos.Add(pts[0]); c.nrm.Add(nr[0]); c.arc.Add(0f); c.ctrlParam.Add(0f);
            c.sharpAt.Add(false); c.nearFloat.Add(near[0]);
            return c;
        }

        // ── CURVE THROUGH THE DOTS
        int segments = c.closed ? n : n - 1;

        // Subdivide evenly along each
        var perSeg = new int[segments];
        float step = c.modelSize * 0.008f;
        int total = 1;
        for (int s = 0; s < segments; s++)
        {
            float len = (pts[(s + 1) % n] - pts[s]).magnitude;
            // A step of 0.8% of model size, clamped to 3..48 samples per segment. Example: a
            // segment 0.1 long on a model of size 1 gives ceil(12.5) = 13.
            perSeg[s] = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(1e-6f, step)), 3, 48);
            total += perSeg[s];
        }
        // Per-segment counts are scaled down, not truncated, so every segment keeps at least one
        // sample. Example: total 513 gives k = 255/512, so a 48-sample segment becomes 23.
        if (total > MaxSamples)   // keep the SHAPE. never clip the tail.
        {
            float k = (MaxSamples - 1f) / (total - 1f);
            // Flooring with a minimum of 1 can still leave the total above MaxSamples when there
            // are many short segments; Decimate catches that afterwards.
            for (int s = 0; s < segments; s++) perSeg[s] = Mathf.Max(1, Mathf.FloorToInt(perSeg[s] * k));
        }

        for (int s = 0; s < segments; s++)
        {
            int i0 = s, i1 = (s + 1) % n;
            bool prevReal = c.closed || i0 > 0;        // a neighbour that EXISTS; otherwise the phantom is the mirror
            bool nextReal = c.closed || i1 < n - 1;

            Vector3 p1 = pts[i0], p2 = pts[i1];
            // At an open end or a sharp point, the missing neighbour is p1 reflected through p2.
            // That keeps the tangent along the chord, so a sharp point gets no rounding from the
            // far side.
            Vector3 p0 = prevReal && !sharp[i0] ? pts[(i0 - 1 + n) % n] : p1 * 2f - p2;
            Vector3 p3 = nextReal && !sharp[i1] ? pts[(i1 + 1) % n] : p2 * 2f - p1;

            int ns = perSeg[s];
            // Every segment after the first skips j = 0, because that sample equals the previous
            // segment's j = ns. On a ring, the last segment's end repeats pos[0].
            bool first = s != 0;                       // a SHARED end is the previous segment's last sample
            bool seg = near[i0] || near[i1];           // the whole segment floats if either end does
            bool pinned = hasH[i0] || hasH[i1];        // any handle on this segment makes it a Bezier

            // The tangent at each END: the handle where there is one, else the Catmull-Rom tangent.
            Vector3 o0 = hasH[i0] ? tipOut[i0] : p1 + (p2 - p0) / 6f;    // leaving point i0
            Vector3 i1b = hasH[i1] ? tipIn[i1] : p2 - (p3 - p1) / 6f;     // arriving at point i1

            for (int j = first ? 1 : 0; j <= ns; j++)
            {
                float f = j / (float)ns;
                c.pos.Add(pinned ? Bezier(p1, o0, i1b, p2, f) : CentripetalCR(p0, p1, p2, p3, f));
                Vector3 nn = Vector3.Slerp(nr[i0], nr[i1], f);
                c.nrm.Add(nn.sqrMagnitude > 1e-12f ? nn.normalized : nr[i0]);
                // ctrlParam is given in the original point order. Adding `from` undoes the
                // rotation made when a ring is cut at its first sharp point. Example: n = 5, from
                // = 3, s = 0 gives 3.x.
                c.ctrlParam.Add((s + from) % n + f);
                // Only a segment's end samples can be marked. On a cut ring both the first and the
                // last sample sit on the cut point.
                bool piecesAtProbe = (j == 0 || j == ns) && sharp[j == 0 ? i0 : i1];   // a piece STARTS at a sharp point
                c.sharpAt.Add(piecesAtProbe);
                c.nearFloat.Add(seg);
            }
        }

        if (c.pos.Count > MaxSamples) c.Decimate(MaxSamples);

        if (snap)
        {
            PathPieceLock plock = PathPieceLock.Active;
            if (plock != null && plock.On)
            {
                c.dotPieces = plock.PiecesAt(pts, near);            // where each DOT really stands
                c.snapPieces = plock.WithTouching(c.dotPieces);     // PLUS every piece they touch
            }
            // Snapping runs after Decimate, so at most MaxSamples rays are cast. It runs before
            // SmoothNormals, so the hit normals get smoothed.
            c.SnapToSurface(raycastMask);   // before SMOOTHING, so smoothing runs on the real shape
        }

        // The duplicated closing sample may have snapped to a slightly different hit. Forcing it
        // back onto pos[0] keeps the ring seamless.
        if (c.closed && c.pos.Count > 1)
        {
            // This must come after snapping and before RebuildArc, or `length` would include a
            // seam gap.
            c.pos[c.pos.Count - 1] = c.pos[0];
            c.nrm[c.nrm.Count - 1] = c.nrm[0];
        }

        c.SmoothNormals(2);
        c.RebuildArc();
        c.BuildPieces(splitAtSharp);
        return c;
    }

    public static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float f)
    {
        float u = 1f - f;
        return a * (u*u*u) + b * (3f*u*u*f) + c * (3f*u*f*f) + d * (f*f*f);
    }

    /// <summary>The world-space handle tips at point `i`: its own handles if it has them, otherwise the tangents the
    /// curve takes through its neighbours. hasIn / hasOut tell which side has a segment.</summary>
    public static void AutoHandles(RibbonPathData d, Transform root, int i, out Vector3 tipIn, out Vector3 tipOut, out bool hasIn, out bool hasOut)
    {
        tipIn = tipOut = Vector3.zero;
        hasIn = hasOut = false;
        if (d == null || root == null || i < 0 || i >= d.Count) return;

        d.Pad();
        int n = d.Count;
        bool ring = d.LoopsAsCurve && n >= 3;
        Vector3 here = NotesProjection.ModelLocalToWorld(root, d.points[i]);
        if (d.HasHandles(i))
        {
            tipIn = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleIn[i]);
            tipOut = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleOut[i]);
            hasIn = ring || i > 0;
            hasOut = ring || i < n - 1;
            return;
        }
        if (n < 2) return;

        bool prevReal = ring || i > 0;
        bool nextReal = ring || i < n - 1;
        Vector3 prev = prevReal ? NotesProjection.ModelLocalToWorld(root, d.points[(i - 1 + n) % n]) : here;
        Vector3 next = nextReal ? NotesProjection.ModelLocalToWorld(root, d.points[(i + 1) % n]) : here;
        bool sharp = d.IsSharp(i);
        if (nextReal)
        {
            Vector3 before = prevReal && !sharp ? prev : here * 2f - next;
            tipOut = here + (next - before) / 6f;
            hasOut = true;
        }
        if (prevReal)
        {
            Vector3 after = nextReal && !sharp ? next : here * 2f - prev;
            tipIn = here - (after - prev) / 6f;
            hasIn = true;
        }
    }

    // Centripetal Catmull-Rom between p1 and p2
    private static Vector3 CentripetalCR(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float f)
    {
        // Knot spacing uses the square root of the distance (centripetal). This avoids cusps and
        // self-loops when neighbouring dots are spaced very unevenly.
        float t0 = 0f, t1 = t0 + Knot(p0, p1), t2 = t1 + Knot(p1, p2), t3 = t2 + Knot(p2, p3);
        float t  = Mathf.Lerp(t1, t2, f);

        Vector3 a = Mix(p0, p1, t0, t1, t);
        Vector3 b = Mix(p1, p2, t1, t2, t);
        Vector3 e = Mix(p2, p3, t2, t3, t);
        Vector3 ab = Mix(a, b, t0, t2, t);
        Vector3 be = Mix(b, e, t1, t3, t);
        return Mix(ab, be, t1, t2, t);
    }

    // sqrt(length) knot, FLOORED so coincident points never give a zero span.
    private static float Knot(Vector3 a, Vector3 b) => Mathf.Max(1e-4f, Mathf.Sqrt((b - a).magnitude));

    // One of CentripetalCR's interpolation steps between knots ta and tb.
    private static Vector3 Mix(Vector3 a, Vector3 b, float ta, float tb, float t)
    {
        float span = tb - ta;
        // A near-zero span returns `a` so that nothing is divided by zero; the Knot floor normally
        // prevents this anyway.
        return Mathf.Abs(span) < 1e-9f ? a : a * ((tb - t) / span) + b * ((t - ta) / span);
    }

    private void Decimate(int max)
    {
        var p = new List<Vector3>(pos); var n = new List<Vector3>(nrm); var a = new List<float>(ctrlParam);
        var s = new List<bool>(sharpAt); var f = new List<bool>(nearFloat);
        pos.Clear(); nrm.Clear(); ctrlParam.Clear(); sharpAt.Clear(); nearFloat.Clear();
        int prev = -1;
        for (int k = 0; k < max; k++)
        {
            // Samples are picked evenly by index, not by distance; k = 0 and k = max-1 always keep
            // the first and last samples. Example: 300 samples into 256 gives i =
            // round(k*299/255).
            int i = Mathf.RoundToInt(k * (p.Count - 1f) / (max - 1f));
            bool piecesHere = false;
            // A sharp flag on any skipped sample moves onto the next kept sample, so a piece cut
            // is never lost.
            for (int j = prev + 1; j <= i; j++) if (s[j]) piecesHere = true;    // keep a sharp mark from any skipped sample
            pos.Add(p[i]); nrm.Add(n[i]); ctrlParam.Add(a[i]); sharpAt.Add(piecesHere);
            nearFloat.Add(i < f.Count && f[i]);
            prev = i;
        }
    }

    /// <summary>
    /// Moves each sample onto the nearest surface hit along its normal. Floating samples search as far as floatReach,
    /// the others half the model size. Hits on pieces outside snapPieces are refused. A sample that finds nothing stays
    /// where it is, and a floating one is counted as airborne.
    /// </summary>
    public void SnapToSurface(int mask)
    {
        float reach = modelSize * 0.5f;
        float farFly = Mathf.Max(1e-5f, floatReach);
        airborne = 0;
        PathPieceLock plock = PathPieceLock.Active;
        bool clockOpen = plock != null && plock.On && snapPieces != null && snapPieces.Count > 0;

        // A dot is sitting on its pieces for certain.
        if (dotPieces != null && dotPieces.Count > 0) allowedPieces = new HashSet<long>(dotPieces);

        for (int i = 0; i < pos.Count; i++)
        {
            Vector3 sample = pos[i];
            Vector3 n = nrm[i];
            bool highGround = i < nearFloat.Count && nearFloat[i];
            float budget = highGround ? farFly : reach;
            // The ray starts `budget` above the sample and travels 2*budget, so it finds surface
            // within ±budget along the normal.
            RaycastHit[] hits = PathRayMarch.AllHits(sample + n * budget, -n, budget * 2f, mask);
            if (hits == null || hits.Length == 0) { if (highGround) airborne++; continue; }

            float best = float.MaxValue; int bestHit = -1; long bestPiece = -1;
            for (int h = 0; h < hits.Length; h++)
            {
                // Hits whose normal is close to perpendicular to, or opposite, the sample's normal
                // are refused. This keeps the ribbon off the back side of thin parts.
                if (Vector3.Dot(hits[h].normal, n) < 0.1f) continue;   // skip a face turned away
                float d2 = (hits[h].point - sample).sqrMagnitude;      // nearest hit wins
                // Checked before the piece lookup, so samplesKeptOff only counts hits that were
                // closer than the best so far.
                if (d2 >= best) continue;
                long piece = -1;
                if (clockOpen)
                {
                    piece = plock.PieceOfHit(hits[h]);
                    if (piece >= 0 && !snapPieces.Contains(piece))
                    {
                        plock.samplesKeptOff++;
                        continue;
                    }
                }
                best = d2; bestHit = h; bestPiece = piece;
            }
            if (bestHit < 0) { if (highGround) airborne++; continue; }   // every surface hit here lay off-limits. left floating.
            if (bestPiece >= 0 && allowedPieces != null) allowedPieces.Add(bestPiece);
            pos[i] = hits[bestHit].point; nrm[i] = hits[bestHit].normal;
        }
    }

    public void SmoothNormals(int passes)
    {
        int count = nrm.Count;
        if (count < 3) return;
        for (int p = 0; p < passes; p++)
        {
            var src = new List<Vector3>(nrm);
            for (int i = 0; i < count; i++)
            {
                int a = i - 1, b = i + 1;
                if (closed)
                {
                    // the seam: i == count-1 is a COPY of i == 0, so it averages with i == 1, not with the duplicate.
                    if (i == 0 || i == count - 1) { a = count - 2; b = 1; }
                }
                else
                {
                    // Open ends keep their own normals, which pins the ribbon's end orientation.
                    if (i == 0 || i == count - 1) continue;
                }
                Vector3 avg = src[i] * 0.5f + (src[a] + src[b]) * 0.25f;
                nrm[i] = avg.sqrMagnitude > 1e-12f ? avg.normalized : src[i];
            }
        }
    }

    public void RebuildArc()
    {
        arc.Clear();
        float acc = 0f;
        for (int i = 0; i < pos.Count; i++)
        {
            if (i > 0) acc += (pos[i] - pos[i - 1]).magnitude;
            arc.Add(acc);
        }
        length = acc;
    }

    /// <summary>Cut the strand into pieces at every sharp sample; neighbouring pieces share the sample they are cut at.
    /// Without splitAtSharp the whole strand is one piece.</summary>
    private void BuildPieces(bool splitAtSharp)
    {
        pieceFrom.Clear(); pieceTo.Clear();
        int last = pos.Count - 1;                 // every piece is an inclusive [from, to] run of SAMPLE indices.
        if (last < 1) return;
        if (!splitAtSharp) { pieceFrom.Add(0); pieceTo.Add(last); return; }

        int from = 0;
        // Sharp flags on the first and last samples are ignored, since a cut there would make a
        // piece of zero length.
        for (int i = 1; i < last; i++)
            if (sharpAt[i])
            {
                pieceFrom.Add(from); pieceTo.Add(i);
                from = i;
            }

        pieceFrom.Add(from); pieceTo.Add(last);
    }

    /// <summary>True only for a ring that is still a ring: closed AND uncut AND running as one piece. A cut loop keeps
    /// closed=true, so `closed` alone is not the answer.</summary>
    public bool IsClosedLoop() => closed && !loopCut && pieceFrom.Count == 1;

    public bool HasSelfOverlap(float widthWorld)
    {
        int n = pos.Count;
        if (n < 4 || widthWorld <= 0f) return false;

        float r2 = widthWorld * widthWorld;
        // Pairs less than 2.5 widths apart along the path are skipped, since neighbouring samples
        // are always within the width.
        float nearArc = widthWorld * 2.5f;
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 2; j < n; j++)
            {
                float d = arc[j] - arc[i];
                if (d < nearArc) continue; // consecutive run
                // On a ring, pairs close to each other across the seam are neighbours along the
                // path, not an overlap.
                if (closed && length - d < nearArc) continue; // ring near itself around the seam
                if ((pos[j] - pos[i]).sqrMagnitude < r2) return true;
            }
        }
        return false;
    }

    // Samples where the strand bends tighter than half the ribbon's width.
    public void TightBends(float halfWidthWorld, List<int> into)
    {
        if (into == null) return;
        into.Clear();
        int n = pos.Count;
        if (n < 3 || halfWidthWorld <= 0f) return;

        const float minKink = 0.001f;   // radians
        for (int i = 1; i < n - 1; i++)
        {
            if (sharpAt[i]) continue;    // a sharp point is an intended corner
            Vector3 toIn = pos[i] - pos[i - 1], toOut = pos[i + 1] - pos[i];
            float lenIn = toIn.magnitude, lenOut = toOut.magnitude;
            if (lenIn < 1e-7f || lenOut < 1e-7f) continue;

            float kink = Vector3.Angle(toIn, toOut) * Mathf.Deg2Rad;
            if (kink < minKink) continue;

            // bend radius from the mean segment length and the turn angle
            float bend = (lenIn + lenOut) * 0.5f / kink;
            if (bend < halfWidthWorld) into.Add(i);
        }
    }

    // ── TRAVEL ────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The centreline at arc length `s`, its surface normal and its tangent there. `s` is clamped to the strand
    /// (wrapped on a ring).
    /// </summary>
    public void Evaluate(float s, out Vector3 p, out Vector3 n, out Vector3 t)
    {
        p = Vector3.zero;
        n = Vector3.up;
        t = Vector3.right;
        if (pos.Count == 0) return;
        if (pos.Count == 1) { p = pos[0]; n = nrm[0]; return; }

        // On a ring, Repeat wraps s before the clamp; an open path is only clamped.
        if (closed && length > 1e-6f) s = Mathf.Repeat(s, length);
        s = Mathf.Clamp(s, 0f, length);
        int lo = 0, hi = pos.Count - 1;
        // Binary search for the last i with arc[i] <= s. hi starts at Count-1, so i + 1 is always
        // valid.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (arc[mid] <= s) lo = mid; else hi = mid;
        }
        int i = lo;

        float span = arc[i + 1] - arc[i];
        Vector3 d = pos[i + 1] - pos[i];
        t = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.right;
        float f = span > 1e-9f ? Mathf.Clamp01((s - arc[i]) / span) : 0f;
        p = pos[i] + d * f;

        Vector3 m = Vector3.Lerp(nrm[i], nrm[i + 1], f);
        n = m.sqrMagnitude > 1e-12f ? m.normalized : Vector3.up;
    }

    /// <summary>
    /// The direction across the strand: the cross product of tangent and normal, or up where they are parallel.
    /// </summary>
    public static Vector3 Up(Vector3 t, Vector3 n)
    {
        Vector3 b = Vector3.Cross(t, n);
        // degenerate where tangent and normal are parallel
        return b.sqrMagnitude > 1e-12f ? b.normalized : Vector3.up;
    }
}
