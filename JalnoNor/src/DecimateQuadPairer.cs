/*
 * Rebuilds each submesh's index list from an edited mesh, joining loose triangles that share an
 * edge into quads and recording every output polygon's corner count. Order is the entry point: it
 * sorts every live triangle into untouched faces emitted as they were, two-triangle quads held
 * aside, and a pool of loose triangles, then hands the pool to PairPool. PairPool scores neighbor
 * pairs through Score and Squareness and matches them greedily, best first. It then extends the
 * matching with Augment and LastResort, stitches shared corners, can pass leftovers to
 * DecimateTriangleFixer, and emits. When a guide or flowRepair is set, Trial runs PairPool without
 * changing the mesh so AutoField and GrowPool can shape a flow field, which Score reads through
 * the static activeField. All settings, counters and working lists are static, so every call
 * shares them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public static class DecimateQuadPairer
{
    /// <summary>
    /// A candidate quad made of triangle a and its edge neighbor b, where b is always the larger
    /// index. k is the corner of a where the shared edge starts (edge k to k+1). quality is the
    /// squareness Score returned, and score is the sort key, with lower meaning better.
    /// </summary>
    private struct Pair
    {
        public int a;
        public int b;
        public int k;
        public float score;
        public float quality;
    }
    
    /// <summary>
    /// PairPool admits a pair to the candidate list at the smaller of this value (clamped at zero)
    /// and minQuality, so pairs scoring between the two can only be mated after the first greedy
    /// pass.
    /// </summary>
    public static float fallbackQuality = 0.02f;
    
    /// <summary>
    /// Lists grow in pair-index order, and pairs are sorted before this is called, so each
    /// triangle's candidates run best first, with last-resort pairs appended behind them.
    /// </summary>
    private static void AddPairOf(Dictionary<int, List<int>> pairsOf, int t, int pairIndex)
    {
        if (!pairsOf.TryGetValue(t, out List<int> list))
        {
            list = new List<int>(3);
            pairsOf[t] = list;
        }
        list.Add(pairIndex);
    }
    
    private static int OtherOf(Pair p, int t)
    {
        return p.a == t ? p.b : p.a;
    }
    
    /// A pair that cannot be chosen directly is worth choosing if doing so
    /// frees up a partner for it. This tries to choose exactly that: walk an
    /// alternating path of pairs that are in the solution with pairs
    /// that are not, and if the walk ends at an unmated triangle, take every
    /// pair it passed through and drop the ones it passed under.
    private static bool Augment(int u, int depth, List<Pair> pairs, Dictionary<int, List<int>> pairsOf, Dictionary<int, int> mate, HashSet<int> visited, List<int> chain)
    {
        // depth counts how many pairs the path may still take: at depth 1 only an unmated direct
        // neighbor can end it, so augmentDepth 4 allows paths that take up to four pairs and drop
        // up to three.
        if (depth <= 0)
        {
            return false;
        }
        // A triangle with no candidate pairs cannot extend the path.
        if (!pairsOf.TryGetValue(u, out List<int> onU))
        {
            return false;
        }
        for (int i = 0; i < onU.Count; i++)
        {
            int step = onU[i];
            // At deeper levels u is w, which is still mated through the pair just dropped;
            // following that pair again would undo the step that led here.
            if (mate.TryGetValue(u, out int current) && current == step)
            {
                continue;
            }
            int v = OtherOf(pairs[step], u);
            if (visited.Contains(v))
            {
                continue;
            }
            // An unmated neighbor ends the path: the chain then holds one more pair to take than
            // to drop, so applying it mates two more triangles.
            if (!mate.TryGetValue(v, out int away))
            {
                chain.Add(step);
                return true;
            }
            // v is mated through pair away, and w is v's current partner; taking step leaves w
            // without a mate, so the search continues from w.
            int w = OtherOf(pairs[away], v);
            if (visited.Contains(w))
            {
                continue;
            }
            // Marks are not removed when a branch fails, so within one search each triangle is
            // entered at most once, which bounds the work.
            visited.Add(v);
            visited.Add(w);
            // Even chain entries are pairs to take, odd ones mated pairs to drop. Example: u to v1
            // by p0, v1 mated to w1 by p1, w1 to a free v2 by p2 gives the chain p0, p1, p2.
            chain.Add(step);
            chain.Add(away);
            if (Augment(w, depth - 1, pairs, pairsOf, mate, visited, chain))
            {
                return true;
            }
            // Pops this step's two entries before u's next candidate is tried.
            chain.RemoveAt(chain.Count - 1);
            chain.RemoveAt(chain.Count - 1);
        }
        return false;
    }

    private static void LastResort(DecimateMeshEdit edit, List<int> pool, Dictionary<long, int> byEdge, List<Pair> pairs, Dictionary<int, List<int>> pairsOf, Dictionary<int, int> mate)
    {
        // Scoring below raises the reject counters, so their values are saved here and restored
        // afterward; the reported reasons then describe normal pairing only.
        int rejBend = lastRejBend;
        int rejConvex = lastRejConvex;
        int rejSquare = lastRejSquare;
        int rejOther = lastRejOther;
        // Holds unordered keys of pairs already in the candidate list. Only pairs Score accepted
        // earlier are in it, so neighbors rejected then are scored again here under looser limits.
        HashSet<long> tried = new HashSet<long>(MixedLongComparer.Instance);
        for (int i = 0; i < pairs.Count; i++)
        {
            tried.Add(Key(Mathf.Min(pairs[i].a, pairs[i].b), Mathf.Max(pairs[i].a, pairs[i].b)));
        }
        // The bend limit is clamped to 0..89 degrees before its cosine is taken; the default 60
        // gives 0.5.
        float cosBend = Mathf.Cos(Mathf.Clamp(lastResortBendDegrees, 0f, 89f) * Mathf.Deg2Rad);
        List<Pair> loose = new List<Pair>();
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            for (int k = 0; k < 3; k++)
            {
                int u = edit.CanonCorner(t, k);
                int v = edit.CanonCorner(t, (k + 1) % 3);
                // The neighbor is the triangle holding the same edge in reverse direction; nb <= t
                // skips each pair the second time it is reached.
                if (!byEdge.TryGetValue(Key(v, u), out int nb) || nb <= t)
                {
                    continue;
                }
                if (tried.Contains(Key(Mathf.Min(t, nb), Mathf.Max(t, nb))))
                {
                    continue;
                }
                float score, q;
                // Scores with a zero quality floor and the last-resort corner range, 3 to 177
                // degrees by default.
                if (!Score(edit, t, k, nb, cosBend, 0f, out score, out q, lastResortMaxCorner, lastResortMinCorner))
                {
                    continue;
                }
                Pair pr;
                pr.a = t;
                pr.b = nb;
                pr.k = k;
                // Adding 1 puts last-resort scores above regular ones, which lie between 0 and 1
                // when no field is active.
                pr.score = 1f + score;
                pr.quality = q;
                loose.Add(pr);
            }
        }
        lastRejBend = rejBend;
        lastRejConvex = rejConvex;
        lastRejSquare = rejSquare;
        lastRejOther = rejOther;
        if (loose.Count == 0)
        {
            return;
        }
        
        // Ascending score orders the new pairs best quality first.
        loose.Sort(delegate(Pair x, Pair y) { return x.score.CompareTo(y.score); });
        
        // New pairs take indices after the existing ones, so indices already stored in mate and
        // pairsOf stay valid.
        int first = pairs.Count;
        for (int i = 0; i < loose.Count; i++)
        {
            pairs.Add(loose[i]);
            AddPairOf(pairsOf, loose[i].a, first + i);
            AddPairOf(pairsOf, loose[i].b, first + i);
        }
        // Greedy pass over the new pairs only, mating two triangles when both are still free.
        for (int i = first; i < pairs.Count; i++)
        {
            Pair pr = pairs[i];
            if (mate.ContainsKey(pr.a) || mate.ContainsKey(pr.b))
            {
                continue;
            }
            mate[pr.a] = i;
            mate[pr.b] = i;
            lastLooseDirect++;
        }
        // A depth of zero or less turns the deeper search off.
        if (lastResortAugmentDepth <= 0)
        {
            return;
        }
        
        HashSet<int> visited = new HashSet<int>();
        List<int> chain = new List<int>();
        // This search uses lastResortAugmentDepth (12 by default) and walks old and new pairs
        // together, so a path may drop regular pairs to make room for last-resort ones.
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            if (mate.ContainsKey(t) || !pairsOf.ContainsKey(t))
            {
                continue;
            }
            visited.Clear();
            chain.Clear();
            visited.Add(t);
            if (!Augment(t, lastResortAugmentDepth, pairs, pairsOf, mate, visited, chain))
            {
                continue;
            }
            // Both triangles of every dropped pair are cleared before the taken pairs are written,
            // because taken pairs reuse those triangles and a later removal would erase the new
            // mates.
            for (int k = 1; k < chain.Count; k += 2)
            {
                Pair wasMate = pairs[chain[k]];
                mate.Remove(wasMate.a);
                mate.Remove(wasMate.b);
            }
            for (int k = 0; k < chain.Count; k += 2)
            {
                Pair take = pairs[chain[k]];
                mate[take.a] = chain[k];
                mate[take.b] = chain[k];
            }
            lastLooseChains++;
        }
    }

    /// <summary>
    /// Kept quads that DecimateTriangleFixer replaced and PairPool marked consumed.
    /// </summary>
    public static int lastKeptRebuilt;
    /// <summary>
    /// Last-resort pairs mated directly by the greedy pass.
    /// </summary>
    public static int lastLooseDirect;
    /// <summary>
    /// Augmenting paths applied during last resort.
    /// </summary>
    public static int lastLooseChains;
    
    /// <summary>
    /// Flow field supplied from outside; used on its own, or merged as lines into an automatic
    /// field when flowRepair is set.
    /// </summary>
    public static DecimateFlowField guide;
    /// <summary>
    /// Builds a field with AutoField from the pool's own matches and nearby kept quads.
    /// </summary>
    public static bool flowRepair;
    /// <summary>
    /// With makeQuads and a guide or flowRepair, sends intact brushed two-triangle quads back into
    /// the pool and feeds their rings to the field.
    /// </summary>
    public static bool flowDissolveBrushed;
    /// <summary>
    /// Guide lines BuildField merges; set only while AutoField builds fields.
    /// </summary>
    private static DecimateFlowField currentLines;
    public static int lastFlowSegments;
    public static int lastFlowGrown;
    public static int lastFlowTrials;
    /// <summary>
    /// The field Score consults. While it is set, PairPool also scores with last-resort corner
    /// limits and a zero floor, and its first pass uses flowMinQuality.
    /// </summary>
    private static DecimateFlowField activeField;
    
    /// <summary>
    /// Rings of dissolved quads in the current submesh, four corner indices each, with two owner
    /// triangles per ring in dissolvedOwners.
    /// </summary>
    private static List<int> dissolvedRings = new List<int>();
    private static List<int> dissolvedOwners = new List<int>();
    /// <summary>
    /// While true, PairPool stops after matching and fills the trial lists instead of changing the
    /// mesh.
    /// </summary>
    private static bool trialOnly;

    /// <summary>
    /// Quality a pair needs in the first greedy pass while a field is active.
    /// </summary>
    public static float flowMinQuality = 0.45f;
    /// <summary>
    /// Negative makes every trial-matched pair a field seed; otherwise seeds must reach the larger
    /// of the median quality and half the best quality times this value.
    /// </summary>
    public static float flowSeedQuality = -1f;
    /// <summary>
    /// Number of extra trial-and-rebuild rounds in AutoField.
    /// </summary>
    public static int flowRefine = 1;
    /// <summary>
    /// Multiplier on guide segment weights in built fields.
    /// </summary>
    public static float flowLineWeight = 4f;
    public static int flowSharpness = 8;
    /// <summary>
    /// Field reach and search-box padding in average edge lengths, never below one.
    /// </summary>
    public static float flowReachEdges = 3f;
    /// <summary>
    /// Maximum rounds of trial pairing and pool growth per submesh.
    /// </summary>
    public static int flowGrowRings = 3;
    public static string lastFlowSource = "";
    
    /// <summary>
    /// Trial outputs: unmated pool triangles, and rings with their owner triangles for matched
    /// pairs strong enough to seed a field.
    /// </summary>
    private static List<int> trialLone = new List<int>();
    private static List<int> trialGoodRings = new List<int>();
    private static List<int> trialGoodOwners = new List<int>();
    
    /// <summary>
    /// Pairs the pool in trial mode, so only the trial lists change.
    /// </summary>
    private static void Trial(DecimateMeshEdit edit, List<int> pool, float cosBend, float minQuality)
    {
        // Every counter PairPool and Score touch is saved and restored, so trials leave the
        // reported numbers unchanged; the ms timing totals are not saved and include trial time.
        int pairsTried = lastPairsTried;
        int pairsScored = lastPairsScored;
        int rejBend = lastRejBend;
        int rejConvex = lastRejConvex;
        int rejSquare = lastRejSquare;
        int rejOther = lastRejOther;
        int pass1 = lastPass1;
        int pass2 = lastPass2;
        int augmented = lastAugmented;
        int looseDirect = lastLooseDirect;
        int looseChains = lastLooseChains;
        // Clearing the flag in finally keeps a throw from leaving trial mode on, which would make
        // later real runs skip stitching and output.
        trialOnly = true;
        try
        {
            // Null output lists are acceptable because PairPool returns before touching them in
            // trial mode.
            PairPool(edit, pool, cosBend, minQuality, null, null, null, null);
        }
        finally
        {
            trialOnly = false;
        }
        lastPairsTried = pairsTried;
        lastPairsScored = pairsScored;
        lastRejBend = rejBend;
        lastRejConvex = rejConvex;
        lastRejSquare = rejSquare;
        lastRejOther = rejOther;
        lastPass1 = pass1;
        lastPass2 = pass2;
        lastAugmented = augmented;
        lastLooseDirect = looseDirect;
        lastLooseChains = looseChains;
        lastFlowTrials++;
    }
    
    /// Returns null when the part gives nothing to stroke with.
    private static DecimateFlowField AutoField(DecimateMeshEdit edit, List<int> pool, List<int> keptQuads, float cosBend, float minQuality, DecimateFlowField lines)
    {
        // The box starts inverted so the first corner sets both bounds.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = -min;
        double len = 0;
        int count = 0;
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            for (int k = 0; k < 3; k++)
            {
                Vector3 a = edit.verts[edit.triCorner[t * 3 + k]];
                Vector3 b = edit.verts[edit.triCorner[t * 3 + (k + 1) % 3]];
                min = Vector3.Min(min, a);
                max = Vector3.Max(max, a);
                // Every triangle adds all three of its edges, so edges shared by two pool
                // triangles count twice in the average.
                len += (b - a).magnitude;
                count++;
            }
        }
        float avgEdge = count > 0 ? (float)(len / count) : 0f;
        // An empty pool or fully collapsed triangles give no length to scale the field, so no
        // field is built.
        if (avgEdge <= 0f)
        {
            return null;
        }
        
        // Example: an average edge of 0.1 with flowReachEdges 3 gives reach 0.3, and the box grows
        // by 0.3 on every side.
        float reach = avgEdge * Mathf.Max(1f, flowReachEdges);
        Vector3 pad = Vector3.one * reach;
        min -= pad;
        max += pad;

        List<int> around = new List<int>();
        List<int> aroundOwn = new List<int>();
        if (keptQuads != null)
        {
            for (int i = 0; i < keptQuads.Count; i++)
            {
                int f = keptQuads[i];
                // Only the first corner of a kept quad's first triangle is tested against the box.
                int t = edit.faceFirstTri[f];
                Vector3 pos = edit.verts[edit.triCorner[t * 3]];
                if (pos.x >= min.x && pos.y >= min.y && pos.z >= min.z && pos.x <= max.x && pos.y <= max.y && pos.z <= max.z)
                {
                    int[] ring = KeptRing(edit, f);
                    if (ring != null)
                    {
                        around.AddRange(ring);
                        // Two owners per ring, the quad's two triangles, matching the indexing in
                        // AddRings.
                        aroundOwn.Add(t);
                        aroundOwn.Add(t + 1);
                    }
                }
            }
        }
        
        // With a guide, the first trial scores through it and keeps every matched pair as a seed;
        // without one it runs with no field, filtered by flowSeedQuality. The seed setting is
        // restored in finally.
        float keepSeed = flowSeedQuality;
        activeField = lines;
        if (lines != null)
        {
            flowSeedQuality = -1f;
        }
        try
        {
            Trial(edit, pool, cosBend, minQuality);
        }
        finally
        {
            activeField = null;
            flowSeedQuality = keepSeed;
        }
        // Must be set before BuildField so guide segments are merged into each built field; it is
        // cleared once refining ends.
        currentLines = lines;
        DecimateFlowField field = BuildField(edit, reach, avgEdge, around, aroundOwn, trialGoodRings, trialGoodOwners);
        
        // Four ring entries per seed quad.
        int nSeeds = trialGoodRings.Count / 4;
        
        float keep = flowSeedQuality;
        // Each round pairs the pool again under the newest field, keeps every matched pair as a
        // seed and rebuilds the field; a null field ends the loop.
        for (int r = 0; r < flowRefine && field != null; r++)
        {
            activeField = field;
            flowSeedQuality = -1f;
            try
            {
                Trial(edit, pool, cosBend, minQuality);
            }
            finally
            {
                flowSeedQuality = keep;
                activeField = null;
            }
            
            nSeeds = trialGoodRings.Count / 4;
            field = BuildField(edit, reach, avgEdge, around, aroundOwn, trialGoodRings, trialGoodOwners);
        }
        currentLines = null;
        if (field != null)
        {
            // Diagnostic label; each count is a ring list's length divided by four.
            field.source = (lines != null ? "lines+" : "") + "auto(around " + (around.Count / 4) + ", redone " + (dissolvedRings.Count / 4) + ", seeds " + nSeeds + ", refine " + flowRefine + ")";
        }
        return field;
    }
    
    /// <summary>
    /// Builds one field from guide lines and three ring sets, or null when nothing adds a segment.
    /// </summary>
    private static DecimateFlowField BuildField(DecimateMeshEdit edit, float reach, float avgEdge, List<int> around, List<int> aroundOwn, List<int> seedRings, List<int> seedOwn)
    {
        DecimateFlowField field = new DecimateFlowField();
        // With guide lines the reach is at least the guide's own.
        field.reach = currentLines != null ? Mathf.Max(reach, currentLines.reach) : reach;
        // Set to a quarter of the average edge, e.g. 0.025 for edges of 0.1.
        field.nearDistance = avgEdge * 0.25f;
        field.sharpness = flowSharpness;
        if (currentLines != null)
        {
            field.squareVotes = currentLines.squareVotes;
            for (int i = 0; i < currentLines.Count; i++)
            {
                // Guide segments are scaled by flowLineWeight, 4 by default, and get owners -1, so
                // no candidate's exclusion removes them.
                field.AddSegment(currentLines.segA[i], currentLines.segB[i], currentLines.segW[i] * flowLineWeight, -1, -1);
            }
        }
        // Surrounding kept quads count at full weight; dissolved quads and trial seeds at half.
        AddRings(field, edit, around, aroundOwn, 1f);
        AddRings(field, edit, dissolvedRings, dissolvedOwners, 0.5f);
        AddRings(field, edit, seedRings, seedOwn, 0.5f);
        return field.Count > 0 ? field : null;
    }
    
    /// <summary>
    /// Adds each ring as a closed loop of four segments tagged with its two owner triangles, which
    /// Score matches against excludeA and excludeB.
    /// </summary>
    private static void AddRings(DecimateFlowField field, DecimateMeshEdit edit, List<int> rings, List<int> owners, float w)
    {
        // Each ring is four consecutive corner indices; a trailing group of fewer than four is
        // ignored.
        for (int i = 0; i + 3 < rings.Count; i += 4)
        {
            // Ring i/4 uses owner entries i/2 and i/2+1, e.g. the third ring (i = 8) uses entries
            // 4 and 5; without both entries the owners are -1.
            int oa = owners != null && i / 2 + 1 < owners.Count ? owners[i / 2] : -1;
            int ob = owners != null && i / 2 + 1 < owners.Count ? owners[i / 2 + 1] : -1;
            for (int k = 0; k < 4; k++)
            {
                // (k+1)&3 wraps corner 3 back to 0, closing the loop.
                field.AddSegment(edit.verts[rings[i + k]], edit.verts[rings[i + ((k + 1) & 3)]], w, oa, ob);
            }
        }
    }
    
    /// <summary>
    /// Moves kept quads that share a canonical corner with a lone triangle into the pool as their
    /// two triangles, so the next trial can pair them afresh; returns how many moved.
    /// </summary>
    private static int GrowPool(DecimateMeshEdit edit, List<int> pool, List<int> keptQuads, List<int> lone)
    {
        if (keptQuads == null || keptQuads.Count == 0)
        {
            return 0;
        }
        HashSet<int> near = new HashSet<int>(keptQuads);
        HashSet<int> take = new HashSet<int>();
        List<int> tris = new List<int>();
        for (int i = 0; i < lone.Count; i++)
        {
            int t = lone[i];
            for (int k = 0; k < 3; k++)
            {
                // Looks at the triangles around each canonical corner, so a quad touching a lone
                // triangle at one corner is taken too.
                edit.TrisOf(edit.CanonCorner(t, k), tris);
                for (int j = 0; j < tris.Count; j++)
                {
                    int f = edit.triFace[tris[j]];
                    if (f >= 0 && near.Contains(f))
                    {
                        take.Add(f);
                    }
                }
            }
        }
        if (take.Count == 0)
        {
            return 0;
        }
        // Walks backward so RemoveAt does not shift entries not yet visited.
        for (int i = keptQuads.Count - 1; i >= 0; i--)
        {
            int f = keptQuads[i];
            if (take.Contains(f))
            {
                keptQuads.RemoveAt(i);
                pool.Add(edit.faceFirstTri[f]);
                pool.Add(edit.faceFirstTri[f] + 1);
            }
        }
        // Zero tells Order to stop growing.
        return take.Count;
    }
    
    /// <summary>
    /// Returns one index array per submesh and, in sizesOut, each polygon's corner count; quadsMade
    /// counts quads built from the pool, polygonsKept faces emitted as they were.
    /// </summary>
    public static int[][] Order(DecimateMeshEdit edit, bool makeQuads, float maxBendDegrees, float minQuality, out List<int[]> sizesOut, out int quadsMade, out int polygonsKept)
    {
        // Every statistic is reset here, so after a call they describe that call only.
        quadsMade = 0;
        polygonsKept = 0;
        lastPoolTris = 0;
        lastPairsTried = 0;
        lastPairsScored = 0;
        lastStitched = 0;
        lastRejBend = lastRejConvex = lastRejSquare = lastRejOther = 0;
        lastPass1 = lastPass2 = lastAugmented = 0;
        lastKeptRebuilt = 0;
        lastLooseDirect = lastLooseChains = 0;
        lastFlowSource = "";
        lastFlowSegments = lastFlowGrown = lastFlowTrials = 0;
        msPrep = msScore = msMatch = msAugment = msEmit = 0;
        DecimateTriangleFixer.ResetStats();
        
        int nSub = edit.subCount;
        int[][] list = new int[nSub][];
        sizesOut = new List<int[]>(nSub);
        // Example: maxBendDegrees 30 gives a cosBend of about 0.866; values outside 0..89 are
        // clamped first.
        float cosBend = Mathf.Cos(Mathf.Clamp(maxBendDegrees, 0f, 89f) * Mathf.Deg2Rad);
        
        int fullFaces = edit.faceFirstTri.Count;
        bool[] faceIntact = new bool[fullFaces];
        // A face is intact when none of its triangles is dead or changed; only intact faces may
        // come out as their stored polygon.
        for (int f = 0; f < fullFaces; f++)
        {
            bool intact = true;
            int first = edit.faceFirstTri[f];
            for (int k = 0; k < edit.faceTriCount[f]; k++)
            {
                int t = first + k;
                if (edit.dead[t] || edit.changed[t])
                {
                    intact = false;
                    break;
                }
            }
            faceIntact[f] = intact;
        }
        
        List<int> tris = new List<int>();
        List<int> sizes = new List<int>();
        List<int> kept = new List<int>();
        // Not cleared per submesh, so each face is handled once per call, at its first live
        // triangle.
        bool[] seen = new bool[fullFaces];
        List<int> keptQuads = new List<int>();
        HashSet<int> consumedKept = new HashSet<int>();
        
        for (int s = 0; s < nSub; s++)
        {
            tris.Clear();
            sizes.Clear();
            kept.Clear();
            keptQuads.Clear();
            consumedKept.Clear();
            dissolvedRings.Clear();
            dissolvedOwners.Clear();
            
            // Only with makeQuads, flowDissolveBrushed and a guide or flowRepair do brushed quads
            // return to the pool.
            bool dissolvesThisSub = makeQuads && flowDissolveBrushed && (guide != null || flowRepair);
            
            for (int t = 0; t < edit.triCount; t++)
            {
                if (edit.triSub[t] != s || edit.dead[t])
                {
                    continue;
                }
                int f = edit.triFace[t];
                // A brushed intact triangle face is released into the pool when making quads.
                bool released = makeQuads && f >= 0 && edit.faceCorners[f] == 3 && edit.brushed[t];
                if (f >= 0 && faceIntact[f] && !released)
                {
                    if (!seen[f])
                    {
                        seen[f] = true;
                        // Only two-triangle quads whose first triangle is brushed are dissolved.
                        if (dissolvesThisSub && edit.faceCorners[f] == 4 && edit.faceTriCount[f] == 2 && edit.brushed[edit.faceFirstTri[f]])
                        {
                            // A brushed quad goes back into the pool whole; its ring is remembered.
                            int[] ring = KeptRing(edit, f);
                            if (ring != null)
                            {
                                dissolvedRings.AddRange(ring);
                                dissolvedOwners.Add(edit.faceFirstTri[f]);
                                dissolvedOwners.Add(edit.faceFirstTri[f] + 1);
                            }
                            kept.Add(edit.faceFirstTri[f]);
                            kept.Add(edit.faceFirstTri[f] + 1);
                        }
                        else if (makeQuads && edit.faceCorners[f] == 4 && edit.faceTriCount[f] == 2)
                        {
                            // Held aside: emitted at the end unless GrowPool moves it into the
                            // pool or DecimateTriangleFixer consumes it.
                            keptQuads.Add(f);
                        }
                        else
                        {
                            // Emitted as stored, with one sizes entry for the whole face, e.g. a
                            // pentagon stored as three triangles adds nine indices and the size 5.
                            int first = edit.faceFirstTri[f];
                            for (int k = 0; k < edit.faceTriCount[f]; k++)
                            {
                                Emit(edit, first + k, tris);
                            }
                            sizes.Add(edit.faceCorners[f]);
                            polygonsKept++;
                        }
                    }
                    // All triangles of an intact face stop here, including those after the first
                    // one.
                    continue;
                }
                // Non-intact triangles join the pool when brushed, changed or part of a face; the
                // rest are emitted alone as triangles.
                if (makeQuads && (edit.brushed[t] || edit.changed[t] || f >= 0))
                {
                    kept.Add(t);
                }
                else
                {
                    Emit(edit, t, tris);
                    sizes.Add(3);
                }
            }
            
            if (kept.Count > 0)
            {
                activeField = null;
                if (makeQuads && (guide != null || flowRepair) && kept.Count > 0)
                {
                    // Without flowRepair the guide is used as is; with it, AutoField's field wins
                    // and the guide is the fallback when that returns null.
                    var source = guide;
                    if (flowRepair)
                    {
                        var auto = AutoField(edit, kept, keptQuads, cosBend, minQuality, guide);
                        if (auto != null)
                        {
                            source = auto;
                        }
                    }
                    if (source != null && source.Count > 0)
                    {
                        activeField = source;
                        lastFlowSource = source.source;
                        lastFlowSegments += source.Count;
                        // Each round pairs the pool on trial, then pulls in kept quads touching
                        // lone triangles; it stops when none is lone, no quad moves, or after
                        // flowGrowRings rounds.
                        for (int g = 0; g < flowGrowRings; g++)
                        {
                            Trial(edit, kept, cosBend, minQuality);
                            if (trialLone.Count == 0)
                            {
                                break;
                            }
                            int took = GrowPool(edit, kept, keptQuads, trialLone);
                            lastFlowGrown += took;
                            if (took == 0)
                            {
                                break;
                            }
                        }
                    }
                }
                lastPoolTris += kept.Count;
                // The real run, with activeField still set so Score's alignment applies; it may
                // add faces to consumedKept.
                quadsMade += PairPool(edit, kept, cosBend, minQuality, tris, sizes, keptQuads, consumedKept);
                activeField = null;
            }
            
            // Kept quads still listed and not consumed are emitted as their two stored triangles
            // with size 4.
            for (int i = 0; i < keptQuads.Count; i++)
            {
                int f = keptQuads[i];
                if (consumedKept.Contains(f))
                {
                    continue;
                }
                Emit(edit, edit.faceFirstTri[f], tris);
                Emit(edit, edit.faceFirstTri[f] + 1, tris);
                sizes.Add(4);
                polygonsKept++;
            }
            
            list[s] = tris.ToArray();
            bool hasSizes = false;
            for (int i = 0; i < sizes.Count; i++)
            {
                if (sizes[i] > 3)
                {
                    hasSizes = true;
                    break;
                }
            }
            // A null sizes array means every polygon in that submesh is a triangle.
            sizesOut.Add(hasSizes ? sizes.ToArray() : null);
        }
        
        return list;
    }
    
    /// <summary>
    /// Appends t's three stored corner indices, keeping their winding.
    /// </summary>
    private static void Emit(DecimateMeshEdit edit, int t, List<int> tris)
    {
        tris.Add(edit.triCorner[t * 3 + 0]);
        tris.Add(edit.triCorner[t * 3 + 1]);
        tris.Add(edit.triCorner[t * 3 + 2]);
    }
    
    /// <summary>
    /// Pairs the pool's edge-sharing triangles into quads, writes quads and leftover triangles to
    /// tris and sizes, and returns the number of quads.
    /// </summary>
    private static int PairPool(DecimateMeshEdit edit, List<int> pool, float cosBend, float minQuality, List<int> tris, List<int> sizes, List<int> keptQuads, HashSet<int> consumedKept)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Maps each directed edge, keyed by canonical corners, to the first pool triangle having
        // it; later triangles with the same directed edge are not recorded.
        Dictionary<long, int> byEdge = new Dictionary<long, int>(pool.Count * 3, MixedLongComparer.Instance);
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            for (int k = 0; k < 3; k++)
            {
                long key = Key(edit.CanonCorner(t, k), edit.CanonCorner(t, (k + 1) % 3));
                if (!byEdge.ContainsKey(key))
                {
                    byEdge[key] = t;
                }
            }
        }
        
        msPrep += (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        
        // Example: minQuality 0.3 with fallbackQuality 0.02 gives 0.02, so pairs from 0.02 to 0.3
        // become candidates for the second pass and augmenting only.
        float floor = Mathf.Min(minQuality, Mathf.Max(0f, fallbackQuality));
        List<Pair> pairs = new List<Pair>();
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            for (int k = 0; k < 3; k++)
            {
                int u = edit.CanonCorner(t, k);
                int v = edit.CanonCorner(t, (k + 1) % 3);
                if (!byEdge.TryGetValue(Key(v, u), out int nb) || nb <= t)
                {
                    continue;
                }
                lastPairsTried++;
                 float score, q;
                // Relaxed pairs, with both triangles in relaxedPairing, get a zero floor and
                // corners up to relaxedCornerDegrees instead of 170.
                bool relaxed = edit.relaxedPairing.Contains(t) && edit.relaxedPairing.Contains(nb);
                // With an active field, any pair passing the last-resort geometric limits is a
                // candidate, leaving the choice to field-weighted quality.
                bool ok = activeField != null
                    ? Score(edit, t, k, nb, cosBend, 0f, out score, out q, lastResortMaxCorner, lastResortMinCorner)
                    : Score(edit, t, k, nb, cosBend, relaxed ? 0f : floor, out score, out q, relaxed ? relaxedCornerDegrees : 170f);
                if (ok)
                {
                    Pair pr;
                    pr.a = t;
                    pr.b = nb;
                    pr.k = k;
                    pr.score = score;
                    pr.quality = q;
                    pairs.Add(pr);
                }
            }
        }
        lastPairsScored += pairs.Count;
        
        // Ascending score puts the best quality first, which both greedy passes rely on.
        pairs.Sort(delegate(Pair x, Pair y) { return x.score.CompareTo(y.score); });
        
        msScore += (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        
        // Built after sorting so stored indices refer to sorted positions.
        Dictionary<int, List<int>> pairsOf = new Dictionary<int, List<int>>();
        for (int i = 0; i < pairs.Count; i++)
        {
            AddPairOf(pairsOf, pairs[i].a, i);
            AddPairOf(pairsOf, pairs[i].b, i);
        }
        
        Dictionary<int, int> mate = new Dictionary<int, int>();
        // Pass one takes, best first, pairs that reach the floor with both triangles free.
        // Example: qualities 0.9, 0.4 and 0.2 with minQuality 0.5 let only 0.9 in here.
        float majorFloor = activeField != null ? flowMinQuality : minQuality;
        for (int i = 0; i < pairs.Count; i++)
        {
            Pair pr = pairs[i];
            if (pr.quality < majorFloor || mate.ContainsKey(pr.a) || mate.ContainsKey(pr.b))
            {
                continue;
            }
            mate[pr.a] = i;
            mate[pr.b] = i;
            lastPass1++;
        }
        
        // Pass two fills in with any remaining candidate whose triangles are both free.
        for (int i = 0; i < pairs.Count; i++)
        {
            Pair pr = pairs[i];
            if (mate.ContainsKey(pr.a) || mate.ContainsKey(pr.b))
            {
                continue;
            }
            mate[pr.a] = i;
            mate[pr.b] = i;
            lastPass2++;
        }
        msMatch += (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        
        // Zero disables the search.
        if (augmentDepth > 0)
        {
            HashSet<int> visited = new HashSet<int>();
            List<int> chain = new List<int>();
            for (int i = 0; i < pool.Count; i++)
            {
                int t = pool[i];
                // Only free triangles with at least one candidate start a search.
                if (mate.ContainsKey(t) || !pairsOf.ContainsKey(t))
                {
                    continue;
                }
                visited.Clear();
                chain.Clear();
                visited.Add(t);
                if (!Augment(t, augmentDepth, pairs, pairsOf, mate, visited, chain))
                {
                    continue;
                }
                // Dropped pairs are cleared before taken pairs are written, since the taken pairs
                // reuse their triangles.
                for (int k = 1; k < chain.Count; k += 2)
                {
                    Pair wasMate = pairs[chain[k]];
                    mate.Remove(wasMate.a);
                    mate.Remove(wasMate.b);
                }
                for (int k = 0; k < chain.Count; k += 2)
                {
                    Pair take = pairs[chain[k]];
                    mate[take.a] = chain[k];
                    mate[take.b] = chain[k];
                }
                lastAugmented++;
            }
        }
        
        bool missing = false;
        for (int i = 0; i < pool.Count && !missing; i++)
        {
            missing = !mate.ContainsKey(pool[i]);
        }
        // Runs only when some pool triangle is still unmated.
        if (lastResort && missing)
        {
            LastResort(edit, pool, byEdge, pairs, pairsOf, mate);
        }
        
        msAugment += (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        
        // Trial mode ends here, after matching and before Stitch changes any corner or tris and
        // sizes are touched, so the mesh is left as it was.
        if (trialOnly)
        {
            trialLone.Clear();
            trialGoodRings.Clear();
            trialGoodOwners.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                if (!mate.ContainsKey(pool[i]))
                {
                    trialLone.Add(pool[i]);
                }
            }
            float strong = 0f;
            List<float> qualities = new List<float>();
            // mate lists each pair under both triangles; counting it only under pr.a takes it
            // once.
            foreach (KeyValuePair<int, int> pick in mate)
            {
                Pair pr = pairs[pick.Value];
                if (pick.Key == pr.a)
                {
                    qualities.Add(pr.quality);
                }
            }
            if (qualities.Count > 0)
            {
                // Example: qualities 0.2, 0.5 and 0.8 with flowSeedQuality 1 give strong =
                // max(0.5, 0.4) = 0.5, so two pairs become seeds.
                qualities.Sort();
                // Negative keeps everything that was kept.
                strong = flowSeedQuality < 0 ? 0f : Mathf.Max(qualities[qualities.Count / 2], qualities[qualities.Count - 1] * flowSeedQuality * 0.5f);
                foreach (KeyValuePair<int, int> pick in mate)
                {
                    Pair pr = pairs[pick.Value];
                    if (pick.Key != pr.a || pr.quality < strong)
                    {
                        continue;
                    }
                    trialGoodRings.AddRange(PairRing(edit, pr));
                    trialGoodOwners.Add(pr.a);
                    trialGoodOwners.Add(pr.b);
                }
            }
            return 0;
        }
        
        // Both triangles of a pair appear in the pool, so keep makes each pair stitched and listed
        // once.
        HashSet<int> keep = new HashSet<int>();
        List<int> mates = new List<int>();
        for (int i = 0; i < pool.Count; i++)
        {
            int t = pool[i];
            if (!mate.TryGetValue(t, out int p) || keep.Contains(p))
            {
                continue;
            }
            keep.Add(p);
            Pair pr = pairs[p];
            // Stitching precedes ring building, so rings use a's vertex indices on the shared
            // edge.
            Stitch(edit, pr.a, pr.k, pr.b);
            mates.Add(p);
        }
        
        HashSet<int> rebuilt = null;
        List<int> rebuiltRings = null;
        bool stillMissing = false;
        for (int i = 0; i < pool.Count && !stillMissing; i++)
        {
            stillMissing = !mate.ContainsKey(pool[i]);
        }
        
        // Runs only when fixLoneTriangles is on, triangles remain unmated and edit.CanGrow.
        if (fixLoneTriangles && stillMissing && edit.CanGrow)
        {
            // rings, owners and others are parallel: mated quads give four corners and both
            // triangles, lone triangles three corners and -1, nearby kept quads four corners and
            // their two triangles.
            List<int[]> rings = new List<int[]>(mates.Count + 8);
            List<int> owners = new List<int>(mates.Count + 8);
            List<int> others = new List<int>(mates.Count + 8);
            for (int i = 0; i < mates.Count; i++)
            {
                Pair pr = pairs[mates[i]];
                rings.Add(PairRing(edit, pr));
                owners.Add(pr.a);
                others.Add(pr.b);
            }
            List<int> lone = new List<int>();
            for (int i = 0; i < pool.Count; i++)
            {
                int t = pool[i];
                if (!mate.ContainsKey(t))
                {
                    rings.Add(new[] { edit.triCorner[t * 3 + 0], edit.triCorner[t * 3 + 1], edit.triCorner[t * 3 + 2] });
                    owners.Add(t);
                    others.Add(-1);
                    lone.Add(t);
                }
            }
            // Only kept quads within keptRings corner rings of a lone triangle are offered for
            // rebuilding.
            List<int> nearKept = NearKeptQuads(edit, lone, keptQuads, keptRings);
            for (int i = 0; i < nearKept.Count; i++)
            {
                int f = nearKept[i];
                int[] ring = KeptRing(edit, f);
                if (ring == null)
                {
                    continue;
                }
                rings.Add(ring);
                owners.Add(edit.faceFirstTri[f]);
                others.Add(edit.faceFirstTri[f] + 1);
            }
            rebuilt = new HashSet<int>();
            rebuiltRings = new List<int>();
            // Fix reports the owner triangles it replaced in rebuilt and the new quads, four
            // indices each, in rebuiltRings.
            DecimateTriangleFixer.Fix(edit, rings, owners, others, rebuilt, rebuiltRings);
            // Each new quad adds two live triangles and each replaced one goes: 12 indices (3
            // quads) replacing 5 triangles adds 1.
            edit.liveTris += rebuiltRings.Count / 2 - rebuilt.Count;
            // Replaced kept quads are marked consumed so Order will not emit them, then removed
            // from rebuilt so it names pool triangles only.
            for (int i = 0; i < nearKept.Count; i++)
            {
                int f = nearKept[i];
                if (rebuilt.Contains(edit.faceFirstTri[f]))
                {
                    consumedKept.Add(f);
                    rebuilt.Remove(edit.faceFirstTri[f]);
                    rebuilt.Remove(edit.faceFirstTri[f] + 1);
                    lastKeptRebuilt++;
                }
            }
        }
        
        int made = 0;
        for (int i = 0; i < mates.Count; i++)
        {
            Pair pr = pairs[mates[i]];
            // A mated pair is skipped when its first triangle was replaced.
            if (rebuilt != null && rebuilt.Contains(pr.a))
            {
                continue;
            }
            Emit(edit, pr.a, tris);
            Emit(edit, pr.b, tris);
            sizes.Add(4);
            made++;
        }
        if (rebuiltRings != null)
        {
            // Each rebuilt ring a,b,c,d is fanned into triangles a,b,c and a,c,d.
            for (int i = 0; i + 3 < rebuiltRings.Count; i += 4)
            {
                int a = rebuiltRings[i];
                int b = rebuiltRings[i + 1];
                int c = rebuiltRings[i + 2];
                int d = rebuiltRings[i + 3];
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
                tris.Add(a);
                tris.Add(c);
                tris.Add(d);
                sizes.Add(4);
                made++;
            }
        }
        // Unmated pool triangles that were not replaced come out as single triangles.
        for (int i = 0; i < pool.Count; i++)
        {
            if (mate.ContainsKey(pool[i]))
            {
                continue;
            }
            if (rebuilt != null && rebuilt.Contains(pool[i]))
            {
                continue;
            }
            Emit(edit, pool[i], tris);
            sizes.Add(3);
        }
        msEmit += (float)sw.Elapsed.TotalMilliseconds;
        return made;
    }
    
    /// Kept quads within a number of corner rings of the lone triangles.
    private static List<int> NearKeptQuads(DecimateMeshEdit edit, List<int> lone, List<int> keptQuads, int rings)
    {
        List<int> result = new List<int>();
        // Zero rings, no lone triangles or no kept quads give an empty list.
        if (rings <= 0 || lone.Count == 0 || keptQuads.Count == 0)
        {
            return result;
        }
        HashSet<int> kept = new HashSet<int>(keptQuads);
        HashSet<int> taken = new HashSet<int>();
        List<int> tris = new List<int>();
        List<int> front = new List<int>();
        HashSet<int> reached = new HashSet<int>();
        // The first front is the canonical corners of the lone triangles; reached keeps each
        // corner queued once.
        for (int i = 0; i < lone.Count; i++)
        {
            for (int k = 0; k < 3; k++)
            {
                int c = edit.CanonCorner(lone[i], k);
                if (reached.Add(c))
                {
                    front.Add(c);
                }
            }
        }
        // Each round collects kept quads touching the front and makes their new corners the next
        // front; keptRings 2 reaches quads touching a lone triangle, then quads touching those.
        for (int r = 0; r < rings && front.Count > 0; r++)
        {
            List<int> next = new List<int>();
            for (int i = 0; i < front.Count; i++)
            {
                edit.TrisOf(front[i], tris);
                for (int j = 0; j < tris.Count; j++)
                {
                    int f = edit.triFace[tris[j]];
                    // taken.Add fails for a quad already listed, so each appears once.
                    if (f < 0 || !kept.Contains(f) || !taken.Add(f))
                    {
                        continue;
                    }
                    result.Add(f);
                    int first = edit.faceFirstTri[f];
                    for (int t = first; t <= first + 1; t++)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int c = edit.CanonCorner(t, k);
                            if (reached.Add(c))
                            {
                                next.Add(c);
                            }
                        }
                    }
                }
            }
            front = next;
        }
        return result;
    }
    
    /// The four corners of a kept two-triangle quad, or null when its triangles
    /// do not share an edge.
    private static int[] KeptRing(DecimateMeshEdit edit, int f)
    {
        // A kept quad's two triangles are taken as consecutive, starting at faceFirstTri.
        int t1 = edit.faceFirstTri[f];
        int t2 = t1 + 1;
        for (int k = 0; k < 3; k++)
        {
            int a = edit.triCorner[t1 * 3 + k];
            int b = edit.triCorner[t1 * 3 + (k + 1) % 3];
            int c = edit.triCorner[t1 * 3 + (k + 2) % 3];
            int ca = edit.canon[a];
            int cb = edit.canon[b];
            // Searches for the edge of t1 whose two canonical ends both lie in t2: the diagonal
            // the triangles share.
            if (!edit.TriHas(t2, ca) || !edit.TriHas(t2, cb))
            {
                continue;
            }
            int d = -1;
            // d ends as t2's last corner off that edge.
            for (int i = 0; i < 3; i++)
            {
                int o = edit.triCorner[t2 * 3 + i];
                int co = edit.canon[o];
                if (co != ca && co != cb)
                {
                    d = o;
                }
            }
            // A t2 with no third corner, or one matching c, would fold the quad into a triangle.
            if (d < 0 || edit.canon[d] == edit.canon[c])
            {
                return null;
            }
            // The order a, d, b, c walks around the quad with a and b as diagonal ends, the same
            // order Score uses.
            return new[] { a, d, b, c };
        }
        return null;
    }
    
    /// <summary>
    /// Builds the ring a, d, b, c for a scored pair, using its stored shared edge k.
    /// </summary>
    private static int[] PairRing(DecimateMeshEdit edit, Pair pr)
    {
        int a = edit.triCorner[pr.a * 3 + pr.k];
        int b = edit.triCorner[pr.a * 3 + (pr.k + 1) % 3];
        int c = edit.triCorner[pr.a * 3 + (pr.k + 2) % 3];
        int ca = edit.canon[a];
        int cb = edit.canon[b];
        // Starts at t2's first corner, so a ring is returned even when no off-edge corner is
        // found.
        int d = edit.triCorner[pr.b * 3];
        for (int i = 0; i < 3; i++)
        {
            int o = edit.triCorner[pr.b * 3 + i];
            int co = edit.canon[o];
            if (co != ca && co != cb)
            {
                d = o;
                break;
            }
        }
        return new[] { a, d, b, c };
    }
    
    private static long Key(int a, int b)
    {
        // a fills the high 32 bits and b the low 32; the uint cast keeps a negative b from filling
        // the high bits. Key(u, v) and Key(v, u) differ, so byEdge tells the two directions of an
        // edge apart.
        return ((long)a << 32) | (uint)b;
    }
    
    /// <summary>
    /// Rewrites t2's corners on the shared edge to t1's exact vertex indices; only t2 changes.
    /// </summary>
    private static void Stitch(DecimateMeshEdit edit, int t1, int k, int t2)
    {
        int sharedA = edit.triCorner[t1 * 3 + k];
        int sharedB = edit.triCorner[t1 * 3 + (k + 1) % 3];
        int ca = edit.canon[sharedA];
        int cb = edit.canon[sharedB];

        // A corner with the same canonical vertex as a shared corner but another index, such as a
        // split copy, is redirected, so both quad triangles use the same vertices.
        for (int c = 0; c < 3; c++)
        {
            int o = edit.triCorner[t2 * 3 + c];
            int co = edit.canon[o];
            if (co == ca && o != sharedA)
            {
                edit.triCorner[t2 * 3 + c] = sharedA;
                lastStitched++;
            }
            else if (co == cb && o != sharedB)
            {
                edit.triCorner[t2 * 3 + c] = sharedB;
                lastStitched++;
            }
        }
    }
    
    /// <summary>
    /// Checks that t1 and t2 form a usable quad across t1's edge k and rates it; returns false with
    /// a reject counter raised, or true with score = 1 - quality.
    /// </summary>
    private static bool Score(DecimateMeshEdit edit, int t1, int k, int t2, float cosBend, float minQuality, out float score, out float qualityOut, float maxCorner, float minCorner = 10f)
    {
        score = 0f;
        qualityOut = 0f;
        int a = edit.triCorner[t1 * 3 + k];
        int b = edit.triCorner[t1 * 3 + (k + 1) % 3];
        int c = edit.triCorner[t1 * 3 + (k + 2) % 3];
        int ca = edit.canon[a];
        int cb = edit.canon[b];
        
        // d is t2's first corner off the shared edge.
        int d = -1;
        for (int i = 0; i < 3; i++)
        {
            int o = edit.triCorner[t2 * 3 + i];
            int co = edit.canon[o];
            if (co != ca && co != cb)
            {
                d = o;
                break;
            }
        }
        // A missing fourth corner, or one matching c, fails as an other reject.
        if (d < 0 || edit.canon[d] == edit.canon[c])
        {
            lastRejOther++;
            return false;
        }
        
        Vector3 va = edit.verts[a];
        Vector3 vb = edit.verts[b];
        Vector3 vc = edit.verts[c];
        Vector3 vd = edit.verts[d];
        
        // The two planes have to agree about which way is out.
        Vector3 n1 = Vector3.Cross(vb - va, vc - va);
        // n2 comes from b, a, d, t2 walked with the shared edge reversed, so both normals point to
        // the same side when the triangles agree.
        Vector3 n2 = Vector3.Cross(va - vb, vd - vb);
        float m1 = n1.magnitude;
        float m2 = n2.magnitude;
        // Degenerate triangles fail without raising a counter.
        if (m1 < 1e-20f || m2 < 1e-20f)
        {
            return false;
        }
        
        // Example: with cosBend 0.866 (30 degrees), a cosine of 0.9, about 26 degrees, passes.
        float cos = Vector3.Dot(n1 / m1, n2 / m2);
        if (cos < cosBend)
        {
            lastRejBend++;
            return false;
        }
        // Saved for the bend penalty on squareness below.
        float bendDegrees = Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Rad2Deg;
        
        // The quad has to be convex.
        if (Vector3.Dot(Vector3.Cross(vd - va, vc - va), n1) <= 0f)
        {
            lastRejConvex++;
            return false;
        }
        // Together with the previous check: triangles a,d,c and d,b,c must both face along n1, so
        // diagonal d-c also splits the quad into same-facing halves, which holds only for a convex
        // quad.
        if (Vector3.Dot(Vector3.Cross(vb - vd, vc - vd), n1) <= 0f)
        {
            lastRejConvex++;
            return false;
        }
        
        Vector3[] qq = new[] { va, vd, vb, vc };
        // Corner angles in ring order; one below minCorner (10 by default) or above maxCorner
        // fails and counts as a convex reject.
        for (int i = 0; i < 4; i++)
        {
            Vector3 o = qq[i];
            Vector3 e0 = qq[(i + 3) % 4] - o;
            Vector3 e1 = qq[(i + 1) % 4] - o;
            if (e0.sqrMagnitude < 1e-20f || e1.sqrMagnitude < 1e-20f)
            {
                return false;
            }
            float angle = Vector3.Angle(e0, e1);
            if (angle < minCorner || angle > maxCorner)
            {
                lastRejConvex++;
                return false;
            }
        }
        
        float s = Squareness(va, vd, vb, vc);
        // Bend penalty: with maxBend 30 the range is 30, so a 15-degree bend scales s by 0.75 and
        // a bend at the limit halves it; the floor of 1 degree keeps a zero limit from dividing by
        // zero.
        float range = Mathf.Max(1f, Mathf.Acos(Mathf.Clamp(cosBend, -1f, 1f)) * Mathf.Rad2Deg);
        s *= 1f - 0.5f * Mathf.Clamp01(bendDegrees / range);

        if (activeField != null)
        {
            // The quad's own triangles are left out while it is weighed.
            activeField.excludeA = t1;
            activeField.excludeB = t2;
            float agreement01;
            // A negative alignment means the field gives no answer, and s stays as it was.
            float alignment = activeField.Alignment(va, vd, vb, vc, out agreement01);
            activeField.excludeA = -1;
            activeField.excludeB = -1;
            if (alignment >= 0f)
            {
                // weight rises from 0.7 to 1 as s reaches 0.35; agreement01 then blends, replacing
                // s with the field's value at 1 and leaving it unchanged at 0.
                float weight = 0.7f + 0.3f * Mathf.Clamp01(s / 0.35f);
                s = Mathf.Lerp(s, alignment * weight, agreement01);
            }
        }
        if (s < minQuality)
        {
            lastRejSquare++;
            return false;
        }
        
        // The inverse makes an ascending sort put the squarest pairs first.
        score = 1f - s;
        qualityOut = s;
        return true;
    }

    /// <summary>
    /// Rates a quad walked a, b, c, d from 0 to 1 as the product of four factors, each from 0 to 1;
    /// a square scores 1.
    /// </summary>
    public static float Squareness(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        Vector3 d1 = c - a;
        Vector3 d2 = d - b;
        float l1 = d1.magnitude;
        float l2 = d2.magnitude;
        if (l1 < 1e-20f || l2 < 1e-20f)
        {
            return 0f;
        }
        
        // Ratio of the shorter diagonal to the longer.
        float diag = Mathf.Min(l1, l2) / Mathf.Max(l1, l2);
        // 1 when the diagonals cross at right angles, 0 when they are parallel.
        float stagger = 1f - Mathf.Abs(Vector3.Dot(d1 / l1, d2 / l2));
        
        float ab = (b - a).magnitude;
        float bc = (c - b).magnitude;
        float cd = (d - c).magnitude;
        float da = (a - d).magnitude;
        float minSide = Mathf.Min(Mathf.Min(ab, bc), Mathf.Min(cd, da));
        float maxSide = Mathf.Max(Mathf.Max(ab, bc), Mathf.Max(cd, da));
        if (maxSide < 1e-20f)
        {
            return 0f;
        }
        // Square root of the shortest side over the longest, a milder penalty than the plain
        // ratio.
        float rectangle = Mathf.Sqrt(minSide / maxSide);
        
        Vector3[] corners = new[] { a, b, c, d };
        float worst = 0f;
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = corners[i];
            float ang = Vector3.Angle(corners[(i + 3) % 4] - p, corners[(i + 1) % 4] - p);
            worst = Mathf.Max(worst, Mathf.Abs(ang - 90f));
        }
        // Used squared in the product, so skewed corners cost more. Example: a 2-by-1 rectangle
        // has diag 1, diagonals at cosine 0.6 so stagger 0.4, rectangle about 0.707 and convex 1,
        // for a score near 0.28.
        float convex = Mathf.Clamp01(1f - worst / 90f);
        
        return diag * stagger * rectangle * convex * convex;
    }
    
    /// <summary>
    /// Most pairs one augmenting path may take in normal pairing; zero or less disables the search.
    /// </summary>
    public static int augmentDepth = 4;
    /// <summary>
    /// Largest corner angle for relaxed pairs when no field is active.
    /// </summary>
    public static float relaxedCornerDegrees = 178f;
    /// <summary>
    /// Corner rings NearKeptQuads searches for kept quads to offer DecimateTriangleFixer.
    /// </summary>
    public static int keptRings = 2;
    
    #region Last resort 
    /// <summary>
    /// Runs LastResort whenever normal pairing leaves a pool triangle unmated.
    /// </summary>
    public static bool lastResort = true;
    public static float lastResortBendDegrees = 60f;
    public static float lastResortMinCorner = 3f;
    public static float lastResortMaxCorner = 177f;
    /// <summary>
    /// Path depth for the last-resort search, deeper than augmentDepth by default.
    /// </summary>
    public static int lastResortAugmentDepth = 12;
    #endregion
    
    /// <summary>
    /// Lets PairPool hand leftover triangles, their mated neighbors and nearby kept quads to
    /// DecimateTriangleFixer.
    /// </summary>
    public static bool fixLoneTriangles = true;
    
    /// <summary>
    /// Statistics reset by Order; trials restore the pairing counters, so they reflect real runs
    /// only.
    /// </summary>
    public static int lastPoolTris;
    public static int lastPairsTried;
    public static int lastPairsScored;
    public static int lastStitched;
    public static int lastRejBend;
    public static int lastRejConvex;
    public static int lastRejSquare;
    public static int lastRejOther;
    public static int lastPass1;
    public static int lastPass2;
    public static int lastAugmented;
    /// <summary>
    /// Milliseconds per PairPool phase, summed over the call and including trial runs.
    /// </summary>
    public static float msPrep;
    public static float msScore;
    public static float msMatch;
    public static float msAugment;
    public static float msEmit;
}
