using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The web coat brush: lays a coloured coat (dust, snow and the like) onto the threads of the
/// visible webs, or wears it off again.
///
/// The coat lives in a grid of cells stored with each web; the brush only changes those cells
/// and the web's visual mesh is rebuilt from them once per frame.
/// </summary>
public class WebCoatBrush : MonoBehaviour
{
    // --- wiring ---------------------------------------------------------------

    public SpiderWebTool tool;
    public PaintEngine paintEngine;

    /// <summary>Roughly how many cells span a web; sets the cell size the first time the brush
    /// meets a web.</summary>
    public float cellsAcross = 80f;

    /// <summary>How far past the skin the dab carries, in brush radii.</summary>
    public float pastSurface = 0.5f;

    // --- state ----------------------------------------------------------------

    public bool strokeOpen;

    /// <summary>Coat of each web as it was when the open stroke first touched it, so the whole
    /// stroke is one undo.</summary>
    readonly Dictionary<SpiderWebData, WebCoatField> before = new();

    /// <summary>Webs changed this frame; their visual meshes are regenerated in LateUpdate.</summary>
    readonly HashSet<SpiderWebData> dirty = new();

    /// <summary>Cells a single Dab() deposited on, so the brush does not compound on itself.</summary>
    readonly HashSet<long> dabCells = new();

    public int dabs;
    public int cellsTouched;
    public int lastWebsTouched;
    public int undoSteps;
    public string lastAction = "";

    static WebCoatBrush cached;
    public static WebCoatBrush Find()
    {
        if (cached == null) cached = FindObjectOfType<WebCoatBrush>(true);
        return cached;
    }

    /// <summary>True when the grid has at least one web worth coating. Without it the core
    /// pen should keep painting pixels - the tool is inert to anyone not drawing webs.</summary>
    public bool HasWebs()
    {
        if (!tool || !tool.store) return false;
        for (int i = 0; i < tool.store.items.Count; i++)
        {
            var d = tool.store.items[i];
            if (d != null && d.show && d.Count >= d.MinDots) return true;
        }
        return false;
    }

    // --- stroke lifecycle -----------------------------------------------------

    public void BeginStroke()
    {
        strokeOpen = true;
        before.Clear();
    }

    /// <summary>Closes the stroke and registers one undo covering every web touched.</summary>
    public bool EndStroke(string label)
    {
        if (!strokeOpen) return false;
        strokeOpen = false;

        bool any = before.Count > 0;
        if (any) RecordUndo(new Dictionary<SpiderWebData, WebCoatField>(before), label);
        before.Clear();
        return any;
    }

    // --- one dab --------------------------------------------------------------

    /// <summary>
    /// Paints along the ray for one dab: walks every thread of every visible web and deposits
    /// where the perpendicular distance to the ray is under the brush radius. A web that is
    /// nowhere near is skipped on its bounds before its threads are touched.
    /// </summary>
    public bool Dab(Ray ray, float surfaceDist, float worldR, float hardness,
        float amount, float buildCap, Color color, bool remove)
    {
        lastWebsTouched = 0;
        if (!tool || !tool.store || worldR <= 0 || amount <= 0) return false;

        var root = tool.ModelRoot();
        if (!root) return false;

        // A ray that hit no surface (infinite distance) reaches every web; otherwise the dab
        // carries pastSurface radii beyond the hit, e.g. hit at 2, radius 0.2, factor 0.5 gives
        // 2.1.
        float far = float.IsInfinity(surfaceDist) ? float.MaxValue : surfaceDist + worldR * pastSurface;
        bool any = false;

        for (int i = 0; i < tool.store.items.Count; i++)
        {
            var d = tool.store.items[i];
            if (d == null || !d.show || d.Count < d.MinDots) continue;
            var spin = tool.GetSpin(d);
            if (spin == null || spin.threads.Count == 0) continue;
            if (!spin.Bounds(out var b)) continue;

            // The bounds grow by twice the brush radius so a thread at the edge of the web still
            // counts as near the ray.
            b.Expand(worldR * 2f);
            // A ray starting inside the bounds has no entry distance worth testing, so only
            // outside origins are checked against far.
            if (!b.Contains(ray.origin))
            {
                if (!b.IntersectRay(ray, out float t0) || t0 > far) continue;
            }

            EnsureCellSize(d, spin, root);

            // Only the first dab of a stroke on a web snapshots it; later dabs must not overwrite
            // that snapshot or undo would stop partway through the stroke.
            bool snap = strokeOpen && !before.ContainsKey(d);
            var old = snap ? d.coat.Clone() : null;

            int n = DepositAlongRay(d, spin, root, ray, far, worldR, hardness, amount, buildCap, color, remove);
            // A web the ray passed near but deposited nothing on gets no snapshot, no rebuild and
            // no undo entry.
            if (n == 0) continue;

            if (old != null) before[d] = old;
            // Pruning after removal drops worn cells so they no longer count or build tube rings.
            if (remove) d.coat.Prune(0.01f);
            Touched(d);
            any = true;
            lastWebsTouched++;
        }

        if (any) dabs++;
        return any;
    }

    /// <summary>Adds (or removes) one colour over every visible web at once. One undo for the lot.</summary>
    public int CoatAll(float amount, float buildCap, Color color, bool remove, string label)
    {
        if (!tool || !tool.store) return 0;
        var root = tool.ModelRoot();
        if (!root) return 0;

        var was = new Dictionary<SpiderWebData, WebCoatField>();
        int webs = 0;
        for (int i = 0; i < tool.store.items.Count; i++)
        {
            var d = tool.store.items[i];
            if (d == null || !d.show || d.Count < d.MinDots) continue;
            var spin = tool.GetSpin(d);
            if (spin == null || spin.threads.Count == 0) continue;

            EnsureCellSize(d, spin, root);
            // The clone is taken before depositing and kept only if something changed, so
            // untouched webs stay out of the undo step.
            var old = d.coat.Clone();
            int n = DepositAll(d, spin, root, amount, buildCap, color, remove);
            if (n == 0) continue;

            if (remove) d.coat.Prune(0.01f);
            was[d] = old;
            Touched(d);
            webs++;
        }

        if (webs > 0) RecordUndo(was, label);
        lastAction = label + ": " + webs + (webs == 1 ? " web" : " webs");
        return webs;
    }

    /// <summary>Drops everything on the given web (or all webs when only is null), one undo.</summary>
    public int ClearCoat(SpiderWebData only)
    {
        if (!tool || !tool.store) return 0;
        var was = new Dictionary<SpiderWebData, WebCoatField>();
        for (int i = 0; i < tool.store.items.Count; i++)
        {
            var d = tool.store.items[i];
            if (d == null || (only != null && d != only)) continue;
            if (d.coat.Count == 0) continue;
            was[d] = d.coat.Clone();
            d.coat.Clear();
            Touched(d);
        }
        if (was.Count > 0) RecordUndo(was, "Clear web snow / dust");
        lastAction = "cleared " + was.Count;
        return was.Count;
    }

    // --- deposition -----------------------------------------------------------

    /// <summary>Grid cell edge, once: derived from the web's own size the first time the brush
    /// meets it, then kept - changing it would throw the whole coat away. A size set on the
    /// field before any dab (a loaded save) always wins.</summary>
    void EnsureCellSize(SpiderWebData d, WebSpinResult spin, Transform root)
    {
        if (d.coat == null) d.coat = new WebCoatField();
        // A non-zero size is never replaced: every existing key depends on it.
        if (d.coat.cellSize > 0) return;

        float lossy = RootScale(root);
        // The extent is never below 40 silk thicknesses, so a tiny web still gets a workable grid.
        float extent = Mathf.Max(spin.webSize, spin.thickness * 40f) / lossy;
        // A cell is at least three silk thicknesses wide and cellsAcross is floored at 8, e.g.
        // extent 4 with 80 across gives 0.05 unless the thickness rule is larger.
        d.coat.cellSize = Mathf.Max(extent / Mathf.Max(8f, cellsAcross), spin.thickness / lossy * 3f);
    }

    /// <summary>
    /// Samples every thread that passes near the ray and deposits, centre-weighted, on each
    /// grid cell whose sample lies within the brush radius and no further along the ray than maxT.
    /// </summary>
    int DepositAlongRay(SpiderWebData d, WebSpinResult spin, Transform root, Ray ray, float maxT,
        float worldR, float hardness, float amount, float buildCap, Color color, bool remove)
    {
        dabCells.Clear();

        var w2l = root.worldToLocalMatrix;
        // Sampling at half a cell in world units means no cell along a segment is skipped.
        float step = d.coat.cellSize * RootScale(root) * 0.5f;
        float core = worldR * Mathf.Clamp01(hardness);
        Vector3 origin = ray.origin;
        Vector3 dir = ray.direction.normalized;
        int n = 0;

        for (int t = 0; t < spin.threads.Count; t++)
        {
            var th = spin.threads[t];
            for (int i = 1; i < th.Count; i++)
            {
                Vector3 a = th.pos[i - 1], b = th.pos[i];
                // Segments whose closest approach to the ray is outside the radius are skipped
                // before any sampling.
                if (SegmentRayDistance(a, b, origin, dir) > worldR) continue;

                // At least one and at most 4096 steps per segment, so a zero-length or huge
                // segment stays bounded.
                int steps = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(1e-9f, step)), 1, 4096);
                for (int s = 0; s <= steps; s++)
                {
                    Vector3 p = Vector3.Lerp(a, b, s / (float)steps);

                    float sDist = Vector3.Dot(p - origin, dir);
                    if (sDist < 0 || sDist > maxT) continue;

                    float dist = (p - (origin + dir * sDist)).magnitude;
                    if (dist > worldR) continue;

                    long key = d.coat.KeyOf(w2l.MultiplyPoint3x4(p));
                    // Each cell takes at most one deposit per dab, however many samples or threads
                    // fall in it.
                    if (!dabCells.Add(key)) continue;

                    // Full weight inside the hard core, falling linearly to zero at the brush
                    // edge; e.g. radius 1, hardness 0.5, distance 0.75 gives 0.5 before smoothing.
                    float wr = dist <= core ? 1f : 1f - (dist - core) / Mathf.Max(1e-9f, worldR - core);
                    wr = Mathf.SmoothStep(0f, 1f, wr) * amount;

                    if (remove)
                    {
                        // Removal never creates cells; it only wears ones that exist.
                        if (!d.coat.cells.TryGetValue(key, out var cell)) continue;
                        cell.Deposit(wr, buildCap, color, true);
                    }
                    else
                    {
                        d.coat.GetOrAdd(key).Deposit(wr, buildCap, color, false);
                    }
                    n++;
                }
            }
        }

        cellsTouched += n;
        return n;
    }

    /// <summary>Every thread of the web, every cell it passes - CoatAll's pattern, no ray.</summary>
    int DepositAll(SpiderWebData d, WebSpinResult spin, Transform root,
        float amount, float buildCap, Color color, bool remove)
    {
        dabCells.Clear();

        var w2l = root.worldToLocalMatrix;
        float step = d.coat.cellSize * RootScale(root) * 0.5f;
        int n = 0;

        for (int t = 0; t < spin.threads.Count; t++)
        {
            var th = spin.threads[t];
            for (int i = 1; i < th.Count; i++)
            {
                Vector3 a = th.pos[i - 1], b = th.pos[i];
                int steps = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(1e-9f, step)), 1, 4096);
                for (int s = 0; s <= steps; s++)
                {
                    long key = d.coat.KeyOf(w2l.MultiplyPoint3x4(Vector3.Lerp(a, b, s / (float)steps)));
                    // As in a dab, one deposit per cell per call, so bulk coating is even along
                    // dense threads.
                    if (!dabCells.Add(key)) continue;

                    if (remove)
                    {
                        if (!d.coat.cells.TryGetValue(key, out var cell)) continue;
                        cell.Deposit(amount, buildCap, color, true);
                    }
                    else
                    {
                        d.coat.GetOrAdd(key).Deposit(amount, buildCap, color, false);
                    }
                    n++;
                }
            }
        }
        return n;
    }

    /// <summary>Shortest distance between a segment and the infinite ray o + dir*t (t >= 0).</summary>
    public static float SegmentRayDistance(Vector3 a, Vector3 b, Vector3 o, Vector3 dir)
    {
        Vector3 u = b - a;
        Vector3 w = a - o;
        float A = Vector3.Dot(u, u), B = Vector3.Dot(u, dir), C = Vector3.Dot(u, w);
        float F = Vector3.Dot(dir, w);
        float D = A - B * B;
        // Near-parallel segment and ray fall back to the segment start before the clamp refinement
        // below.
        float s = D > 1e-12f ? Mathf.Clamp01((B * F - C) / D) : 0;
        float t = Mathf.Max(0, B * s + F);
        // The segment parameter is recomputed for the clamped ray distance, keeping the closest
        // point on the segment.
        if (A > 1e-12f) s = Mathf.Clamp01((t * B - C) / A);
        Vector3 p = a + u * s;
        float u0 = Mathf.Max(0, Vector3.Dot(p - o, dir));
        return (p - (o + dir * u0)).magnitude;
    }

    static float RootScale(Transform root)
    {
        var s = root.lossyScale;
        float a = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
        // A zero or degenerate scale falls back to 1 so divisions by it stay finite.
        return a > 1e-9f ? a : 1f;
    }

    // --- mesh rebuild (deferred to LateUpdate) --------------------------------

    void Touched(SpiderWebData d)
    {
        // Revision bumps on every change, including undo and redo, which also go through here.
        d.coatRevision++;
        dirty.Add(d);
    }

    /// <summary>One rebuild per web per frame no matter how many dabs. Only the visual
    /// meshes are regenerated.</summary>
    void LateUpdate()
    {
        if (dirty.Count == 0 || !tool) return;
        // Webs removed from the store between a dab and this frame are still rebuilt from this
        // set.
        foreach (var d in dirty) tool.RebuildNow(d);
        dirty.Clear();
    }

    // --- undo -----------------------------------------------------------------

    /// <summary>Registers the before -> now whole-field swap as one journal step; redo/undo
    /// round trips work because both states travel together.</summary>
    void RecordUndo(Dictionary<SpiderWebData, WebCoatField> was, string label)
    {
        if (was == null || was.Count == 0) return;

        var now = new Dictionary<SpiderWebData, WebCoatField>();
        // The after-state is cloned at record time; later strokes change the live coat, not this
        // copy.
        foreach (var kv in was) now[kv.Key] = kv.Key.coat.Clone();

        // The counter counts recorded steps even when no journal is found to receive them.
        undoSteps++;
        if (!paintEngine) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (!paintEngine || !paintEngine.undoJournal) return;

        paintEngine.undoJournal.AddObjectStep(
            new UndoObjectStep(label, () => Restore(was), () => Restore(now)));
    }

    void Restore(Dictionary<SpiderWebData, WebCoatField> state)
    {
        foreach (var kv in state)
        {
            // CopyFrom replaces cells in place, so the web keeps the same field object across undo
            // and redo.
            kv.Key.coat.CopyFrom(kv.Value);
            Touched(kv.Key);
        }
    }
}
