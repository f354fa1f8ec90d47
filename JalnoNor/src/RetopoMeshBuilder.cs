using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The retopo mesh: quads and triangles of points, made by clicking straight
/// onto the model and rendered for the live view. Plain data on one object, so
/// what is shown is what is exported. Points added with welding share one
/// entry when they land together.
/// </summary>
public class RetopoMeshBuilder : MonoBehaviour
{
    public List<RetopoVertex> vertices = new List<RetopoVertex>();
    public List<RetopoFace> faces = new List<RetopoFace>();
    /// <summary>
    /// How near two points must be to count as one, in scene units.
    /// </summary>
    public float weldDistance = 0.01f;
    /// <summary>
    /// Why the last add was refused, so the window can say e.g. "an edge there
    /// already has two polygons" instead of going quiet.
    /// </summary>
    public string LastRefusal = "";
    /// <summary>
    /// What changed last. The display mesh and the index both compare numbers
    /// instead of walking the lists.
    /// </summary>
    public int revision;
    /// <summary>
    /// The lookup data for this cage. It sits on this same object and is made
    /// on first use.
    /// </summary>
    public RetopoMeshIndex index;

    public int VertexCount => vertices.Count;
    public int FaceCount => faces.Count;

    /// <summary>The index on this object, made on the spot if it is missing.</summary>
    public RetopoMeshIndex Index()
    {
        if (index == null)
        {
            index = GetComponent<RetopoMeshIndex>();
            if (index == null)
                index = gameObject.AddComponent<RetopoMeshIndex>();
        }
        return index;
    }

    /// <summary>
    /// True when there is nothing to show yet.
    /// </summary>
    public bool IsEmpty => faces.Count == 0;

    // ==================================================================
    // Vertices
    // ==================================================================

    /// <summary>
    /// Add a point, welding it into any existing point that is already there.
    /// The search uses the grid owned by the lookup object, so the index and
    /// this agree.
    /// </summary>
    public int AddVertex(Vector3 position, Vector3 normal)
    {
        // Welding returns the existing point unchanged: its position and normal stay, and the new
        // normal is dropped. No revision bump, so the index stays in step.
        int hit = FindNear(position);
        if (hit >= 0) return hit;

        // The revision from before the append lets the index tell whether it was in step and can
        // take just this point instead of rebuilding.
        int before = revision;
        vertices.Add(new RetopoVertex(position, normal));
        revision++;
        Index().NoteVertexAdded(this, vertices.Count - 1, before);
        return vertices.Count - 1;
    }

    /// <summary>
    /// Add a point that is never welded - it always becomes its own new point,
    /// wherever it lands.
    /// </summary>
    public int AddVertexUnwelded(Vector3 position, Vector3 normal)
    {
        // Same bookkeeping as AddVertex without the near search, so two points may sit at one spot
        // and each still gets its own grid entry.
        int before = revision;
        vertices.Add(new RetopoVertex(position, normal));
        revision++;
        Index().NoteVertexAdded(this, vertices.Count - 1, before);
        return vertices.Count - 1;
    }

    /// <summary>The index of the point already near here, or -1.</summary>
    public int FindNear(Vector3 position)
    {
        return Index().FindNear(this, position);
    }

    // ==================================================================
    // Faces
    // ==================================================================

    /// <summary>
    /// Add a face over existing point indices. Returns false if refused - and
    /// leaves the reason in LastRefusal. Refusals, in the order they are
    /// checked:
    ///   * the face is degenerate
    ///   * it names a point that does not exist
    ///   * it would duplicate a polygon that already exists, in whatever order
    ///     the points are listed
    ///   * an edge it uses is already taken - each edge may join two
    ///     polygons, not three
    /// </summary>
    public bool AddFace(int[] indices)
    {
        // Cleared first so a success never leaves an old reason behind for the window to show.
        LastRefusal = "";
        RetopoFace face = new RetopoFace(indices);
        if (!face.Valid)
        {
            LastRefusal = "degenerate face";
            return false;
        }
        for (int i = 0; i < face.indices.Length; i++)
        {
            // Only the upper bound is checked here; a negative index is left to RetopoFace's Valid
            // test to catch.
            if (face.indices[i] >= vertices.Count)
            {
                LastRefusal = "unknown point";
                return false;
            }
        }
        // The duplicate test comes before the edge test, so a repeated face is reported as a
        // duplicate and not as a full edge.
        if (HasFace(face.indices))
        {
            LastRefusal = "that face already exists";
            return false;
        }
        if (!CanAddFace(face.indices))
        {
            LastRefusal = "an edge there already has two polygons";
            return false;
        }
        // Revision bumps after the append and before NoteFaceAdded, which reads the new face as
        // the last entry of faces.
        int before = revision;
        faces.Add(face);
        revision++;
        Index().NoteFaceAdded(this, face.indices, before);
        return true;
    }

    /// <summary>
    /// Would adding a polygon over these points keep every edge at one or two
    /// uses? Checked against the indexed edge table - nothing walks the mesh.
    /// </summary>
    public bool CanAddFace(int[] indices)
    {
        if (indices == null || indices.Length < 3) return false;
        for (int i = 0; i < indices.Length; i++)
        {
            // The modulo closes the ring: for a quad the last edge runs from point 3 back to point
            // 0.
            if (!CanUseEdge(indices[i], indices[(i + 1) % indices.Length]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Add a quad as one action. Two fill styles for the same four points:
    ///
    ///   quads = true  the group becomes one four-sided polygon, as long as no
    ///                 triangle over it exists yet.
    ///   quads = false the group becomes two triangles split along one of its
    ///                 diagonals.
    ///
    /// If triangles of one split already exist, only the missing ones of that
    /// split are added; triangles of both splits already there is a conflict.
    /// Returns how many faces were added.
    /// </summary>
    public int AddQuadPatch(int[] q, bool quads)
    {
        LastRefusal = "";
        // The RetopoFace is built only to reuse its Valid test; it is never stored.
        if (q == null || q.Length != 4 || !new RetopoFace(q).Valid)
        {
            LastRefusal = "degenerate face";
            return 0;
        }
        for (int i = 0; i < 4; i++)
            if (q[i] >= vertices.Count) { LastRefusal = "unknown point"; return 0; }
        if (HasFace(q))
        {
            LastRefusal = "that face already exists";
            return 0;
        }
        // The first two triangles share the 0-2 diagonal, the last two share 1-3. Each pair covers
        // the same four points in quad order.
        int[] c0 = { q[0], q[1], q[2] };   // split along the 0-2 diagonal
        int[] c1 = { q[0], q[2], q[3] };
        int[] c2 = { q[1], q[2], q[3] };   // split along the 1-3 diagonal
        int[] c3 = { q[1], q[3], q[0] };
        // A triangle is found in any point order, since the index keys faces by their sorted
        // points.
        bool h0 = HasFace(c0), h1 = HasFace(c1), h2 = HasFace(c2), h3 = HasFace(c3);

        // Both splits already have a triangle here: they cannot both stand.
        if ((h0 || h1) && (h2 || h3)) { LastRefusal = "conflicting cell diagonals"; return 0; }

        // A quad goes in only over an empty cell; once any triangle is there, the triangle path
        // below fills the rest instead.
        if (quads && !h0 && !h1 && !h2 && !h3)
            return AddFace((int[])q.Clone()) ? 1 : 0;

        // The other split is already started: finish that one.
        if (h2 || h3)
        {
            // From here c0 and c1 stand for whichever split is being finished, so the code below
            // serves both.
            c0 = c2; c1 = c3;
            h0 = h2; h1 = h3;
        }
        // Both triangles of the chosen split already exist, so there is nothing left to add.
        if (h0 && h1) { LastRefusal = "that face already exists"; return 0; }

        // Every edge the new triangles would use, added up across the two, so
        // an edge they share counts twice. What would push an edge past two
        // uses is refused.
        Dictionary<long, int> titles = new Dictionary<long, int>();
        // A triangle that already exists is skipped, because its edges are already in the use
        // counts.
        foreach (int[] w in new[] { h0 ? null : c0, h1 ? null : c1 })
        {
            if (w == null) continue;
            for (int i = 0; i < 3; i++)
            {
                // The shared diagonal is counted twice here, as the two new triangles would both
                // use it.
                long key = EdgeKey(w[i], w[(i + 1) % 3]);
                titles.TryGetValue(key, out int uses);
                titles[key] = uses + 1;
            }
        }
        foreach (var title in titles)
        {
            // The key is split back into its smaller and larger point index. Checking every edge
            // before adding either triangle means the patch goes in whole or not at all.
            if (EdgeUseCount((int)(title.Key >> 32), (int)(title.Key & 0xFFFFFFFF)) + title.Value > 2)
            {
                LastRefusal = "an edge there already has two polygons";
                return 0;
            }
        }

        int drawn = 0;
        // The second AddFace runs against counts that already hold the first triangle; the check
        // above made sure both fit.
        if (!h0 && AddFace(c0)) drawn++;
        if (!h1 && AddFace(c1)) drawn++;
        return drawn;
    }

    /// <summary>True if an edge between these two points may take another polygon.</summary>
    public bool CanUseEdge(int a, int b)
    {
        // At two uses an edge is full, since an edge may join at most two faces.
        return EdgeUseCount(a, b) < 2;
    }

    /// <summary>
    /// How many polygons already use the edge between points a and b. Read off the
    /// indexed edge table.
    /// </summary>
    public int EdgeUseCount(int a, int b)
    {
        return Index().EdgeUseCount(this, a, b);
    }

    /// <summary>Whether a face with the same points already exists, in any order.</summary>
    public bool HasFace(int[] indices)
    {
        if (indices == null) return false;
        // A cage face is a triangle or a quad.
        if (indices.Length > 4) return false;
        return Index().HasFace(this, indices);
    }

    // ==================================================================
    // Edits
    // ==================================================================

    /// <summary>Throw everything away. The model itself is untouched.</summary>
    public void Clear()
    {
        vertices.Clear();
        faces.Clear();
        // The index is not cleared; it sees the new revision and rebuilds on its next use.
        revision++;
    }

    /// <summary>
    /// Remove the last face added, then any point no face uses any more. This is
    /// the undo for one added face - a point another face still shares stays.
    /// </summary>
    public bool RemoveLastFace()
    {
        if (faces.Count == 0) return false;
        // This removes the last face in list order, which is the last added only while no merge,
        // remove or trim has reordered the list.
        faces.RemoveAt(faces.Count - 1);
        PruneOrphanVertices();
        revision++;
        return true;
    }

    /// <summary>
    /// Weld a group of points into one. The first keeps its place and its
    /// normal, every face that used one of them now uses it instead, and a face
    /// the weld turns back on itself - a repeated point, or too few sides - is
    /// dropped, as is a face that becomes a duplicate.
    /// Returns the survivor's index, or -1 if there was nothing to do.
    /// </summary>
    public int MergeVertices(List<int> group)
    {
        if (group == null || group.Count == 0) return -1;
        if (group.Count == 1) return group[0];

        int keep = group[0];
        // Starts as the identity, so only the points in the group are pointed at the survivor.
        // Out-of-range group entries are ignored.
        int[] renumber = new int[vertices.Count];
        for (int i = 0; i < renumber.Length; i++) renumber[i] = i;
        for (int i = 1; i < group.Count; i++)
            if (group[i] >= 0 && group[i] < vertices.Count) renumber[group[i]] = keep;

        List<RetopoFace> kept = new List<RetopoFace>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            List<int> trimmed = new List<int>();
            for (int i = 0; i < idx.Length; i++)
            {
                int p = renumber[idx[i]];
                // Drops back-to-back repeats, so a quad whose two neighbouring corners merge
                // becomes a triangle. Example: 4,7,9,2 with 9 to 7 gives 4,7,2.
                if (trimmed.Count == 0 || trimmed[trimmed.Count - 1] != p) trimmed.Add(p);
            }
            // The ring wraps, so a last point equal to the first is a repeat too.
            if (trimmed.Count > 1 && trimmed[0] == trimmed[trimmed.Count - 1])
                trimmed.RemoveAt(trimmed.Count - 1);

            // Fewer than three points is a line or a point; more than four is not a cage face.
            if (trimmed.Count < 3 || trimmed.Count > 4)
                continue;
            // A repeat that is not next to its twin, such as a, b, a, c, survives the trim above;
            // the face is dropped here.
            bool repeats = false;
            for (int i = 0; i < trimmed.Count && !repeats; i++)
                for (int j = i + 1; j < trimmed.Count; j++)
                    if (trimmed[i] == trimmed[j]) { repeats = true; break; }
            if (repeats) continue;

            int[] now = trimmed.ToArray();
            // The first face with a given set of points wins; later ones that merged into the same
            // points are dropped.
            if (!SameFaceIn(kept, now)) kept.Add(new RetopoFace(now));
        }
        // The faces are all replaced, so the index face numbers go stale and the revision bump
        // makes it rebuild.
        faces = kept;

        // The survivor's index can shift if points before it become unused, so its new number is
        // tracked through the prune.
        int where = PruneOrphanVerticesTracking(keep);
        revision++;
        return where;
    }

    /// <summary>True if some face in `list` uses the same points as `indices`.</summary>
    private static bool SameFaceIn(List<RetopoFace> list, int[] indices)
    {
        for (int k = 0; k < list.Count; k++)
        {
            int[] other = list[k].indices;
            if (other.Length != indices.Length) continue;
            bool same = true;
            // Only checks that every point of indices is in other. With equal lengths and no
            // repeated points, that means the same set.
            for (int i = 0; i < indices.Length && same; i++)
            {
                bool found = false;
                for (int j = 0; j < other.Length; j++)
                    if (other[j] == indices[i]) { found = true; break; }
                if (!found) same = false;
            }
            if (same) return true;
        }
        return false;
    }

    /// <summary>
    /// Remove every point no face uses, renumbering the faces, and return the
    /// new index of point `follow` (-1 if it went or was out of range).
    /// </summary>
    public int PruneOrphanVerticesTracking(int follow)
    {
        // Assumes every face index is in range; one that is not would throw here.
        bool[] used = new bool[vertices.Count];
        for (int f = 0; f < faces.Count; f++)
            for (int i = 0; i < faces[f].indices.Length; i++)
                used[faces[f].indices[i]] = true;

        int[] renumber = new int[vertices.Count];
        List<RetopoVertex> kept = new List<RetopoVertex>();
        for (int i = 0; i < vertices.Count; i++)
        {
            if (!used[i]) { renumber[i] = -1; continue; }
            renumber[i] = kept.Count;
            kept.Add(vertices[i]);
        }
        // If nothing was pruned, the faces are left as they are, and without a revision bump this
        // path changes nothing.
        if (kept.Count == vertices.Count)
        {
            // Same range check as the end of the method; renumber is built on the old count.
            if (follow < 0 || follow >= renumber.Length) return -1;
            return renumber[follow];
        }

        // The face index arrays are changed in place, so any caller still holding one sees the new
        // numbers.
        for (int f = 0; f < faces.Count; f++)
            for (int i = 0; i < faces[f].indices.Length; i++)
                faces[f].indices[i] = renumber[faces[f].indices[i]];
        vertices = kept;
        if (follow < 0 || follow >= renumber.Length) return -1;
        return renumber[follow];
    }

    /// <summary>
    /// Take a point out of the mesh. Every face that used it loses that corner:
    /// a quad becomes a triangle, a triangle goes, and a face that would repeat
    /// one already kept goes too.
    ///
    /// Returns how many faces went, or -1 for a bad index.
    /// </summary>
    public int RemoveVertex(int index)
    {
        if (index < 0 || index >= vertices.Count) return -1;

        List<RetopoFace> kept = new List<RetopoFace>();
        int dropped = 0;
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            bool uses = false;
            for (int i = 0; i < idx.Length; i++)
                if (idx[i] == index) { uses = true; break; }
            if (!uses) { kept.Add(faces[f]); continue; }

            // The removed point is left out and the order of the others is kept, so a quad keeps
            // its winding as a triangle.
            List<int> rest = new List<int>();
            for (int i = 0; i < idx.Length; i++)
                if (idx[i] != index) rest.Add(idx[i]);

            if (rest.Count < 3) { dropped++; continue; }  // turned to a line
            int[] next = rest.ToArray();
            // Removing a point can leave the same three points as a face already kept, so the
            // later one goes.
            if (SameFaceIn(kept, next)) { dropped++; continue; }            // same points back round
            kept.Add(new RetopoFace(next));
        }

        // The removed point is gone, so every number above it slides down.
        for (int f = 0; f < kept.Count; f++)
        {
            int[] idx = kept[f].indices;
            for (int i = 0; i < idx.Length; i++)
                if (idx[i] > index) idx[i] = idx[i] - 1;
        }
        // A point left unused by dropped faces stays in the list; only the named point goes.
        vertices.RemoveAt(index);
        faces = kept;
        revision++;
        return dropped;
    }

    /// <summary>
    /// Take out, in one go, every point that no face uses, or that belongs to a
    /// connected group of two used points or fewer, together with any face that
    /// named such a point.
    ///
    /// Returns how many points were removed.
    /// </summary>
    public int RemoveStranded()
    {
        if (vertices.Count == 0) return 0;

        // Group the points that are joined by an edge some face uses.
        int[] owner = new int[vertices.Count];
        // Union-find: every point starts as its own group, and each face edge joins two groups.
        for (int i = 0; i < owner.Length; i++) owner[i] = i;
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
                Union(owner, idx[i], idx[(i + 1) % idx.Length]);
        }

        // How many used points each group has.
        int[] groupPoints = new int[vertices.Count];
        bool[] used = new bool[vertices.Count];
        for (int f = 0; f < faces.Count; f++)
            for (int i = 0; i < faces[f].indices.Length; i++)
                used[faces[f].indices[i]] = true;
        for (int i = 0; i < vertices.Count; i++)
            if (used[i]) groupPoints[Find(owner, i)]++;

        // Work out which points go, and keep the rest in their first order.
        List<RetopoVertex> keptVerts = new List<RetopoVertex>();
        int[] renumber = new int[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            // A group of two or fewer used points cannot hold a face with three distinct points,
            // so such points go with their faces.
            if (!used[i] || groupPoints[Find(owner, i)] <= 2) { renumber[i] = -1; continue; }
            renumber[i] = keptVerts.Count;
            keptVerts.Add(vertices[i]);
        }

        int removed = vertices.Count - keptVerts.Count;
        // Nothing goes, so there is no renumbering and no revision bump.
        if (removed == 0) return 0;

        // A face that named a point which has gone is gone with it.
        List<RetopoFace> keptFaces = new List<RetopoFace>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            bool whole = true;
            int[] next = new int[idx.Length];
            for (int i = 0; i < idx.Length && whole; i++)
            {
                // Indices go from old to new numbers. Any gone point marks the face for dropping,
                // and the loop stops early.
                next[i] = renumber[idx[i]];
                if (next[i] < 0) whole = false;
            }
            if (whole) keptFaces.Add(new RetopoFace(next));
        }

        vertices = keptVerts;
        faces = keptFaces;
        revision++;
        return removed;
    }

    private static int Find(int[] owner, int i)
    {
        // Path halving: each step points a node at its grandparent, which keeps later finds short.
        while (owner[i] != i) { owner[i] = owner[owner[i]]; i = owner[i]; }
        return i;
    }

    private static void Union(int[] owner, int a, int b)
    {
        int ra = Find(owner, a);
        int rb = Find(owner, b);
        // Links roots with no rank, which is enough at these sizes because Find shortens paths as
        // it goes.
        if (ra != rb) owner[ra] = rb;
    }

    /// <summary>Remove any point no face uses any more, renumbering the faces.</summary>
    public void PruneOrphanVertices()
    {
        bool[] used = new bool[vertices.Count];
        for (int f = 0; f < faces.Count; f++)
            for (int i = 0; i < faces[f].indices.Length; i++)
                used[faces[f].indices[i]] = true;

        int[] renumber = new int[vertices.Count];
        List<RetopoVertex> kept = new List<RetopoVertex>();
        for (int i = 0; i < vertices.Count; i++)
        {
            if (!used[i]) { renumber[i] = -1; continue; }
            renumber[i] = kept.Count;
            kept.Add(vertices[i]);
        }
        // Nothing to prune, so the revision is left alone and the index keeps its tables.
        if (kept.Count == vertices.Count) return;

        for (int f = 0; f < faces.Count; f++)
            for (int i = 0; i < faces[f].indices.Length; i++)
                faces[f].indices[i] = renumber[faces[f].indices[i]];
        vertices = kept;
        // This bump adds to the one in RemoveLastFace; both only need to differ from what the
        // index was built against.
        revision++;
    }

    /// <summary>A point at its displayed position - base plus the lift.</summary>
    public Vector3 Displayed(int index, float offset)
    {
        // A bad index gives the origin, not an error, so a stale edge pair is measured against the
        // origin.
        if (index < 0 || index >= vertices.Count) return Vector3.zero;
        return vertices[index].Displayed(offset);
    }

    /// <summary>
    /// Every edge that belongs to exactly one face - the free edges of an open
    /// cage. An edge is stored as its two point indices, the smaller index
    /// first, in flat pairs. Read from the index's cached table.
    /// </summary>
    public List<int> BoundaryEdges()
    {
        return Index().Boundary(this);
    }

    /// <summary>
    /// Every edge used by two or more faces, as flat pairs of point indices.
    /// </summary>
    public List<int> InteriorEdges()
    {
        return Index().Interior(this);
    }

    /// <summary>
    /// Every edge of the cage, boundary and interior, once each, as flat pairs.
    /// </summary>
    public List<int> AllEdges()
    {
        HashSet<long> seen = new HashSet<long>();
        List<int> edges = new List<int>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                long key = EdgeKey(idx[i], idx[(i + 1) % idx.Length]);
                // Each undirected edge is listed once, in the order its first face gives, with the
                // smaller index first.
                if (!seen.Add(key)) continue;

                edges.Add((int)(key >> 32));
                edges.Add((int)(key & 0xFFFFFFFF));
            }
        }
        return edges;
    }
    /// <summary>
    /// The boundary edge nearest `point`, measured to the edge's segment at the
    /// displayed position (base + lift). Gives the two vertex indices of that
    /// edge; false (and -1, -1) if the cage has no boundary at all.
    /// </summary>
    public bool ClosestBoundaryEdge(Vector3 point, float offset, out int a, out int b)
    {
        a = -1; b = -1;
        List<int> boundary = BoundaryEdges();
        float best = float.MaxValue;
        // The list holds flat pairs; i + 1 < Count guards against an odd-length list.
        for (int i = 0; i + 1 < boundary.Count; i += 2)
        {
            Vector3 pa = Displayed(boundary[i], offset);
            Vector3 pb = Displayed(boundary[i + 1], offset);
            float d = PointSegmentDistanceSqr(point, pa, pb);
            // Ties keep the first edge found, and the order of the boundary list follows the
            // index's dictionary.
            if (d < best) { best = d; a = boundary[i]; b = boundary[i + 1]; }
        }
        return a >= 0;
    }

    /// <summary>True if an edge between these two vertices exists in any face.</summary>
    public bool HasEdge(int a, int b)
    {
        return EdgeUseCount(a, b) > 0;
    }

    /// <summary>True if this edge belongs to exactly one face (free edge).</summary>
    public bool IsBoundaryEdge(int a, int b)
    {
        return EdgeUseCount(a, b) == 1;
    }

    /// <summary>
    /// Every other point that shares a face edge with point `index`, found by
    /// walking the faces that use it.
    /// </summary>
    public List<int> NeighborsOf(int index)
    {
        List<int> neighbours = new List<int>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                if (idx[i] != index) continue;
                // The points before and after on the ring are the two edge neighbours; the points
                // across a quad are not.
                int prev = idx[(i + idx.Length - 1) % idx.Length];
                int next = idx[(i + 1) % idx.Length];
                if (!neighbours.Contains(prev)) neighbours.Add(prev);
                if (!neighbours.Contains(next)) neighbours.Add(next);
            }
        }
        return neighbours;
    }

    /// <summary>
    /// Move a point. `normal` re-orients how it lifts off the model - a point
    /// carried across a round body should lean with the surface it is on, or the
    /// lifted skin kinks at that point.
    /// </summary>
    public bool MoveVertex(int index, Vector3 position, Vector3 normal)
    {
        if (index < 0 || index >= vertices.Count) return false;
        vertices[index].basePosition = position;
        // A near-zero normal falls back to up, so Displayed never lifts along a zero or NaN
        // direction.
        vertices[index].normal = normal.sqrMagnitude > 1e-12f
            ? normal.normalized : Vector3.up;
        // The index rebuilds in full, so the grid cells follow the new position.
        revision++;
        return true;
    }

    /// <summary>
    /// Squared distance from a point to a segment, clamped to the segment.
    /// Used for the boundary-edge hit test.
    /// </summary>
    public static float PointSegmentDistanceSqr(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float ab2 = ab.sqrMagnitude;
        // For a near-zero segment, fall back to point distance; this avoids dividing by a tiny
        // length.
        if (ab2 < 1e-12f) return (p - a).sqrMagnitude;
        // t is the projection along ab clamped to 0..1. Example: a=(0,0,0), b=(2,0,0), p=(3,1,0)
        // gives t=1 and a result of 1.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab2);
        Vector3 closest = a + ab * t;
        return (p - closest).sqrMagnitude;
    }

    /// <summary>Build the display mesh - cheap enough to run whenever a point moves.</summary>
    public void Rebuild(Mesh mesh, float offset, Color color)
    {
        if (mesh == null) return;
        mesh.Clear();
        // Clearing first means an empty cage shows nothing instead of the last frame's mesh.
        if (vertices.Count == 0 || faces.Count == 0) return;

        Vector3[] v = new Vector3[vertices.Count];
        Color[] c = new Color[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            v[i] = vertices[i].Displayed(offset);
            c[i] = color;
        }

        List<int> tris = new List<int>(faces.Count * 3);
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
            // A quad is drawn as two triangles along its 0-2 diagonal, the same split AddQuadPatch
            // calls c0/c1.
            if (idx.Length == 4) { tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[3]); }
        }

        // 16-bit indices reach at most 65535. The switch comes a little earlier, at 65000 points.
        mesh.indexFormat = v.Length > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = v;
        mesh.colors = c;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    private static long EdgeKey(int i, int j)
    {
        int lo = Mathf.Min(i, j);
        int hi = Mathf.Max(i, j);
        // The smaller index goes in the high 32 bits. The cast to uint stops the larger index from
        // sign-extending over those bits.
        return ((long)lo << 32) | (uint)hi;
    }
}
