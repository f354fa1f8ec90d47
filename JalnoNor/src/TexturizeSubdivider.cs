using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Detail pass: split long edges so the bend follows them.
/// The threshold is the job's max-edge target (maxEdge), not a fixed size;
/// whole-edge splits only, repeated while under the pass and triangle caps.</summary>
public static class TexturizeSubdivider
{
    public const int MaxPasses = 24; // hard ceiling - the triangle cap is the real brake

    /// <summary>Splits until no edge of a kind-0 face (outside the other zones) exceeds the
    /// job's max-edge target.</summary>
    public static int Run(TexturizeJob job)
    {
        float maxEdge = job.maxEdge;
        float maxEdgeSq = maxEdge * maxEdge;
        int passes = 0;
        var midByEntry = new Dictionary<long, int>(MixedLongComparer.Instance);
        var entryMid = new Dictionary<long, int>(MixedLongComparer.Instance); // entry edge -> entry midpoint (per pass)
        var newTris = new List<int>(job.tris.Count * 2);
        var newSub = new List<int>(job.subOf.Count * 2);
        var splitFlag = new bool[3];
        var m = new int[3];
        var vi = new int[3]; // the face's 3 entry indices
        var newKind = new List<byte>(job.triKind.Count * 2);

        // Subdivision never splits an edge of a zoned (nonzero-kind) face: remember those point pairs.
        HashSet<long> zonePairs = null;
        // Edges of nonzero-kind faces are gathered once before any pass. The same point pair on a
        // kind-0 neighbour is then skipped too, so the split never puts a T-junction on a zoned
        // face's edge.
        for (int t = 0; t < job.triKind.Count; t++)
            if (job.triKind[t] != 0)
            {
                if (zonePairs == null) zonePairs = new HashSet<long>();
                int o = t * 3;
                for (int v = 0; v < 3; v++)
                {
                    int pa = job.entryPoint[job.tris[o + v]], pb = job.entryPoint[job.tris[o + (v + 1) % 3]];
                    if (pa != pb) zonePairs.Add(Key(pa, pb));
                }
            }

        // Coverage is only consulted when the job carries per-entry weights. Without them, every
        // kind-0 face is eligible for splitting.
        var zoneWeight = job.entryWeight != null ? job.coverage : null; // coverage travels with the split
        while (passes < MaxPasses && !job.cancel)
        {
            int triCount = job.subOf.Count;
            if (triCount >= job.maxTris) { job.hitTriCap = true; break; }

            // Collect each long interior edge once - midpoint comes later, at emit time.
            midByEntry.Clear();
            entryMid.Clear();
            var candidates = new List<long>();
            var candidateSq = new List<float>();
            var point = job.points;
            List<int> tris = job.tris;
            List<int> entry = job.entryPoint;
            List<byte> tk = job.triKind;
            List<Vector2> uvs = job.uv;

            for (int f = 0; f < triCount; f++)
            {
                // Checks cancel and reports progress every 65536 faces, not on every face.
                if ((f & 0xFFFF) == 0)
                {
                    job.progDetailCount = f;
                    if (job.cancel) return passes;
                }
                if (tk[f] != 0) continue; // zoned face - leave exact
                int o = f * 3;
                if (zoneWeight != null && uvs != null
                    && !zoneWeight.AnyIn(job.subOf[f], uvs[tris[o]], uvs[tris[o + 1]], uvs[tris[o + 2]]))
                    continue; // the pattern never lands here - leave the mesh coarse
                for (int e = 0; e < 3; e++)
                {
                    int a = tris[o + e], b = tris[o + (e + 1) % 3];
                    int entryA = entry[a], entryB = entry[b];
                    // Entries sharing one point (a UV or normal seam) make a zero-length edge,
                    // which is never split.
                    if (entryA == entryB) continue;
                    Vector3 d = point[entryA] - point[entryB];
                    if (d.x * d.x + d.y * d.y + d.z * d.z <= maxEdgeSq) continue;
                    long key = Key(entryA, entryB);
                    // Edges are keyed by point, not by entry, so an edge shared across a seam is
                    // split once and both sides use the same midpoint.
                    if (midByEntry.ContainsKey(key)) continue;
                    if (zonePairs != null && zonePairs.Contains(key)) continue;
                    midByEntry[key] = -1;
                    candidates.Add(key);
                    candidateSq.Add(d.x * d.x + d.y * d.y + d.z * d.z);
                }
            }
            if (midByEntry.Count == 0) break;

            // Cap the add at the global budget - longest candidates first.
            long triAfter = triCount + 2L * candidates.Count;
            bool capped = false;
            if (triAfter > job.maxTris)
            {
                // Half the remaining triangle room becomes the number of edges to keep. For
                // example, maxTris 1,200,000 with 1,000,000 tris keeps the 100,000 longest edges.
                int budget = (int)Math.Max(0L, (job.maxTris - (long)triCount) / 2L);
                if (budget <= 0) { job.hitTriCap = true; break; }
                int[] order = new int[candidates.Count];
                for (int i = 0; i < order.Length; i++) order[i] = i;
                // Sorts a copy of the squared lengths ascending, with order following along.
                // Walking it from the end takes the longest edges first.
                Array.Sort(candidateSq.ToArray(), order);
                var kept = new List<long>(budget);
                for (int i = order.Length - 1; i >= 0 && kept.Count < budget; i--) kept.Add(candidates[order[i]]);
                midByEntry.Clear();
                for (int i = 0; i < kept.Count; i++) midByEntry[kept[i]] = -1;
                candidates = kept;
                capped = true;
                job.hitTriCap = true; // cap hit - subdivide the longest edges only, stop after this pass
            }

            // One new point per split edge, at its midpoint.
            for (int i = 0; i < candidates.Count; i++)
            {
                long key = candidates[i];
                // Unpacks Key: the smaller index sits in the high 32 bits.
                int entryA = (int)(key >> 32), entryB = (int)(key & 0xFFFFFFFF);
                Vector3 mid = (point[entryA] + point[entryB]) * 0.5f;
                // Midpoint point indices are assigned here, before any face is rebuilt, so the
                // emit loop always finds a real index rather than -1.
                midByEntry[key] = job.points.Count;
                point.Add(mid);
            }

            newTris.Clear();
            newSub.Clear();
            newKind.Clear();

            for (int f = 0; f < triCount; f++)
            {
                if ((f & 0xFFFF) == 0)
                {
                    job.progDetailCount = f;
                    if (job.cancel) return passes;
                }

                int o = f * 3, sub = job.subOf[f];
                var kindC = tk[f];
                vi[0] = tris[o]; vi[1] = tris[o + 1]; vi[2] = tris[o + 2];

                int splits = 0;
                for (int e = 0; e < 3; e++)
                {
                    int a = vi[e], b = vi[(e + 1) % 3];
                    int entryA = entry[a], entryB = entry[b];
                    // A face on the far side of a capped-out edge sees no entry in the map and
                    // leaves that edge whole.
                    splitFlag[e] = entryA != entryB && midByEntry.TryGetValue(Key(entryA, entryB), out _);
                    if (splitFlag[e])
                    {
                        splits++;
                        // MidEntry is keyed by entry pair, so two faces sharing an entry edge
                        // share one midpoint entry. Across a seam, each side gets its own entry
                        // pointing at the shared point.
                        m[e] = MidEntry(job, entryMid, a, b, midByEntry[Key(entryA, entryB)], sub);
                    }
                    else m[e] = -1;
                }

                if (splits == 0)
                {
                    Emit(newTris, newSub, newKind, vi[0], vi[1], vi[2], sub, kindC);
                }
                else if (splits == 3)
                {
                    // Four-way split: three corner triangles plus the middle one, keeping the
                    // original winding.
                    Emit(newTris, newSub, newKind, vi[0], m[0], m[2], sub, kindC);
                    Emit(newTris, newSub, newKind, m[0], vi[1], m[1], sub, kindC);
                    Emit(newTris, newSub, newKind, m[2], m[1], vi[2], sub, kindC);
                    Emit(newTris, newSub, newKind, m[0], m[1], m[2], sub, kindC);
                }
                else if (splits == 1)
                {
                    int k = splitFlag[0] ? 0 : (splitFlag[1] ? 1 : 2); // split edge k=(v[k],v[k+1])
                    int p = vi[k], q = vi[(k + 1) % 3], r = vi[(k + 2) % 3];
                    int mm = m[k];
                    Emit(newTris, newSub, newKind, p, mm, r, sub, kindC);
                    Emit(newTris, newSub, newKind, mm, q, r, sub, kindC);
                }
                else
                {
                    // Two split edges -> the corner triangle between the midpoints,
                    // then the remaining quad cut along its shorter diagonal.
                    int flat = (!splitFlag[0]) ? 0 : (!splitFlag[1] ? 1 : 2);
                    // s is the first split edge after the unsplit one, so edge s and edge s+1 are
                    // the two split edges and q is the vertex between them.
                    int s = (flat + 1) % 3;
                    int p = vi[s], q = vi[(s + 1) % 3], rr = vi[(s + 2) % 3];
                    int m1 = m[s], m2 = m[(s + 1) % 3];
                    Emit(newTris, newSub, newKind, m1, q, m2, sub, kindC);
                    float dPQ2 = (point[entry[p]] - point[entry[m2]]).sqrMagnitude;
                    float dQR2 = (point[entry[m1]] - point[entry[rr]]).sqrMagnitude;
                    // Cutting the quad p-m1-m2-rr along its shorter diagonal avoids thin slivers.
                    if (dPQ2 <= dQR2)
                    {
                        Emit(newTris, newSub, newKind, p, m1, m2, sub, kindC);
                        Emit(newTris, newSub, newKind, p, m2, rr, sub, kindC);
                    }
                    else
                    {
                        Emit(newTris, newSub, newKind, p, m1, rr, sub, kindC);
                        Emit(newTris, newSub, newKind, m1, m2, rr, sub, kindC);
                    }
                }
            }

            // Swap the split buffers in - no copies, no alloc churn.
            (job.tris, newTris) = (newTris, job.tris);
            (job.subOf, newSub) = (newSub, job.subOf);
            (job.triKind, newKind) = (newKind, job.triKind);
            passes++;
            job.progPass = passes;
            job.progTris = job.subOf.Count;
            // A capped pass already filled the budget, so the loop stops instead of starting
            // another pass.
            if (capped) break; // budget-capped pass done
        }
        return passes;
    }

    // tris/subOf/triKind = output face buffers.
    private static void Emit(List<int> T, List<int> S, List<byte> K, int a, int b, int c, int sub, byte kind)
    {
        T.Add(a); T.Add(b); T.Add(c); S.Add(sub);
        K.Add(kind); // a split face keeps its kind
    }

    /// <summary>
    /// An order-independent key: (a,b) and (b,a) give the same value. The int indices must be
    /// non-negative for the unpacking in Run to restore them.
    /// </summary>
    public static long Key(int a, int b)
    {
        if (a > b) (a, b) = (b, a);
        return ((long)a << 32) | (uint)b;
    }

    // Entry-edge midpoint: a new entry pointing at the shared midpoint, once per entry edge,
    // with its uv/weight/color/normal interpolated from the edge's ends.
    private static int MidEntry(TexturizeJob job, Dictionary<long, int> entryMid, int ea, int eb, int point, int sub)
    {
        long key = Key(ea, eb);
        if (entryMid.TryGetValue(key, out int existing)) return existing;
        int ei = job.entryPoint.Count;
        job.entryPoint.Add(point);
        job.entrySub.Add(sub);
        // The uv at index ea/eb is read before anything is added, so it comes from the edge ends.
        // The weight below reads job.uv[ei], which is the uv just added here.
        if (job.uv != null) job.uv.Add((job.uv[ea] + job.uv[eb]) * 0.5f);
        if (job.entryWeight != null) job.entryWeight.Add(job.coverage != null && job.uv != null
            // look the pattern up at the midpoint's own UV
            ? job.coverage.Weight(sub, job.uv[ei]) : (job.entryWeight[ea] + job.entryWeight[eb]) * 0.5f);
        if (job.uv2 != null) job.uv2.Add((job.uv2[ea] + job.uv2[eb]) * 0.5f);
        if (job.colors != null)
        {
            Color ca = job.colors[ea], cb = job.colors[eb];
            job.colors.Add(new Color((ca.r + cb.r) * 0.5f, (ca.g + cb.g) * 0.5f, (ca.b + cb.b) * 0.5f, (ca.a + cb.a) * 0.5f));
        }
        if (job.entryBaseNormal != null)
        {
            var n = job.entryBaseNormal[ea] + job.entryBaseNormal[eb];
            float m = n.magnitude;
            // Opposite normals cancel to zero; in that case the first end's normal is used instead
            // of dividing by zero.
            job.entryBaseNormal.Add(m > 1e-12f ? n / m : job.entryBaseNormal[ea]);
        }
        entryMid[key] = ei;
        return ei;
    }
}
