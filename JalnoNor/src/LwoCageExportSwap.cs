using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// At export, every SubPatch part gets its pre-smoothing cage back on its
/// MeshFilter, so the control mesh is what gets written. Restore puts the
/// smooth meshes back. Coordinates with LwoSubpatchCage through its checksum:
/// an edited mesh no longer matches and keeps exporting as shown.
/// </summary>
public static class LwoCageExportSwap
{
    /// <summary>Parts swapped in the last Apply, for the save log.</summary>
    public static int lastSwapped = 0;

    /// <summary>Parts left on their shown mesh because they were edited.</summary>
    public static int lastEditedKept = 0;

    public static string lastReport = "";

    private static readonly List<MeshFilter> filters = new List<MeshFilter>();
    private static readonly List<Mesh> originals = new List<Mesh>();

    public static void Apply(GameObject root)
    {
        Restore();
        lastSwapped = 0;
        lastEditedKept = 0;
        lastReport = "";
        if (root == null) return;
        LwoSubpatchCage[] cages = root.GetComponentsInChildren<LwoSubpatchCage>(true);
        if (cages.Length == 0) return;
        string kept = "";
        for (int i = 0; i < cages.Length; i++)
        {
            LwoSubpatchCage cage = cages[i];
            MeshFilter f = cage.GetComponent<MeshFilter>();
            if (f == null || cage.cageMesh == null) continue;
            Mesh shown = f.sharedMesh;
            bool untouched = shown != null && shown == cage.smoothMesh
                && LwoSubpatchCage.Checksum(shown) == cage.smoothChecksum;
            if (!untouched)
            {
                lastEditedKept++;
                kept += (kept.Length > 0 ? ", " : "") + cage.name;
                continue;
            }
            filters.Add(f);
            originals.Add(shown);
            f.sharedMesh = cage.cageMesh;
            lastSwapped++;
        }
        lastReport = "[LwoCageExportSwap] cage swapped in for " + lastSwapped
            + " SubPatch part(s)" + (lastEditedKept > 0
            ? "; " + lastEditedKept + " edited since import, exported as shown: " + kept
            : "");
        Debug.Log(lastReport);
    }

    public static void Restore()
    {
        for (int i = 0; i < filters.Count; i++)
        {
            if (filters[i] != null && originals[i] != null)
                filters[i].sharedMesh = originals[i];
        }
        filters.Clear();
        originals.Clear();
    }
}
