using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where the painter says the UV map must split, kept as pairs of polygons that
/// share an edge rather than as the edge itself.
///
/// These are marks, not geometry, and are deliberately not made into holes or
/// newly-bordered faces in the mesh.
/// </summary>
public class UVSeamMarks : MonoBehaviour
{
    /// <summary>
    /// Each long packs two face indices; see PairKey.
    /// </summary>
    private HashSet<long> markedPairs = new HashSet<long>();

    /// <summary>
    /// The collider mesh the triangle indices refer to, and its triangle count.
    /// </summary>
    public Mesh sourceMesh;
    public int sourceTriangleCount;

    /// <summary>Bumped on every change. Lets a UI panel or a hit test know it changed.</summary>
    public int revision;

    /// <summary>Marked pairs, exposed for the UI.</summary>
    public int markCount;

    public static long PairKey(int faceA, int faceB)
    {
        int lo = faceA < faceB ? faceA : faceB;
        int hi = faceA < faceB ? faceB : faceA;
        // Order-independent: (7,3) and (3,7) both give lo=3 in the high 32 bits, hi=7 in the low.
        // The uint cast keeps hi from sign-extending over lo.
        return ((long)lo << 32) | (uint)hi;
    }

    public bool MatchesMesh(Mesh mesh, int triangleCount)
    {
        // Both mesh identity and triangle count must match; the same Mesh object edited to a new
        // count still counts as a different target.
        return mesh != null && mesh == sourceMesh && triangleCount == sourceTriangleCount;
    }

    /// <summary>
    /// Point the marks at a different mesh or triangle count. Any stored pairs
    /// are dropped, since their polygon indices belong to the old mesh.
    ///
    /// Returns true if pairs were dropped. That is not recoverable, so the
    /// caller should say so once.
    /// </summary>
    public bool Retarget(Mesh mesh, int triangleCount)
    {
        if (MatchesMesh(mesh, triangleCount)) return false;

        // Read before clearing so the caller learns whether anything was lost.
        bool dropped = markedPairs.Count > 0;
        markedPairs.Clear();
        sourceMesh = mesh;
        sourceTriangleCount = triangleCount;
        markCount = 0;
        revision++;
        return dropped;
    }

    /// <summary>Mark two polygons as being on opposite sides of a cut. Returns true if the set changed.</summary>
    public bool Mark(int faceA, int faceB)
    {
        // Negative or self-pairs are refused; the set never holds a pair with a face against
        // itself.
        if (faceA < 0 || faceB < 0 || faceA == faceB) return false;
        if (!markedPairs.Add(PairKey(faceA, faceB))) return false;
        markCount = markedPairs.Count; revision++;
        return true;
    }

    /// <summary>Remove a mark. Returns true if the set changed.</summary>
    public bool Unmark(int faceA, int faceB)
    {
        if (faceA < 0 || faceB < 0 || faceA == faceB) return false;
        if (!markedPairs.Remove(PairKey(faceA, faceB))) return false;
        markCount = markedPairs.Count; revision++;
        return true;
    }

    public bool Toggle(int faceA, int faceB)
    {
        // Returns the new state: false after removing, true only if a mark was added.
        if (IsMarked(faceA, faceB)) { Unmark(faceA, faceB); return false; }
        return Mark(faceA, faceB);
    }

    public bool IsMarked(int faceA, int faceB)
    {
        if (faceA < 0 || faceB < 0 || faceA == faceB) return false;
        return markedPairs.Contains(PairKey(faceA, faceB));
    }

    public void Clear()
    {
        // No revision bump when already empty, so listeners are not woken for a no-op.
        if (markedPairs.Count == 0) return;
        markedPairs.Clear(); markCount = 0; revision++;
    }

    public bool HasAny() { return markedPairs.Count > 0; }

    public long[] ToArray()
    {
        long[] arr = new long[markedPairs.Count];
        markedPairs.CopyTo(arr);
        return arr;
    }

    /// <summary>
    /// Replace every mark with <paramref name="keys"/>, all taken from one mesh,
    /// in one call that names the mesh rather than one per pair.
    /// </summary>
    public void LoadFrom(long[] keys, Mesh mesh, int triangleCount)
    {
        markedPairs.Clear();
        if (keys != null)
            for (int i = 0; i < keys.Length; i++) markedPairs.Add(keys[i]);
        sourceMesh = mesh;
        sourceTriangleCount = triangleCount;
        markCount = markedPairs.Count;
        revision++;
    }

    /// <summary>The two polygon indices a pair key stands for.</summary>
    public static void SplitKey(long key, out int faceA, out int faceB)
    {
        faceA = (int)(key >> 32);
        // The mask reads the low half unsigned, mirroring the uint cast in PairKey.
        faceB = (int)(key & 0xFFFFFFFFL);
    }
}
