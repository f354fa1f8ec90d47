using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Takes the app's view helpers out of a model tree for the length of an export, so the writer
/// (which also walks inactive objects) never sees them: objects tagged EditorOnly, hidden from the
/// hierarchy, or drawing lines (overlays, guides). Restore puts each back under its parent at its
/// old sibling index.
/// </summary>
public static class ExportHelperStripper
{
    private struct Detached
    {
        public Transform helper;
        public Transform parent;
        public int sibling;
    }

    private static readonly List<Detached> detached = new List<Detached>();

    public static int lastStripped;

    public static void Strip(GameObject root)
    {
        Restore();
        lastStripped = 0;
        if (root == null) return;
        var found = new List<Transform>();
        Collect(root.transform, found);
        for (int i = found.Count - 1; i >= 0; i--)
        {
            Transform t = found[i];
            detached.Add(new Detached { helper = t, parent = t.parent, sibling = t.GetSiblingIndex() });
            t.SetParent(null, false);
        }
        lastStripped = found.Count;
    }

    public static void Restore()
    {
        for (int i = detached.Count - 1; i >= 0; i--)
        {
            Detached d = detached[i];
            if (d.helper == null || d.parent == null) continue;
            d.helper.SetParent(d.parent, false);
            d.helper.SetSiblingIndex(d.sibling);
        }
        detached.Clear();
    }

    private static void Collect(Transform node, List<Transform> found)
    {
        for (int i = 0; i < node.childCount; i++)
        {
            Transform child = node.GetChild(i);
            if (IsHelper(child.gameObject)) found.Add(child);
            else Collect(child, found);
        }
    }

    private static bool IsHelper(GameObject go)
    {
        if (go.CompareTag("EditorOnly")) return true;
        if ((go.hideFlags & HideFlags.HideInHierarchy) != 0) return true;
        return go.GetComponent<LineRenderer>() != null && go.GetComponent<MeshFilter>() == null
            && go.GetComponent<SkinnedMeshRenderer>() == null;
    }
}
