/*
 * Records, for each material slot of a freshly imported model, a normalized material name, and
 * stores the rows in an ImportedMaterialSlotNames component on the root. CleanName and
 * StripTakeSuffix do the normalizing. Each row also keeps the renderer's path below the root and
 * the Unity material name the slot had. The table is cleared before capture and rebuilt after it,
 * so calling Capture again on the same root replaces the earlier rows.
 */
using System.Collections.Generic;
using System.Text;
using TriLibCore;
using TriLibCore.Interfaces;
using UnityEngine;

// Captures, right after import, the source material NAME of every submesh slot, so the MESHES
// list can tell you what a mesh is, on any model.
//
// The source material name is read from the imported IMaterial (its Name) and linked to every
// renderer that uses that material (context.MaterialRenderers : IMaterial -> List<MaterialRendererContext>).
public static class ImportedMaterialNameCapture
{
    public static ImportedMaterialSlotNames Capture(AssetLoaderContext context, GameObject root, string sourceFilePath, bool renameMaterials, bool log)
    {
        if (root == null) return null;
        // An existing table on the root is reused and cleared rather than another one being added.
        ImportedMaterialSlotNames table = root.GetComponent<ImportedMaterialSlotNames>();
        if (table == null) table = root.AddComponent<ImportedMaterialSlotNames>();
        table.Clear();
        table.sourceFilePath = sourceFilePath == null ? "" : sourceFilePath;

        int fromContext = 0;
        if (context != null && context.MaterialRenderers != null)
            fromContext = CaptureFromContext(context, root, table, renameMaterials);

        // True only when the context produced at least one row. Renderer-based rows leave it
        // false.
        table.fromSourceMaterials = fromContext > 0;
        if (fromContext == 0)
            CaptureFromRenderers(root, table);   //fallback when the context didn't link any materials

        table.Rebuild();
        if (log) Debug.Log(table.Dump());
        return table;
    }

    private static int CaptureFromContext(AssetLoaderContext context, GameObject root, ImportedMaterialSlotNames table, bool renameMaterials)
    {
        int rows = 0;
        foreach (KeyValuePair<IMaterial, List<MaterialRendererContext>> pair in context.MaterialRenderers)
        {
            IMaterial material = pair.Key;
            List<MaterialRendererContext> holders = pair.Value;
            if (material == null || holders == null) continue;
            // Materials whose raw or cleaned name is empty are skipped, so none of their slots get
            // a row.
            string raw = material.Name;
            if (string.IsNullOrEmpty(raw)) continue;
            string clean = CleanName(raw);
            if (string.IsNullOrEmpty(clean)) continue;

            for (int h = 0; h < holders.Count; h++)
            {
                MaterialRendererContext holder = holders[h];
                if (holder == null || holder.Renderer == null) continue;
                ImportedMaterialSlot slot = new ImportedMaterialSlot();
                slot.renderer = holder.Renderer;
                slot.rendererPath = PathRelativeTo(root.transform, holder.Renderer.transform);
                // GeometryIndex is used as the index into the renderer's sharedMaterials. An index
                // outside that array leaves unityMat null and records "(no material)".
                slot.slotIndex = holder.GeometryIndex;
                slot.sourceName = raw;
                slot.cleanName = clean;

                Material[] current = holder.Renderer.sharedMaterials;
                Material unityMat = null;
                if (current != null && slot.slotIndex >= 0 && slot.slotIndex < current.Length) unityMat = current[slot.slotIndex];
                slot.originalUnityName = unityMat != null ? unityMat.name : "(no material)";

                // Renaming happens after originalUnityName is stored, so the row keeps the name
                // the material had before.
                if (renameMaterials && unityMat != null) unityMat.name = clean;

                table.Add(slot);
                rows++;
            }
        }
        return rows;
    }

    /// <summary>
    /// Every non-null slot becomes a row, and the Unity material name serves as both the source and
    /// the original name.
    /// </summary>
    private static void CaptureFromRenderers(GameObject root, ImportedMaterialSlotNames table)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer renderer = renderers[r];
            if (renderer == null) continue;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null) continue;
            for (int m = 0; m < materials.Length; m++)
            {
                if (materials[m] == null) continue;
                ImportedMaterialSlot slot = new ImportedMaterialSlot();
                slot.renderer = renderer;
                slot.rendererPath = PathRelativeTo(root.transform, renderer.transform);
                slot.slotIndex = m;
                slot.sourceName = materials[m].name;
                slot.cleanName = CleanName(materials[m].name);
                slot.originalUnityName = materials[m].name;
                table.Add(slot);
            }
        }
    }

    // Removes the " (Instance)" and " (Clone)" suffixes and trims the name. StripTakeSuffix removes
    // a trailing _<number> take index (Lens_1 -> Lens) but never empties a name.
    public static string CleanName(string raw)
    {
        // Everything from the first " (Instance)" or " (Clone)" onward is dropped. Example:
        // "Lens_1 (Clone)" becomes "Lens_1" and then "Lens".
        if (string.IsNullOrEmpty(raw)) return raw;
        string name = raw;
        int cut = name.IndexOf(" (Instance)");
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(" (Clone)");
        if (cut >= 0) name = name.Substring(0, cut);
        name = name.Trim();
        return StripTakeSuffix(name);
    }

    public static string StripTakeSuffix(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        int end = name.Length - 1;
        while (end >= 0 && name[end] >= '0' && name[end] <= '9') end--;
        if (end == name.Length - 1) return name;            //no trailing number
        if (end < 1) return name;                           //nothing left once the take index is removed
        // Examples: "Lens2" has no underscore before the digits and is kept, and "Lens_12" becomes
        // "Lens". "_5" is kept, because end is 0 there.
        if (name[end] != '_') return name;
        return name.Substring(0, end);
    }

    private static string PathRelativeTo(Transform root, Transform target)
    {
        if (target == null || root == null) return "";
        if (target == root) return "";
        // Builds the path from the target upward, inserting each parent name at the front; the
        // root itself is left out. Example: root/Body/Head gives "Body/Head". If the root is not
        // an ancestor, the walk runs to the top of the hierarchy.
        StringBuilder sb = new StringBuilder(target.name);
        Transform parent = target.parent;
        while (parent != null && parent != root)
        {
            sb.Insert(0, "/");
            sb.Insert(0, parent.name);
            parent = parent.parent;
        }
        return sb.ToString();
    }
}
