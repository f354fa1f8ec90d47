/*
 * Saves a model's seam marks as text of the form "path|faces|a:b,a:b", where the path leads from
 * the model root to the mesh collider whose shared mesh the marks were made on. ToText finds that
 * collider by searching the model for the marks' source mesh. FromText clears the marks and their
 * mesh binding before it parses anything. It restores marks only when the saved path reaches a
 * collider mesh with the saved triangle count, then loads every valid pair in one LoadFrom call. A
 * non-empty return is a note for the user.
 */
using UnityEngine;

/// <summary>
/// Turns one model's UV-seam marks into text, and back.
/// </summary>
public static class UVSeamMarkStore
{
    /// <summary>
    /// The marks in effect on <paramref name="modelRoot"/>, as one string, or ""
    /// when there are none and nothing needs saving.
    /// </summary>
    public static string ToText(UVSeamMarks marks, GameObject modelRoot)
    {
        // With no marks or no source mesh there is nothing to tie the indices to, so nothing is
        // saved.
        if (marks == null || !marks.HasAny() || marks.sourceMesh == null) return "";
        if (modelRoot == null) return "";
        // If no collider under this root uses the marks' mesh, the marks are not saved at all.
        Transform sub = FindColliderTransform(modelRoot, marks.sourceMesh);
        if (sub == null) return "";
        string subPath = UVChannelSwapper.RelativePath(modelRoot.transform, sub);
        var sb = new System.Text.StringBuilder();
        sb.Append(subPath);
        sb.Append('|');
        sb.Append(marks.sourceTriangleCount);
        sb.Append('|');
        long[] keys = marks.ToArray();
        for (int i = 0; i < keys.Length; i++)
        {
            // PairKey stores the smaller index in the high half, so pair (7,3) is written as
            // "3:7".
            UVSeamMarks.SplitKey(keys[i], out int a, out int b);
            if (i > 0) sb.Append(',');
            sb.Append(a);
            sb.Append(':');
            sb.Append(b);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Restore <paramref name="text"/> onto <paramref name="marks"/>. Returns a
    /// note for the user whenever marks are dropped, or "" when all came across.
    /// Always detaches first, so a model without marks never keeps another's.
    /// </summary>
    public static string FromText(UVSeamMarks marks, GameObject modelRoot, string text)
    {
        if (marks == null) return "";
        marks.Clear();
        // With no source mesh, MatchesMesh is false for any mesh until LoadFrom binds one again.
        marks.sourceMesh = null;
        marks.sourceTriangleCount = 0;
        if (string.IsNullOrEmpty(text)) return "";
        if (modelRoot == null) return "Marked seams were not restored - no model.";

        var parts = text.Split('|');
        if (parts.Length < 3) return "Marked seams were not restored - the saved record is malformed.";
        string subPath = parts[0];
        if (!int.TryParse(parts[1], out int faces))
            return "Marked seams were not restored - the saved record is malformed.";

        // An empty saved path selects the root's own transform.
        Transform sub = string.IsNullOrEmpty(subPath) ? modelRoot.transform : modelRoot.transform.Find(subPath);
        if (sub == null) return "Marked seams were not restored - the surface they were made on is not in this model.";
        var collider = sub.GetComponent<MeshCollider>();
        Mesh mesh = collider != null ? collider.sharedMesh : null;
        if (mesh == null) return "Marked seams were not restored - that surface has no mesh collider yet.";

        int triangleCount = TriangleCountOf(mesh);
        // A matching triangle count is the only check that the saved indices still name the same
        // faces.
        if (triangleCount != faces)
            return "Marked seams were dropped - the model now has " + triangleCount + " faces where the seams were marked on " + faces + ". Mark them again rather than cutting in the wrong places.";

        var list = new System.Collections.Generic.List<long>();
        string[] pairs = parts[2].Split(',');
        for (int i = 0; i < pairs.Length; i++)
        {
            if (pairs[i].Length == 0) continue;
            int colon = pairs[i].IndexOf(':');
            // Skips entries with no colon or with nothing before it.
            if (colon <= 0) continue;
            if (!int.TryParse(pairs[i].Substring(0, colon), out int a)) continue;
            if (!int.TryParse(pairs[i].Substring(colon + 1), out int b)) continue;
            // Never silently turn an unreadable entry into face 0.
            if (a < 0 || b < 0 || a >= triangleCount || b >= triangleCount) continue;
            list.Add(UVSeamMarks.PairKey(a, b));
        }

        marks.LoadFrom(list.ToArray(), mesh, triangleCount);
        // Counts every non-empty entry that was rejected, whether unparsable or out of range. With
        // 10 triangles, "1:2,x:3,9:99" loads one pair and reports 2 dropped.
        int dropped = CountPairs(parts[2]) - list.Count;
        if (dropped > 0)
            return "Restored " + list.Count + " marked seams; " + dropped + " pointed outside the model and were dropped.";
        return "";
    }

    private static int CountPairs(string body)
    {
        if (string.IsNullOrEmpty(body)) return 0;
        int n = 0;
        // Empty entries, such as one left by a trailing comma, are not counted, which matches the
        // skip in the loop.
        foreach (string s in body.Split(',')) if (s.Length > 0) n++;
        return n;
    }

    /// <summary>Triangles in a mesh's triangle topology across all submeshes.</summary>
    private static int TriangleCountOf(Mesh mesh)
    {
        int total = 0;
        // Only submeshes with triangle topology count, at index count / 3. For example, 36 indices
        // add 12.
        for (int sm = 0; sm < mesh.subMeshCount; sm++)
            if (mesh.GetTopology(sm) == MeshTopology.Triangles)
                total += (int)(mesh.GetIndexCount(sm) / 3);
        return total;
    }

    private static Transform FindColliderTransform(GameObject modelRoot, Mesh mesh)
    {
        // Passing true includes colliders on inactive children, and the first collider whose
        // shared mesh matches is returned.
        MeshCollider[] cols = modelRoot.GetComponentsInChildren<MeshCollider>(true);
        for (int i = 0; i < cols.Length; i++)
            if (cols[i] != null && cols[i].sharedMesh == mesh)
                return cols[i].transform;
        return null;
    }
}
