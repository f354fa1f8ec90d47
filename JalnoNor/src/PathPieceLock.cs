/*
 * Splits every painted object's posed mesh into parts and islands, called pieces, finds which
 * piece a world point or raycast hit lies on, and uses that to restrict raycasts and bakes to an
 * allowed set of pieces. EnsureParts rebuilds the MeshPiecePart list from the paint engine's
 * active managers at most once per frame, and only when an object, mesh or transform has changed.
 * A piece is a long key that packs the part index and island index. Touch results are cached per
 * pair and per piece until ClearParts. AllowedForDots builds the allowed set from a path's dots,
 * CastLocked walks a ray past pieces outside it, and BakeSet, PartHasAny and DrawFiltered apply it
 * while baking.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using XDPaint;
/// <summary>Keeps paints and previews on the allowed pieces of a model.</summary>
public class PathPieceLock : MonoBehaviour
{
    /// <summary>
    /// Set on Awake and OnEnable, so the most recently enabled instance wins; cleared on destroy
    /// only if it still points here.
    /// </summary>
    public static PathPieceLock Active;

    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;
    public bool lockToPieces = true;
    /// <summary>
    /// Both fractions scale with modelSize, the diagonal of all parts' bounds; a model of size 2
    /// gives a touch gap of 0.008.
    /// </summary>
    public float touchGapFraction = 0.004f;
    public float onSurfaceFraction = 0.01f;
    public int maxPassThrough = 32;

    public int partCount;
    public int pieceCount;
    public int partBuilds;
    public float lastBuildMs;
    public float modelSize = 1f;
    public int touchTests;
    public int hitsPassedThrough;
    public int clicksBlocked;
    public int bakesFiltered;
    public int samplesKeptOff;
    public string lastAllowed = "";

    public readonly List<MeshPiecePart> parts = new List<MeshPiecePart>();
    /// <summary>
    /// Keyed by the ordered pair, so (a,b) and (b,a) share one entry.
    /// </summary>
    readonly Dictionary<(long, long), bool> touchCache = new Dictionary<(long, long), bool>();
    readonly Dictionary<long, HashSet<long>> touchingCache = new Dictionary<long, HashSet<long>>();
    int lastEnsureFrame = -1;

    void Awake() { Active = this; }
    void OnEnable() { Active = this; }
    void OnDestroy()
    {
        if (Active == this) Active = null;
        ClearParts();
    }

    public bool On => lockToPieces && enabled;
    /// <summary>
    /// Part goes in the high 32 bits and island in the low; the uint cast stops a negative island
    /// from sign-extending over the part. The -1 "no piece" value decodes to part -1, which the
    /// range checks in Touches and TouchingOf reject.
    /// </summary>
    public static long Key(int part, int island) => ((long)part << 32) | (uint)island;
    public static int PartOf(long key) => (int)(key >> 32);
    public static int IslandOf(long key) => (int)(key & 0xffffffffL);

    public void ClearParts()
    {
        for (int i = 0; i < parts.Count; i++) if (parts[i] != null) parts[i].Release();
        parts.Clear(); touchCache.Clear(); touchingCache.Clear();
        partCount = 0; pieceCount = 0;
    }

    public bool EnsureParts()
    {
        // The frame guard returns early only when parts exist, so an empty result is looked at
        // again on every call in the same frame.
        if (lastEnsureFrame == Time.frameCount && parts.Count > 0) return true;
        lastEnsureFrame = Time.frameCount;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (submeshVisibility == null) submeshVisibility = FindObjectOfType<SubmeshVisibilityController>(true);
        if (paintEngine == null) { ClearParts(); return false; }
        var objs = new List<GameObject>();
        var meshes = new List<Mesh>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            // Objects are deduplicated, so the first manager for an object decides which mesh its
            // part uses.
            if (pm == null || pm.ObjectForPainting == null || objs.Contains(pm.ObjectForPainting)) continue;
            var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            objs.Add(pm.ObjectForPainting);
            meshes.Add(mesh);
        }
        // Existing parts are kept only when the count matches and every part, in order, reports
        // that it is not stale for its object, mesh and matrix.
        bool keep = objs.Count == parts.Count;
        for (int i = 0; keep && i < objs.Count; i++)
            if (parts[i].IsStale(objs[i], meshes[i], objs[i].transform.localToWorldMatrix)) keep = false;
        if (keep) return parts.Count > 0;
        ClearParts();
        var sw = Stopwatch.StartNew();
        Bounds all = new Bounds();
        bool haveAll = true;
        for (int i = 0; i < objs.Count; i++)
        {
            var part = new MeshPiecePart();
            part.Build(objs[i], meshes[i], objs[i].transform.localToWorldMatrix);
            parts.Add(part);
            pieceCount += part.islandCount;
            // Parts without triangles are still added, so part indexes match objs, but they are
            // left out of the combined bounds.
            if (part.tris == null || part.tris.Length == 0) continue;
            if (haveAll) { all = part.bounds; haveAll = false; }
            else all.Encapsulate(part.bounds);
        }
        partCount = parts.Count;
        partBuilds++;
        // The floor keeps TouchGap and OnSurface from becoming zero when no part has triangles.
        modelSize = Mathf.Max(all.size.magnitude, 0.0001f);
        lastBuildMs = (float)sw.Elapsed.TotalMilliseconds;
        return parts.Count > 0;
    }

    public float TouchGap => touchGapFraction * modelSize;
    public float OnSurface => onSurfaceFraction * modelSize;

    public int PartIndex(GameObject go)
    {
        if (go == null) return -1;
        for (int i = 0; i < parts.Count; i++) if (parts[i].go == go) return i;
        return -1;
    }

    public long PieceAt(Vector3 p)
    {
        if (!EnsureParts()) return -1;
        return PieceAtIn(p, -1);
    }

    /// <summary>
    /// Returns the piece of the nearest triangle within OnSurface, in every part or only onlyPart,
    /// or -1 if none; on ties the strict comparison keeps the earlier part.
    /// </summary>
    long PieceAtIn(Vector3 p, int onlyPart)
    {
        long best = -1;
        float bestD = float.MaxValue;
        float max = OnSurface;
        for (int pi = 0; pi < parts.Count; pi++)
        {
            if (onlyPart >= 0 && pi != onlyPart) continue;
            int tri = parts[pi].NearestTriangle(p, max, -1, out float d);
            if (tri < 0 || d >= bestD) continue;
            bestD = d;
            best = Key(pi, parts[pi].triIsland[tri]);
        }
        return best;
    }

    public long PieceOfHit(RaycastHit hit)
    {
        if (!EnsureParts() || hit.collider == null) return -1;
        int pi = PartIndex(hit.collider.gameObject);
        long key = pi >= 0 ? PieceAtIn(hit.point, pi) : -1;
        // Falls back to all parts when the collider is not a tracked object or nothing on its own
        // part is within range.
        return key >= 0 ? key : PieceAtIn(hit.point, -1);
    }

    public HashSet<long> PiecesAt(IList<Vector3> pts, IList<bool> floating)
    {
        var set = new HashSet<long>();
        if (pts == null || !EnsureParts()) return set;
        for (int i = 0; i < pts.Count; i++)
        {
            // Floating dots are skipped; dots without a flag count as solid.
            if (floating != null && i < floating.Count && floating[i]) continue;
            long k = PieceAtIn(pts[i], -1);
            if (k >= 0) set.Add(k);
        }
        return set;
    }

    public bool Touches(long a, long b)
    {
        if (a == b) return true;
        long lo = a < b ? a : b, hi = a < b ? b : a;
        var key = (lo, hi);
        if (touchCache.TryGetValue(key, out bool v)) return v;
        touchTests++;
        int pa = PartOf(a), pb = PartOf(b);
        v = pa >= 0 && pb >= 0 && pa < parts.Count && pb < parts.Count &&
            parts[pa].IslandTouches(IslandOf(a), parts[pb], IslandOf(b), TouchGap);
        touchCache[key] = v;
        return v;
    }

    /// <summary>Pieces that touch `a`, `a` itself included.</summary>
    public HashSet<long> TouchingOf(long a)
    {
        if (touchingCache.TryGetValue(a, out var cached)) return cached;
        var set = new HashSet<long> { a };
        int pa = PartOf(a), ia = IslandOf(a);
        if (pa < 0 || pa >= parts.Count || ia >= parts[pa].islandCount) { touchingCache[a] = set; return set; }
        var isleBounds = parts[pa].islandBounds[ia];
        Bounds near = isleBounds;
        // Bounds.Expand grows the size by the amount given, so each side moves out by one
        // TouchGap; this box cheaply filters candidates before the exact Touches test.
        near.Expand(TouchGap * 2f);
        for (int p = 0; p < parts.Count; p++)
        {
            var part = parts[p];
            if (part.islandBounds == null || !near.Intersects(part.bounds)) continue;
            for (int i = 0; i < part.islandCount; i++)
            {
                long k = Key(p, i);
                if (k == a || !near.Intersects(part.islandBounds[i])) continue;
                if (Touches(a, k)) set.Add(k);
            }
        }
        touchingCache[a] = set;
        return set;
    }

    public HashSet<long> WithTouching(HashSet<long> set)
    {
        var result = new HashSet<long>();
        if (set == null) return result;
        foreach (long k in set) result.UnionWith(TouchingOf(k));
        return result;
    }

    /// <summary>Where a path's dots may belong with PieceLock on: each dot's own piece plus the pieces touching it.</summary>
    public HashSet<long> AllowedForDots(IList<Vector3> dotsWorld, IList<bool> floating)
    {
        // An empty set means no restriction to CastLocked, PartHasAny and DrawFiltered.
        if (!On) return new HashSet<long>();
        var pieces = PiecesAt(dotsWorld, floating);
        var allowed = WithTouching(pieces);
        lastAllowed = pieces.Count + " dot piece(s), " + allowed.Count + " with touching";
        return allowed;
    }

    public bool CastLocked(Ray ray, int mask, HashSet<long> allowed, out RaycastHit hit, out bool blocked)
    {
        blocked = false;
        hit = default;
        Vector3 dir = ray.direction.normalized;
        Vector3 origin = ray.origin;
        bool filter = On && allowed != null && allowed.Count > 0 && EnsureParts();
        // Step taken past each rejected hit so the next cast does not find the same surface again;
        // it scales with the model and is never below 1e-6.
        float push = Mathf.Max(modelSize * 0.00001f, 1e-6f);
        float walked = 0f;
        int limit = filter ? maxPassThrough : 1;
        for (int pass = 0; pass < limit; pass++)
        {
            var step_ray = new Ray(origin, dir);
            RaycastHit found;
            bool got = submeshVisibility != null
                ? submeshVisibility.RaycastVisible(step_ray, float.PositiveInfinity, mask, out found)
                : Physics.Raycast(step_ray, out found, float.PositiveInfinity, mask);
            if (!got) return false;
            // Distance is made relative to the original origin: a rejected hit at 3 followed by a
            // hit 2 further on is reported at about 5.
            found.distance += walked;
            if (!filter) { hit = found; return true; }
            long piece = PieceOfHit(found);
            // A hit on no known piece is accepted unfiltered.
            if (piece < 0 || allowed.Contains(piece)) { hit = found; return true; }
            blocked = true;
            hitsPassedThrough++;
            float step = (found.point - origin).magnitude + push;
            walked += step;
            origin += dir * step;
        }
        // Reached only after maxPassThrough rejected hits, with blocked already true.
        return false;
    }

    /// <summary>What the bake may touch: the union of every path's allowed pieces. Empty when any path has no piece data.</summary>
    public HashSet<long> BakeSet(IList<RibbonPathCurve> curves)
    {
        var set = new HashSet<long>();
        if (!On || curves == null) return set;
        for (int c = 0; c < curves.Count; c++)
        {
            var curve = curves[c];
            if (curve == null) continue;
            // One curve without piece data empties the whole result, which lifts the restriction
            // for the bake.
            if (curve.allowedPieces == null || curve.allowedPieces.Count == 0) return new HashSet<long>();
            set.UnionWith(curve.allowedPieces);
        }
        return set;
    }

    public bool PartHasAny(PaintManager pm, HashSet<long> allowed)
    {
        // Returns true whenever it cannot tell, and false only when the part is known and no
        // allowed island lies in the manager's submesh; a negative SubMesh counts as 0.
        if (allowed == null || allowed.Count == 0 || pm == null) return true;
        if (!EnsureParts()) return true;
        int pi = PartIndex(pm.ObjectForPainting);
        if (pi < 0) return true;
        var part = parts[pi];
        int sub = Mathf.Max(0, pm.SubMesh);
        foreach (long k in allowed)
            if (PartOf(k) == pi && part.SubmeshHasIsland(sub, IslandOf(k))) return true;
        return false;
    }

    public bool DrawFiltered(PaintManager pm, Mesh mesh, Matrix4x4 m, int submesh, HashSet<long> allowed)
    {
        if (allowed == null || allowed.Count == 0 || pm == null) return false;
        if (!EnsureParts()) return false;
        int pi = PartIndex(pm.ObjectForPainting);
        if (pi < 0) return false;
        var part = parts[pi];
        // Drawing applies only to the exact mesh the part was built from.
        if (part.mesh != mesh) return false;
        part.EnsureDrawMesh();
        if (part.drawMesh == null || part.drawSub == null) return false;
        foreach (long k in allowed)
        {
            if (PartOf(k) != pi) continue;
            // drawSub is indexed by submesh*islandCount+island; with 4 islands, submesh 1 and
            // island 2, the key is 6.
            if (!part.drawSub.TryGetValue(submesh * part.islandCount + IslandOf(k), out int sub)) continue;
            Graphics.DrawMeshNow(part.drawMesh, m, sub);
        }
        // True once the part is handled, even if no allowed island matched and nothing was drawn.
        bakesFiltered++;
        return true;
    }
}
