using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Commits a <see cref="MeshDrawShape"/> into the part it was drawn over,
/// as one undoable mesh change.
///
/// The part's weld table and canonical triangles come from the
/// <see cref="DecimateMeshEdit"/> PolyShave opens for this commit, and the
/// drawn points are welded to it through that structure. What is added is
/// one <see cref="DecimateMeshEdit.AppendWeighted"/> covering the drawn
/// points, one <see cref="DecimateMeshEdit.AddTriangles"/> for the quads and
/// one for the open windings.
/// </summary>
public static class MeshDrawCommit
{
    /// <summary>
    /// Counts left for the last commit, for the panel and for diagnostics.
    /// </summary>
    public static int lastPoints;
    public static int lastQuads;
    public static int lastTris;
    public static int lastSub;
    public static int lastSources;
    public static bool lastFlipped;
    /// <summary>
    /// What the caller's own step returned (see CommitWith's before hook),
    /// for the panel/diagnostics. 0 when called without one.
    /// </summary>
    public static int lastBeforeFaces;
    /// <summary>How long the last commit took, for the panel/diagnostics.</summary>
    public static float lastMs;

    /// <summary>
    /// Adds the drawn shape to the part as one step. Returns false (and sets
    /// <paramref name="why"/>) when there is nothing to commit or the part
    /// cannot be made editable.
    /// </summary>
    public static bool Commit(DecimateBrushTool polyShave, MeshFilter mf,
        MeshDrawShape shape, out string why)
    { return CommitWith(polyShave, mf, shape, null, out why); }

    /// <summary>
    /// As above, but lets a caller put its own step in the same undo record,
    /// before the drawn shape is added.
    /// </summary>
    /// <param name="before">
    /// Runs once the part is open to be changed and before the drawn shape
    /// is added. Returns what it added, or a negative number when it
    /// could not finish, which cancels the whole commit so nothing changes.
    /// </param>
    public static bool CommitWith(DecimateBrushTool polyShave, MeshFilter mf,
        MeshDrawShape shape, Func<DecimateMeshEdit, int> before, out string why)
    {
        why = "";
        float t = Time.realtimeSinceStartup;
        // Every count is zeroed before any early return, so a refused commit never leaves the
        // previous commit's numbers on the panel.
        lastPoints = lastQuads = lastTris = lastSub = lastSources = 0;
        lastFlipped = false; lastBeforeFaces = 0;
        if (polyShave == null) { why = "PolyShave is not wired"; return false; }
        if (mf == null) { why = "no part of the model to join it to"; return false; }

        bool wantsPoints = shape != null && !shape.Empty;
        // A step with no points of its own only runs the caller's step.
        if (!wantsPoints && before == null) { why = "nothing to add"; return false; }

        if (wantsPoints)
        {
            Bounds wb = shape.WorldBounds();
            if (MeshGhoster.ToolBlockedAt(wb.center, wb.extents.magnitude))
            {
                why = "it would touch ghosted faces - show the ghost, or draw clear of it";
                return false;
            }
        }

        // Every failure from here on must call ExternalCancel, because the edit is already open
        // and would otherwise stay held.
        DecimateMeshEdit edit = polyShave.ExternalEdit(mf);
        if (edit == null) { polyShave.ExternalCancel(); why = "this part cannot be changed (" + (polyShave.lastRefusal.Length > 0 ? polyShave.lastRefusal : "ghosted, unreadable or busy") + ")"; return false; }
        // Blend shapes cannot follow added points.
        if (!edit.CanGrow) { polyShave.ExternalCancel(); why = "this part has blend shapes, so no points can be added to it"; return false; }
        // No repack range yet; MarkNew widens it for what gets appended.
        edit.forceRepackFrom = edit.forceRepackTo = -1;

        // Counts what this commit adds, summing the caller's step and the drawn shape; zero at the
        // end means there is nothing to commit.
        int added = 0;
        if (before != null)
        {
            // A negative result cancels before anything of the shape is appended, so the undo
            // record never holds half a step.
            lastBeforeFaces = before(edit);
            if (lastBeforeFaces < 0)
            {
                polyShave.ExternalCancel();
                why = "the tool's own step could not finish, nothing was changed";
                return false;
            }
            added += lastBeforeFaces;
        }

        if (wantsPoints)
        {
            // A failed shape add still commits when the caller's step added faces; only when both
            // gave nothing is the edit cancelled.
            if (AddIntoEdit(edit, shape, polyShave.keepTexture, out why))
                added += lastQuads + lastTris;
            else if (added == 0) { polyShave.ExternalCancel(); return false; }
        }
        if (added == 0) { polyShave.ExternalCancel(); if (why.Length == 0) why = "nothing could be added"; return false; }

        // The repack range is reset even if ExternalCommit throws, so a later edit never inherits
        // this commit's range.
        try { polyShave.ExternalCommit(); }
        finally { edit.forceRepackFrom = edit.forceRepackTo = -1; }

        lastMs = (Time.realtimeSinceStartup - t) * 1000f;
        return true;
    }

    /// <summary>
    /// Marks new entries [from,to) for the next repack, widening whatever
    /// range an earlier step of the same commit already asked for.
    /// </summary>
    public static void MarkNew(DecimateMeshEdit edit, int from, int to)
    {
        if (to <= from) return;
        // A negative start means no range yet. For example, [10,20) followed by [5,12) widens to
        // [5,20).
        if (edit.forceRepackFrom < 0 || from < edit.forceRepackFrom) edit.forceRepackFrom = from;
        if (to > edit.forceRepackTo) edit.forceRepackTo = to;
    }

    /// <summary>
    /// Lays the shape's points, quads and open windings into
    /// <paramref name="edit"/> in one append each, without opening or
    /// committing the edit - that is the caller's job.
    /// </summary>
    public static bool AddIntoEdit(DecimateMeshEdit edit, MeshDrawShape shape, bool keep, out string why)
    {
        why = "";
        // AddIntoEdit can be called on its own, so it resets its own counts rather than relying on
        // CommitWith.
        lastPoints = lastQuads = lastTris = lastSub = lastSources = 0;
        lastFlipped = false;
        if (shape == null || shape.Empty) { why = "nothing to add"; return false; }

        // Only entries that existed before this append are weld candidates, so drawn points never
        // weld to each other.
        int old = edit.verts.Length;
        int n = shape.PointCount;

        // One entry per point: where each drawn point is welded into.
        int[] entry = NearestEntries(edit, old, shape.pos);
        if (entry == null) { why = "the part has no points"; return false; }

        // The entry nearest the shape's centre decides the sub-mesh.
        Bounds wb = shape.WorldBounds();
        // The centre is passed through the same nearest-entry search, so face is always an
        // existing live entry and never a new one.
        int face = NearestEntries(edit, old, new List<Vector3> { wb.center })[0];
        int sub = SubOf(edit, face);
        lastSub = sub;

        // The shape is copied before its winding is flipped, so the caller's shape is left as it
        // was.
        MeshDrawShape use = new MeshDrawShape();
        use.Append(shape);
        // Match the drawn windings to the part's own winding.
        if (MeshWinding.Sign(edit.verts, edit.triCorner, edit.triCount,
            edit.normals, edit.dead) < 0f) { use.FlipWinding(); lastFlipped = true; }

        var seen = new HashSet<int>();
        List<int> srcIdx = new List<int>(n);
        List<float> weight = new List<float>(n);
        for (int i = 0; i < n; i++)
        {
            // Each source entry is remembered once, however many drawn points weld to it;
            // lastSources counts the distinct ones.
            if (seen.Add(entry[i])) edit.Remember(entry[i]);
            srcIdx.Add(entry[i]);
            weight.Add(1f);
        }
        lastSources = seen.Count;

        // Each new point has exactly one source with weight 1. The positions, normals and tangents
        // set below then overwrite what was copied from that source.
        int at = edit.AppendWeighted(srcIdx, weight, 1);
        Matrix4x4 l2w = edit.worldToLocal;
        // The transpose of localToWorld carries a direction into local space only while the
        // transform has no non-uniform scale.
        Matrix4x4 drawRot = edit.localToWorld.transpose;
        // Unless the texture is kept, every new point takes the UV of the
        // entry nearest the shape's centre.
        Vector2 seedUV = edit.uv != null && face >= 0 && face < edit.uv.Length
            ? edit.uv[face] : Vector2.zero;

        for (int i = 0; i < n; i++)
        {
            int j = at + i;
            edit.verts[j] = l2w.MultiplyPoint3x4(use.pos[i]);
            edit.world[j] = use.pos[i];
            Vector3 du = MeshWinding.Unit(drawRot.MultiplyVector(use.nrm[i]));
            if (edit.normals != null) edit.normals[j] = du;
            if (edit.tangents != null)
            {
                Vector4 tg = edit.tangents[j];
                Vector3 t = new Vector3(tg.x, tg.y, tg.z);
                // The copied tangent is projected off the new normal. If nothing is left, any
                // perpendicular stands in so the tangent is never zero.
                t -= du * Vector3.Dot(t, du);
                if (t.sqrMagnitude < 1e-12f) t = TubeSweep.AnyPerpendicular(du);
                t = MeshWinding.Unit(t);
                // A w of 0 would leave the bitangent's sign undefined, so it is replaced with 1.
                edit.tangents[j] = new Vector4(t.x, t.y, t.z, tg.w == 0f ? 1f : tg.w);
            }
            if (!keep && edit.uv != null) edit.uv[j] = seedUV;
        }
        MarkNew(edit, at, at + n);

        // Quads as indices into the appended block, wound as drawn.
        List<int> qTris = new List<int>(use.quads.Count / 4 * 6);
        // A trailing group of fewer than four indices is skipped. Each quad a,b,c,d becomes the
        // two triangles a,b,c and a,c,d.
        for (int q = 0; q + 3 < use.quads.Count; q += 4)
        {
            int a = at + use.quads[q], b = at + use.quads[q + 1];
            int c = at + use.quads[q + 2], d = at + use.quads[q + 3];
            qTris.Add(a); qTris.Add(b); qTris.Add(c);
            qTris.Add(a); qTris.Add(c); qTris.Add(d);
        }
        // New triangles take their sub-mesh from the face the shape was
        // welded into rather than slot 0, so material-split models keep
        // the right material.
        List<int> oTris = new List<int>(use.tris.Count);
        for (int t = 0; t < use.tris.Count; t++) oTris.Add(at + use.tris[t]);
        if (qTris.Count > 0) edit.AddTriangles(qTris, sub, true);
        if (oTris.Count > 0) edit.AddTriangles(oTris, sub, false);

        lastPoints = n; lastQuads = use.quads.Count / 4; lastTris = use.tris.Count / 3;
        return true;
    }

    /// <summary>
    /// The renderable parts of a model the draw tool may add to: active,
    /// readable, and carrying triangles. Built fresh on each call, since a
    /// part can be added or toggled between gestures.
    /// </summary>
    public static List<MeshFilter> ModelParts(GameObject model)
    {
        var result = new List<MeshFilter>();
        if (model == null) return result;
        var all = model.GetComponentsInChildren<MeshFilter>();
        for (int i = 0; i < all.Length; i++)
        {
            MeshFilter mf = all[i];
            if (mf == null || mf.sharedMesh == null) continue;
            if (!mf.gameObject.activeInHierarchy) continue;
            // Parts without triangles or with unreadable meshes are left out, since commit needs
            // their vertex data.
            if (!MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh)) continue;
            if (!mf.sharedMesh.isReadable) continue;
            result.Add(mf);
        }
        return result;
    }

    /// <summary>
    /// The part whose geometry comes closest to <paramref name="p"/>.
    /// Distance is to that part's own verts rather than to its bounds or
    /// pivot, because a pivot can sit far from the geometry and a long
    /// part's bounds can span the whole model.
    /// </summary>
    public static MeshFilter NearestPart(GameObject model, Vector3 p)
    {
        float best = float.MaxValue;
        MeshFilter result = null;
        var parts = ModelParts(model);
        for (int i = 0; i < parts.Count; i++)
        {
            MeshFilter mf = parts[i];
            // This reads a copy of every vertex of every part, so the cost grows with the model's
            // total vertex count.
            Vector3[] vs = mf.sharedMesh.vertices;
            Matrix4x4 l2w = mf.transform.localToWorldMatrix;
            for (int v = 0; v < vs.Length; v++)
            {
                float d = (l2w.MultiplyPoint3x4(vs[v]) - p).sqrMagnitude;
                if (d < best) { best = d; result = mf; }
            }
        }
        return result;
    }

    public static string Stats(DecimateBrushTool polyShave)
    {
        return "commitPts=" + lastPoints + " beforeFaces=" + lastBeforeFaces
            + " quads=" + lastQuads + " tris=" + lastTris + " sub=" + lastSub
            + " sources=" + lastSources + " flipped=" + lastFlipped
            + " commitMs=" + lastMs.ToString("F0")
            + (polyShave != null ? " keepRepacked=" + polyShave.lastKeepRepacked
                + " keepExtended=" + polyShave.lastKeepExtended
                + " keepCharts=" + polyShave.lastKeepCharts
                + " polyQuads=" + polyShave.lastQuadsMade : "");
    }

    // --- welding the drawn shape into the edit --------------------------

    /// <summary>
    /// The sub-mesh of the first live triangle touching entry
    /// <paramref name="e"/>, or 0 when there is none.
    /// </summary>
    public static int SubOf(DecimateMeshEdit edit, int e)
    {
        if (e < 0) return 0;
        var rows = new List<int>();
        // Triangles are looked up through the canonical entry, so a welded duplicate vertex still
        // finds its faces.
        edit.TrisOf(edit.canon[e], rows);
        for (int i = 0; i < rows.Count; i++)
            if (!edit.dead[rows[i]]) return edit.triSub[rows[i]];
        return 0;
    }

    /// <summary>
    /// For each point, the weld entry it should touch: the nearest vertex of
    /// a live triangle among the first <paramref name="old"/> entries.
    /// Candidates are gathered in a growing box around the points, then
    /// searched through a uniform grid.
    /// </summary>
    public static int[] NearestEntries(DecimateMeshEdit edit, int old, List<Vector3> pts)
    {
        // Returns null for no points or an empty part, and callers read null as nothing to weld
        // to.
        if (pts == null || pts.Count == 0 || old == 0) return null;
        var live = new bool[old];
        // Only entries used by a live triangle can be welded to, so loose or deleted vertices are
        // never picked.
        for (int t = 0; t < edit.triCount; t++)
        {
            if (edit.dead[t]) continue;
            for (int k = 0; k < 3; k++)
            {
                int e = edit.triCorner[t * 3 + k];
                if (e < old) live[e] = true;
            }
        }
        var b0 = new Bounds(pts[0], Vector3.zero);
        for (int i = 1; i < pts.Count; i++) b0.Encapsulate(pts[i]);
        float initial = Mathf.Max(b0.size.magnitude * 0.25f, 0.0001f);
        var near = new List<int>();
        // The search box grows fourfold each round. For example, a 0.1 start tries 0.1, 0.4, 1.6
        // and so on, for up to 8 rounds, before falling back to all live entries.
        for (int round = 0; round < 8 && near.Count == 0; round++)
        {
            var expanded = b0;
            expanded.Expand(initial * 2f);
            for (int e = 0; e < old; e++)
                if (live[e] && expanded.Contains(edit.world[e]))
                    near.Add(e);
            initial *= 4f;
        }
        if (near.Count == 0)
            for (int e = 0; e < old; e++) if (live[e]) near.Add(e);
        if (near.Count == 0) return null;

        var nb = new Bounds(edit.world[near[0]], Vector3.zero);
        for (int i = 1; i < near.Count; i++) nb.Encapsulate(edit.world[near[i]]);
        // The cell size aims at about one candidate per cell. For example, 1000 candidates spread
        // over 2 units give a cell of 2 / 10 = 0.2.
        float cell = Mathf.Max(1e-6f, Mathf.Max(nb.size.x,
            Mathf.Max(nb.size.y, nb.size.z)) / Mathf.Max(1f, Mathf.Pow(near.Count, 1f / 3f)));
        var grid = new Dictionary<long, List<int>>();
        for (int i = 0; i < near.Count; i++)
        {
            long k = Key(edit.world[near[i]], cell);
            List<int> list; if (!grid.TryGetValue(k, out list)) { list = new List<int>(4); grid[k] = list; }
            list.Add(near[i]);
        }
        var res = new int[pts.Count];
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
            int best = -1; float bestD = float.MaxValue;
            for (int r = 0; r <= 64; ++r)
            {
                for (int x = cx - r; x <= cx + r; ++x)
                    for (int y = cy - r; y <= cy + r; ++y)
                        for (int z = cz - r; z <= cz + r; ++z)
                        {
                            // Only the shell at Chebyshev distance r is visited, because the inner
                            // cells were searched in earlier rounds.
                            if (Mathf.Abs(x - cx) != r && Mathf.Abs(y - cy) != r && Mathf.Abs(z - cz) != r) continue;
                            List<int> cell2;
                            if (!grid.TryGetValue(Key(x, y, z), out cell2)) continue;
                            for (int j = 0; j < cell2.Count; j++)
                            {
                                float d = (edit.world[cell2[j]] - p).sqrMagnitude;
                                if (d < bestD) { bestD = d; best = cell2[j]; }
                            }
                        }
                // The search stops once the best hit lies within r cells. A nearer point could
                // still sit just past that shell, so the match is close to nearest but not always
                // the exact nearest.
                if (best >= 0 && bestD <= (r * cell) * (r * cell)) break;
            }
            // If 64 rings find nothing, every candidate is scanned, so each point always gets an
            // entry.
            if (best < 0)
            {
                for (int j = 0; j < near.Count; j++)
                {
                    float d = (edit.world[near[j]] - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = near[j]; }
                }
            }
            res[i] = best;
        }
        return res;
    }

    static long Key(Vector3 p, float cell)
    {
        return Key(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
    }
    static long Key(int x, int y, int z)
    {
        // Each axis keeps 21 bits, so cells 2^21 apart share a key. That only costs extra
        // candidates to check, not wrong distances.
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
    }
}
