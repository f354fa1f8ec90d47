using System;
using System.Collections.Generic;
using UnityEngine;

// -----------------------------------------------------------------------------
// TRACK KITS.
//
// A track can carry kit pieces besides its middle brush: end pieces at the
// start and end, a corner piece where the track turns sharply, and every now
// and then an accent on a plain vertex. Build places them and works out which
// ranges of the track are left for the middle brush.
// -----------------------------------------------------------------------------
public class RibbonKitBuilder : MonoBehaviour
{
    public RibbonBrushLibrary library;

    public int snapSamples = 7;
    public float cornerGapFraction = 0.42f;
    public float maxEndsFraction = 0.9f;

    // Diagnostics, reset on every Build.
    public int lastStarts, lastEnds, lastCorners, lastAccents, lastMiddleRanges;
    public string lastProblem = "";

    /// <summary>
    /// Only brushes that are usable and not PBR Controls regions can serve as kit pieces; anything
    /// else resolves to null so its slot stays empty.
    /// </summary>
    private RibbonBrush Find(string name)
    {
        if (string.IsNullOrEmpty(name) || library == null) return null;
        RibbonBrush b = library.Find(name);
        return (b != null && b.IsUsable() && !b.pbrControls) ? b : null;
    }

    // The whole construction. Reads d (spans, sizes, kit names); fills pieces
    // and middleRanges; writes curve.middleGaps. True if the kit path worked
    // and middleRanges - possibly empty - must decide what the middle gets.
    public bool Build(RibbonPathData d, RibbonPathCurve curve,
        List<RibbonKitPiece> pieces, List<Vector2> middleRanges)
    {
        lastProblem = "";
        lastStarts = lastEnds = lastCorners = lastAccents = lastMiddleRanges = 0;
        // False means the kit path was not taken at all, so middleRanges was never touched and the
        // caller falls back to its own middle.
        if (d == null || curve == null || !curve.Usable || !d.HasKit) return false;
        curve.middleGaps.Clear();

        float total = curve.length;
        // A closed track has no start or end, so the span is the whole length and both end pieces
        // are skipped.
        bool closed = curve.IsClosedLoop() || d.LoopsAsCurve;
        float aS = closed ? 0f : Mathf.Clamp01(d.spanStart) * total;
        float aE = closed ? total : Mathf.Clamp01(d.spanEnd) * total;
        // An empty or inverted span, for example spanStart 0.6 with spanEnd 0.4, leaves nothing to
        // build on.
        if (aE - aS <= 1e-6f) return false;

        float W = RibbonPathBaker.WidthWorld(d, curve);
        RibbonBrush bs = closed ? null : Find(d.kitStart);
        RibbonBrush be = closed ? null : Find(d.kitEnd);
        // End size is a multiple of the track width, clamped to 0.1..8; each end's length follows
        // from its brush aspect.
        float ends = W * Mathf.Clamp(d.kitEndSize, 0.1f, 8f);
        float lenS = bs != null ? ends * bs.Aspect() : 0f;
        float lenE = be != null ? ends * be.Aspect() : 0f;

        // Two ends may not fight over one track.
        float room = (aE - aS) * maxEndsFraction;
        // Scaling both lengths by one factor keeps their ratio. With a span of 10, room is 9, so
        // ends of 6 and 4 become 5.4 and 3.6.
        if (lenS + lenE > room && lenS + lenE > 1e-7f)
        {
            float q = room / (lenS + lenE);
            lenS *= q; lenE *= q;
        }

        if (bs != null && lenS > 1e-6f)
        {
            RibbonKitPiece p = BentPiece(curve, aS, aS + lenS, ends, bs, 0, false);
            if (p != null) { pieces.Add(p); lastStarts++; }
        }
        if (be != null && lenE > 1e-6f)
        {
            // The end piece is laid backwards from aE, so it finishes exactly at the end of the
            // span.
            RibbonKitPiece p = BentPiece(curve, aE - lenE, aE, ends, be, 1, false);
            if (p != null) { pieces.Add(p); lastEnds++; }
        }

        RibbonBrush cl = Find(d.kitCornerL);
        RibbonBrush cr = Find(d.kitCornerR);
        RibbonBrush acc = Find(d.kitAccent);
        List<Vector2> gaps = new List<Vector2>();

        if (cl != null || cr != null || acc != null)
        {
            int total_ = curve.Count;
            // On a loop the last sample repeats the first, so the scan stops one sample sooner.
            int dupeLimit = closed ? total_ - 2 : total_ - 1;
            int seen = 0;
            int every = Mathf.Max(1, d.kitAccentEvery);
            int mask = OrientationGizmo.PaintRaycastMask();
            float lastTurn = float.NaN;   // a vertex may show up as two samples

            for (int i = 0; i <= dupeLimit; i++)
            {
                // The first and last samples of an open track are the track ends, never corners or
                // accents.
                if (!closed && (i == 0 || i == total_ - 1)) continue;
                if (i >= curve.ctrlParam.Count) break;
                float cp = curve.ctrlParam[i];
                float turn = Mathf.Round(cp);
                // Only samples whose control parameter is a whole number sit on a vertex; anything
                // else lies inside a span.
                if (Mathf.Abs(cp - turn) > 0.001f) continue;          // on a span
                if (turn == lastTurn) continue;                       // same vertex again
                lastTurn = turn;

                float s = curve.arc[i];
                // Vertices that fall under an end piece get no corner and no accent.
                if (s < aS + lenS - 1e-6f || s > aE - lenE + 1e-6f) continue;

                Vector3 p = curve.pos[i], up = curve.nrm[i];
                // On a loop the neighbour before sample 0 is total_-2, because total_-1 repeats
                // sample 0.
                int pi = i > 0 ? i - 1 : (closed ? total_ - 2 : i);
                int ni = i < total_ - 1 ? i + 1 : (closed ? 1 : i);
                // Coincident neighbours give a zero direction, so the outgoing direction stands in
                // for the incoming one.
                Vector3 tIn = (p - curve.pos[pi]); tIn = tIn.sqrMagnitude > 1e-14f ? tIn.normalized : (curve.pos[ni] - p).normalized;
                Vector3 tOut = (curve.pos[ni] - p); tOut = tOut.sqrMagnitude > 1e-14f ? tOut.normalized : tIn;

                // Corner sharpness is the curve's own per-sample flag.
                bool sharp = i < curve.sharpAt.Count && curve.sharpAt[i];

                if (sharp)
                {
                    // The sign of the turn about the surface normal decides left or right. If only
                    // one corner brush is set, it serves both turns and is mirrored on the other
                    // side.
                    bool left = Vector3.Dot(Vector3.Cross(tIn, tOut), up) >= 0f;
                    RibbonBrush brush = left ? (cl != null ? cl : cr) : (cr != null ? cr : cl);
                    if (brush == null) continue;
                    bool mirror = left ? cl == null : cr == null;   // the other one, flipped
                    float sizeQ = W * Mathf.Clamp(d.kitCornerSize, 0.1f, 8f);
                    float cLen = sizeQ * brush.Aspect();
                    // On a full reversal tIn+tOut cancels out, so the incoming direction is used
                    // instead.
                    Vector3 along = tIn + tOut; if (along.sqrMagnitude < 1e-8f) along = tIn;
                    RibbonKitPiece pc = RigidPiece(curve, p, up, along, d.kitTurn,
                        cLen, sizeQ, brush, left ? 2 : 3, mirror, mask);
                    if (pc != null)
                    {
                        pc.arcOnTrack = s;
                        pieces.Add(pc); lastCorners++;
                        if (d.kitGapAtCorners)
                        {
                            // The gap covers a fraction of the corner piece's larger side on each
                            // side of the vertex. With a size of 2 and 0.42, the gap reaches 0.84
                            // each way.
                            float half = Mathf.Max(cLen, sizeQ) * cornerGapFraction;
                            gaps.Add(new Vector2(s - half, s + half));
                            // A loop's arc is circular, so a gap reaching past the seam
                            // is two gaps, one at each end of the track.
                            if (closed && s - half < 0f) gaps.Add(new Vector2(total + s - half, total));
                            if (closed && s + half > total) gaps.Add(new Vector2(0f, (s + half) - total));
                        }
                    }
                }
                else if (acc != null)
                {
                    // seen counts every plain vertex in span, so with every=3 the 1st, 4th, 7th…
                    // get an accent.
                    if (seen++ % every != 0) continue;
                    float sizeQ = W * Mathf.Clamp(d.kitAccentSize, 0.1f, 8f);
                    float aLen = sizeQ * acc.Aspect();
                    RibbonKitPiece pc = RigidPiece(curve, p, up, tIn + tOut, d.kitTurn,
                        aLen, sizeQ, acc, 4, false, mask);
                    if (pc != null) { pc.arcOnTrack = s; pieces.Add(pc); lastAccents++; }
                }
            }
        }

        // The gaps are published on the curve even when no middle range is produced.
        curve.middleGaps.AddRange(gaps);

        // The middle is what is LEFT of each piece of the curve between the
        // two ends, minus the gaps at the corners.
        for (int k = 0; k < curve.pieceFrom.Count; k++)
        {
            float a0 = curve.arc[curve.pieceFrom[k]];
            float a1 = curve.arc[curve.pieceTo[k]];
            // Each curve piece is trimmed to the part between the two end pieces; a piece lying
            // wholly under an end is dropped.
            float x0 = Mathf.Max(a0, aS + lenS);
            float x1 = Mathf.Min(a1, aE - lenE);
            if (x1 - x0 <= 1e-6f) continue;
            SubtractGaps(x0, x1, gaps, middleRanges);
        }
        lastMiddleRanges = middleRanges.Count;
        return true;
    }

    // [lo,hi] minus the gaps (each gap runs from x to y); what remains is
    // added to into.
    private static void SubtractGaps(float lo, float hi,
        List<Vector2> gaps, List<Vector2> into)
    {
        // The gaps are sorted in place by their start, which the sweep below depends on.
        // Overlapping gaps merge because cur only ever moves forward.
        gaps.Sort((x, y) => x.x.CompareTo(y.x));
        float cur = lo;
        for (int i = 0; i < gaps.Count; i++)
        {
            Vector2 g = gaps[i];
            if (g.y <= cur || g.x >= hi) continue;
            // Slivers of 1e-6 or less are not emitted, either before a gap or at the tail.
            if (g.x > cur + 1e-6f) into.Add(new Vector2(cur, g.x));
            cur = Mathf.Max(cur, g.y);
            if (cur >= hi) return;
        }
        if (hi - cur > 1e-6f) into.Add(new Vector2(cur, hi));
    }

    // A kit piece that BENDS AS THE TRACK DOES, sampled along the track
    // between the arcs a and b.
    public RibbonKitPiece BentPiece(RibbonPathCurve track, float a, float b,
        float width, RibbonBrush brush, int kind, bool flip)
    {
        float len = b - a;
        if (len <= 1e-6f) return null;
        // The sample step is 0.4% of the model size, clamped to 4..64 samples.
        int n = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(1e-6f, track.modelSize * 0.004f)) + 1, 4, 64);
        RibbonPathCurve c = NewPieceCurve(track, width, flip);
        for (int i = 0; i < n; i++)
        {
            Vector3 p, nn, tn;
            // Samples run evenly from a to b inclusive, so the piece follows every bend the track
            // makes there.
            track.Evaluate(Mathf.Lerp(a, b, i / (float)(n - 1)), out p, out nn, out tn);
            AddSample(c, p, nn, i);
        }
        return Finish(c, brush, kind, (a + b) * 0.5f, width);
    }

    // A straight piece centred on pt, laid along dir (flattened onto the
    // surface plane and turned by turnDeg about nn), then snapped to the
    // surface with the given raycast mask.
    public RibbonKitPiece RigidPiece(RibbonPathCurve track, Vector3 pt, Vector3 nn,
        Vector3 dir, float turnDeg, float length, float width, RibbonBrush brush,
        int kind, bool flip, int mask)
    {
        if (length <= 1e-6f) return null;
        // dir is projected onto the plane of nn. If it is parallel to nn, any perpendicular is
        // taken, using up or right depending on which is not close to nn.
        Vector3 sd = dir - nn * Vector3.Dot(dir, nn);
        if (sd.sqrMagnitude < 1e-12f)
            sd = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.9f ? Vector3.up : Vector3.right);
        sd = sd.normalized;
        if (Mathf.Abs(turnDeg) > 0.01f) sd = Quaternion.AngleAxis(turnDeg, nn) * sd;

        int samples = Mathf.Max(3, snapSamples);
        RibbonPathCurve c = NewPieceCurve(track, width, flip);
        for (int i = 0; i < samples; i++)
        {
            // t runs from -0.5 to 0.5, centring the piece on pt.
            float t = i / (float)(samples - 1) - 0.5f;
            AddSample(c, pt + sd * (t * length), nn, i);
        }
        c.SnapToSurface(mask);
        return Finish(c, brush, kind, 0f, width);
    }

    private static RibbonPathCurve NewPieceCurve(RibbonPathCurve track, float width, bool flip)
    {
        return new RibbonPathCurve
        {
            modelSize = track.modelSize, mirrored = track.mirrored, closed = false,
            stampPiece = true, stampWidth = width, stampFlip = flip
        };
    }

    private static void AddSample(RibbonPathCurve c, Vector3 p, Vector3 n, int i)
    {
        c.pos.Add(p); c.nrm.Add(n); c.ctrlParam.Add(i);
        c.sharpAt.Add(false); c.nearFloat.Add(false);
    }

    // The piece is ONE span; its layout is built here and handed over.
    private static RibbonKitPiece Finish(RibbonPathCurve c, RibbonBrush brush,
        int kind, float arcOnTrack, float width)
    {
        c.RebuildArc();
        if (!c.Usable) return null;
        // The whole piece is one span covering all samples, tiled exactly once across u 0..1 with
        // no caps or gaps.
        c.pieceFrom.Add(0); c.pieceTo.Add(c.Count - 1);
        RibbonPathLayout lay = new RibbonPathLayout
        {
            runStart = 0f, capS = 0f, capE = 0f,
            tileLen = c.length, tileCount = 1f, tileGap = 0f,
            uA = 0f, uB = 1f, widthWorld = width, valid = true
        };
        return new RibbonKitPiece { kind = kind, brush = brush, curve = c,
            layout = lay, arcOnTrack = arcOnTrack };
    }
}
