using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sparse balanced octree that the retopo Paint mode voxelizes into.
/// Leaves are voxels and internal cells are the split ones.
/// The tree is balanced: neighbouring leaves never differ by more than one level.
/// </summary>
public class RetopoOctree : MonoBehaviour
{
    public float rootSize = 1f;
    public int maxLevel = 10;
    public Vector3 origin;
    public bool hasOrigin;

    /// <summary>
    /// Voxel leaves by packed key. A key is never in both this and internals at once.
    /// </summary>
    public readonly Dictionary<long, RetopoOctreeNode> leaves = new Dictionary<long, RetopoOctreeNode>();
    /// <summary>
    /// Keys of split cells. An internal cell's eight children are each a leaf or another internal
    /// key.
    /// </summary>
    public readonly HashSet<long> internals = new HashSet<long>();
    /// <summary>Leaves discarded since the last BeginChanges.</summary>
    public readonly List<RetopoOctreeNode> removed = new List<RetopoOctreeNode>();
    /// <summary>Leaf keys created or switched on since the last BeginChanges.</summary>
    public readonly HashSet<long> changed = new HashSet<long>();

    public int leafCount, internalCount;
    public int finestLevelUsed;

    public void ResetTree()
    {
        leaves.Clear();
        internals.Clear();
        removed.Clear();
        changed.Clear();
        hasOrigin = false;
        finestLevelUsed = 0;
        UpdateCounts();
    }

    public void BeginChanges()
    {
        removed.Clear();
        changed.Clear();
    }

    // -- geometry -------------------------------------------------------------

    public float Size(int level) { return rootSize / (1 << level); }

    public int LevelFor(float cellSize)
    {
        // Nearest power-of-two level for the size, clamped to 0..maxLevel. With rootSize 1, a cell
        // size of 0.1 gives log2(10) = 3.32, which rounds to level 3 (size 0.125).
        return Mathf.Clamp(Mathf.RoundToInt(Mathf.Log(rootSize / Mathf.Max(1e-9f, cellSize), 2f)), 0, maxLevel);
    }

    /// <summary>
    /// Four bits of level over three 20-bit index fields. Indices wrap modulo 2^20, so two cells
    /// 1048576 apart at one level share a key.
    /// </summary>
    public static long Key(int level, int i, int j, int k)
    {
        // i/j/k are grid indices at this node's own size and can be negative (painting
        // outside the starting box). Mask them so the sign does not bleed into the other fields.
        return ((long)level << 60) | ((i & 0xFFFFFL) << 40) | ((j & 0xFFFFFL) << 20) | (k & 0xFFFFFL);
    }

    public Vector3 Corner(int level, int i, int j, int k)
    {
        return origin + new Vector3(i, j, k) * Size(level);
    }

    public Vector3 Center(RetopoOctreeNode n)
    {
        float s = Size(n.level);
        return origin + new Vector3(n.i + 0.5f, n.j + 0.5f, n.k + 0.5f) * s;
    }

    public Vector3Int CellOf(int level, Vector3 p)
    {
        float s = Size(level);
        Vector3 v = (p - origin) / s;
        return new Vector3Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z));
    }

    public RetopoOctreeNode LeafAt(Vector3 p)
    {
        // Walks down from the root. A cell that is neither leaf nor internal means that point lies
        // outside the tree, so the search stops there.
        for (int level = 0; level <= maxLevel; level++)
        {
            Vector3Int c = CellOf(level, p);
            long key = Key(level, c.x, c.y, c.z);
            if (leaves.TryGetValue(key, out RetopoOctreeNode leaf)) return leaf;
            if (!internals.Contains(key)) return null;
        }

        return null;
    }

    // -- editing --------------------------------------------------------------

    public const int OverlapLastWins = 0;
    public const int OverlapFinerWins = 1;

    /// <summary>
    /// Paint the cell (level, i, j, k) on. Ancestor leaves are split and missing ancestors
    /// created so the cell exists at the target level. A leaf already at the target size is
    /// switched on. Returns the painted leaf, or null when finer existing detail wins.
    /// </summary>
    public RetopoOctreeNode Paint(int level, int i, int j, int k, int overlapRule)
    {
        // Every coarser ancestor must be split before the target cell can exist. The arithmetic
        // shift rounds negative indices toward minus infinity, so -1 >> 1 = -1 matches the
        // flooring in CellOf.
        for (int cur = 0; cur < level; cur++)
        {
            int shift = level - cur;
            int ci = i >> shift, cj = j >> shift, ck = k >> shift;
            long ancestor = Key(cur, ci, cj, ck);
            // Splitting passes the ancestor's on state to its children. A missing ancestor gets
            // off children, so only the painted cell ends up on.
            if (leaves.TryGetValue(ancestor, out RetopoOctreeNode keep))
                Split(keep);
            else if (!internals.Contains(ancestor))
                MakeInternal(cur, ci, cj, ck, false);
        }

        // The cell is already split finer: "finer wins" keeps that detail and paints
        // nothing, "last wins" collapses it into one leaf at the target size.
        long payload = Key(level, i, j, k);
        if (internals.Contains(payload))
        {
            if (overlapRule == OverlapFinerWins) return null;
            Collapse(level, i, j, k);
            RetopoOctreeNode fresh = new RetopoOctreeNode(level, i, j, k, true);
            leaves[payload] = fresh;
            changed.Add(payload);
        }
        else if (leaves.TryGetValue(payload, out RetopoOctreeNode leaf))
        {
            if (!leaf.on) { leaf.on = true; changed.Add(payload); }
        }
        else
        {
            RetopoOctreeNode fresh = new RetopoOctreeNode(level, i, j, k, true);
            leaves[payload] = fresh;
            changed.Add(payload);
        }

        if (level > finestLevelUsed) finestLevelUsed = level;
        // Split does nothing at maxLevel, so the ancestor loop can stop early and the cell never
        // gets created. In that case this returns null.
        return leaves.TryGetValue(payload, out RetopoOctreeNode cell) ? cell : null;
    }

    public void Split(RetopoOctreeNode n)
    {
        // Cells at maxLevel cannot be split. Callers must tolerate the leaf staying as it is.
        if (n.level >= maxLevel) return;
        leaves.Remove(n.key);
        // The leaf is dropped from changed so that removed and changed never refer to the same
        // live key.
        changed.Remove(n.key);
        removed.Add(n);
        MakeInternal(n.level, n.i, n.j, n.k, n.on);
    }

    void MakeInternal(int level, int i, int j, int k, bool childrenOn)
    {
        internals.Add(Key(level, i, j, k));
        int cl = level + 1;
        for (int c = 0; c < 8; c++)
        {
            // Child bit 0 selects x, bit 1 selects y, and bit 2 selects z. The same ordering is
            // used in Collapse, Balance and CollectTouching.
            int ci = i * 2 + ((c >> 0) & 1), cj = j * 2 + ((c >> 1) & 1), ck = k * 2 + ((c >> 2) & 1);
            RetopoOctreeNode child = new RetopoOctreeNode(cl, ci, cj, ck, childrenOn);
            leaves[child.key] = child;
            if (childrenOn) changed.Add(child.key);
        }
        if (cl > finestLevelUsed && childrenOn) finestLevelUsed = cl;
    }

    /// <summary>
    /// Removes the whole subtree under the cell. Every leaf that was discarded goes to removed. The
    /// caller must insert the replacement leaf.
    /// </summary>
    void Collapse(int level, int i, int j, int k)
    {
        internals.Remove(Key(level, i, j, k));
        int cl = level + 1;
        for (int c = 0; c < 8; c++)
        {
            int ci = i * 2 + ((c >> 0) & 1), cj = j * 2 + ((c >> 1) & 1), ck = k * 2 + ((c >> 2) & 1);
            long ck_ = Key(cl, ci, cj, ck);
            if (leaves.TryGetValue(ck_, out RetopoOctreeNode child))
            {
                leaves.Remove(ck_);
                changed.Remove(ck_);
                removed.Add(child);
            }
            else if (internals.Contains(ck_))
                Collapse(cl, ci, cj, ck);
        }
    }

    // -- topology -------------------------------------------------------------

    /// <summary>
    /// Leaves around x's cell (faces, edges and corners): a leaf of the same size, the
    /// touching finer leaves where that cell is split, or the containing leaf otherwise.
    /// </summary>
    public void Adjacent(RetopoOctreeNode x, List<RetopoOctreeNode> result)
    {
        result.Clear();
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            if (dx == 0 && dy == 0 && dz == 0) continue;
            int ni = x.i + dx, nj = x.j + dy, nk = x.k + dz;
            long key = Key(x.level, ni, nj, nk);
            if (leaves.TryGetValue(key, out RetopoOctreeNode leaf))
                Add(result, leaf);
            else if (internals.Contains(key))
                CollectTouching(x.level, ni, nj, nk, dx, dy, dz, result);
            else
            {
                // Locate whatever contains the neighbour cell spatially.
                float s = Size(x.level);
                // The neighbour cell is not present at x's level, so a coarser leaf may contain
                // it. LeafAt returns null when that region is empty.
                leaf = LeafAt(origin + new Vector3((ni + 0.5f) * s, (nj + 0.5f) * s, (nk + 0.5f) * s));
                if (leaf != null) Add(result, leaf);
            }
        }
    }

    static void Add(List<RetopoOctreeNode> list, RetopoOctreeNode n)
    {
        // Linear check that keeps each leaf only once, since a coarse neighbour can be reached
        // through several of the 26 directions.
        if (!list.Contains(n)) list.Add(n);
    }

    /// <summary>
    /// The children of the cell (level, i, j, k) on the side facing back along (dx,dy,dz),
    /// recursively - the finer leaves that actually touch.
    /// </summary>
    void CollectTouching(int level, int i, int j, int k, int dx, int dy, int dz, List<RetopoOctreeNode> result)
    {
        int cl = level + 1;
        for (int c = 0; c < 8; c++)
        {
            int ox = c & 1, oy = (c >> 1) & 1, oz = (c >> 2) & 1;
            // Along each nonzero axis, only the children on the face toward x are kept. For dx = 1
            // the neighbour lies at +x, so its low-x children (ox = 0) are the ones touching.
            if (dx == 1 && ox == 1) continue;
            if (dx == -1 && ox == 0) continue;
            if (dy == 1 && oy == 1) continue;
            if (dy == -1 && oy == 0) continue;
            if (dz == 1 && oz == 1) continue;
            if (dz == -1 && oz == 0) continue;
            int ci = i * 2 + ox, cj = j * 2 + oy, ck = k * 2 + oz;
            long key = Key(cl, ci, cj, ck);
            if (leaves.TryGetValue(key, out RetopoOctreeNode leaf))
                result.Add(leaf);
            else if (internals.Contains(key))
                CollectTouching(cl, ci, cj, ck, dx, dy, dz, result);
        }
    }

    // -- balance --------------------------------------------------------------

    public void Balance()
    {
        // Only cells changed since BeginChanges are examined. Neighbours get queued as splits
        // spread the change.
        Stack<long> work = new Stack<long>(changed);
        List<RetopoOctreeNode> adjacent = new List<RetopoOctreeNode>();
        int guard = 0;
        // The guard limits the work to 200000 pops, so an oversized edit can leave the tree partly
        // unbalanced without any signal.
        while (work.Count > 0 && guard++ < 200000)
        {
            if (!leaves.TryGetValue(work.Pop(), out RetopoOctreeNode n)) continue; // left the tree
            Adjacent(n, adjacent);
            RetopoOctreeNode violator = null;
            for (int a = 0; a < adjacent.Count && violator == null; a++)
            {
                // A neighbour coarser by two or more levels is split. Otherwise, if a neighbour is
                // finer by two or more, n itself is split.
                if (adjacent[a].level < n.level - 1) violator = adjacent[a];
                else if (adjacent[a].level > n.level + 1) violator = n;
            }

            // At maxLevel the violation stays, because no further split is possible.
            if (violator == null || violator.level >= maxLevel) continue;
            Split(violator);
            // Re-check the new children, the node and its neighbours.
            int cl = violator.level + 1;
            for (int c = 0; c < 8; c++)
                work.Push(Key(cl, violator.i * 2 + ((c >> 0) & 1), violator.j * 2 + ((c >> 1) & 1), violator.k * 2 + ((c >> 2) & 1)));
            // After the split, n's key no longer exists when n was the violator. The pop of that
            // key skips it.
            if (violator != n) work.Push(n.key);
            for (int a = 0; a < adjacent.Count; a++) work.Push(adjacent[a].key);
        }

        UpdateCounts();
    }

    public void UpdateCounts()
    {
        leafCount = leaves.Count;
        internalCount = internals.Count;
    }
}

public class RetopoOctreeNode
{
    public int level;
    public int i, j, k;
    public long key;
    public bool on;

    // Projected surface point, when one is set.
    public bool hasPoint;
    public Vector3 point;

    public RetopoOctreeNode(int level, int i, int j, int k, bool on)
    {
        this.level = level;
        this.i = i;
        this.j = j;
        this.k = k;
        this.on = on;
        this.key = RetopoOctree.Key(level, i, j, k);
    }
}
