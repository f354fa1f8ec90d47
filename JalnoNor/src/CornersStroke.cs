/*
 * Builds one brush stroke that pulls mesh points toward a corner shape fitted by CornerFit. Each
 * Dab gathers front-facing triangles whose centroid lies inside the brush and adds each one to the
 * fit only once per stroke. It also raises each point's blend weight with a smoothstep falloff. It
 * then fits from the stroke's start point, and Apply moves points toward fit.Ideal. Positions are
 * recorded on first touch, so every dab works from the pre-stroke shape rather than from earlier
 * results.
 */
using UnityEngine;
using System.Collections.Generic;

public class CornersStroke
{
    public MeshSmoothEdit edit;
    public Vector3 camPos;
    public Vector3 startPoint;       // where the drag began

    readonly HashSet<int> sampled = new HashSet<int>();              // already-sampled triangle indices
    /// <summary>
    /// Each point's world position when this stroke first touched it.
    /// </summary>
    readonly Dictionary<int, Vector3> origWorld = new Dictionary<int, Vector3>();
    readonly Dictionary<int, float> weight = new Dictionary<int, float>();   // canon → blend weight
    /// <summary>
    /// Every touched point in first-touch order; all of it is re-applied when the fit changes.
    /// </summary>
    readonly List<int> touchedOrder = new List<int>();
    readonly List<int> changed = new List<int>();                   // scratch: canons of THIS dab
    readonly List<int> movePts = new List<int>();
    readonly List<Vector3> moveTargets = new List<Vector3>();

    public readonly CornerFit fit = new CornerFit();

    public float innerFraction = 0.55f;
    public float maxPullFraction = 0.6f;
    public float spreadFraction = 1f;
    public int dabs, sampledTris, touchedPoints;
    public int lastSnapped, lastSkippedFar, lastApplied;

    // The fit applied last time. While it stays the same, only the points whose weight grew in
    // this dab are re-applied; any change of the fit re-applies every touched point.
    Vector3 appliedOrigin, appliedA, appliedB, appliedUp;
    bool appliedConvex, appliedGround, appliedAny;

    public CornersStroke(MeshSmoothEdit ed, Vector3 cameraPos, Vector3 firstHit)
    { edit = ed; camPos = cameraPos; startPoint = firstHit; fit.Clear(); }

    public bool Dab(Vector3 center, float r, float band)
    {
        // An invalid edit or radius returns before counting a dab.
        if (edit == null || !edit.Valid || r <= 0f) return false;
        dabs++;
        fit.brushRadius = r;
        Gather(center, r);
        // When the fit fails nothing moves, but the samples and weights just gathered stay for
        // later dabs.
        if (!fit.Fit(startPoint)) return false;
        Apply(r, band);
        return true;
    }

    void Gather(Vector3 center, float r)
    {
        float r2 = r * r;
        var tris = edit.tris; var canon = edit.canon;
        changed.Clear();
        for (int t = 0; t < edit.triCount; t++)
        {
            // Canonical indices merge shared vertices, and a triangle that collapses under them is
            // skipped.
            int a = canon[tris[t * 3]], b = canon[tris[t * 3 + 1]], c = canon[tris[t * 3 + 2]];
            if (a == b || b == c || a == c) continue;
            // Original positions keep tests and samples based on the shape before this stroke
            // moved it.
            Vector3 pa = OrigOf(a), pb = OrigOf(b), pc = OrigOf(c);
            Vector3 cen = (pa + pb + pc) * (1f / 3f);
            if ((cen - center).sqrMagnitude > r2) continue;
            Vector3 cr = Vector3.Cross(pb - pa, pc - pa);
            float dblArea = cr.magnitude;
            // dblArea is twice the triangle's area; near-zero values are skipped before they are
            // used as a divisor.
            if (dblArea < 1e-14f) continue;
            Vector3 nrm = cr * (edit.windingSign / dblArea);
            if (Vector3.Dot(nrm, camPos - cen) <= 0f) continue;   // back-face cull

            if (sampled.Add(t)) fit.AddSample(nrm, cen, dblArea * 0.5f);
            Touch(a, pa, center, r);
            Touch(b, pb, center, r);
            Touch(c, pc, center, r);
        }
        sampledTris = sampled.Count;
        touchedPoints = touchedOrder.Count;
    }

    void Touch(int c, Vector3 orig, Vector3 center, float r)
    {
        float dist = Vector3.Distance(orig, center) / Mathf.Max(1e-9f, r);
        if (dist >= 1f) return;
        float want = 1f;
        if (dist > innerFraction)
        {
            // Smoothstep falloff: with innerFraction 0.55, dist 0.775 gives u = 0.5 and want =
            // 0.5; the weight is 1 inside 0.55 and falls to 0 at the rim.
            float u = Mathf.Clamp01((dist - innerFraction) / Mathf.Max(1e-4f, 1f - innerFraction));
            want = 1f - (u * u * (3f - 2f * u));
        }
        if (weight.TryGetValue(c, out float cur))
        {
            // Weights only rise, and a gain under 1e-4 is not counted as a change.
            if (want <= cur + 1e-4f) return;
            weight[c] = want;
        }
        else
        {
            weight[c] = want;
            origWorld[c] = edit.world[c];
            touchedOrder.Add(c);
        }
        changed.Add(c);
    }

    public Vector3 OrigOf(int c) => origWorld.TryGetValue(c, out var v) ? v : edit.world[c];

    void Apply(float r, float band)
    {
        float originTol = r * 1e-4f;
        // The fit counts as unchanged when convexity and ground match, the origin lies within
        // r·1e-4, and each axis dot product is at least 0.999999.
        bool sameModel = appliedAny && fit.convex == appliedConvex && fit.hasGround == appliedGround
                         && (appliedOrigin - fit.origin).sqrMagnitude <= originTol * originTol
                         && Vector3.Dot(appliedA, fit.nA) >= 0.999999f
                         && Vector3.Dot(appliedB, fit.nB) >= 0.999999f
                         && Vector3.Dot(appliedUp, fit.up) >= 0.999999f;
        List<int> set = sameModel ? changed : touchedOrder;
        // Hard bound per dab: a point whose ideal position is further than this stays where it was.
        float maxPull = maxPullFraction * r;
        float spread = spreadFraction * r;
        movePts.Clear(); moveTargets.Clear();
        lastSnapped = 0; lastSkippedFar = 0;
        for (int i = 0; i < set.Count; i++)
        {
            int c = set[i];
            Vector3 orig = origWorld[c];
            bool snapped;
            Vector3 ideal = fit.Ideal(orig, band, spread, out _, out snapped);
            Vector3 newW;
            // With the defaults, a point whose ideal lies more than 0.6·r away stays at its
            // original position.
            if ((ideal - orig).sqrMagnitude > maxPull * maxPull)
            {
                newW = orig;
                lastSkippedFar++;
            }
            else
            {
                // Blends from the original toward the ideal by the weight, so a point with weight
                // 0.5 moves halfway.
                newW = orig + (ideal - orig) * weight[c];
                if (snapped) lastSnapped++;
            }
            // Points already at their target are left out of the move list.
            if ((newW - edit.world[c]).sqrMagnitude < 1e-18f) continue;
            float moved = Vector3.Distance(newW, orig);
            // edit.maxMove only grows, keeping the largest distance moved from an original.
            if (moved > edit.maxMove) edit.maxMove = moved;
            movePts.Add(c); moveTargets.Add(newW);
        }
        lastApplied = movePts.Count;
        if (movePts.Count > 0)
        {
            // Moves are handed over and uploaded only when at least one point changed.
            edit.ApplyMoves(movePts, moveTargets);
            edit.Upload();
        }
        appliedAny = true; appliedConvex = fit.convex; appliedGround = fit.hasGround;
        appliedOrigin = fit.origin; appliedA = fit.nA; appliedB = fit.nB; appliedUp = fit.up;
    }
}
