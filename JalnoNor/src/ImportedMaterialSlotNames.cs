using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Kept on an imported model's root: the file's material name for every renderer slot, so
/// parts can be named and exports can write the names the file came with.
/// </summary>
public class ImportedMaterialSlotNames : MonoBehaviour
{
    public List<ImportedMaterialSlot> slots = new List<ImportedMaterialSlot>();
    public string sourceFilePath = "";
    /// <summary>True when the names came from the file's materials, false when from Unity's.</summary>
    public bool fromSourceMaterials;

    readonly Dictionary<Renderer, Dictionary<int, ImportedMaterialSlot>> index =
        new Dictionary<Renderer, Dictionary<int, ImportedMaterialSlot>>();

    public void Clear()
    {
        slots.Clear();
        index.Clear();
    }

    public void Add(ImportedMaterialSlot slot)
    {
        if (slot != null) slots.Add(slot);
    }

    /// <summary>Rebuilds the lookup from the slot list; the first row for a slot wins.</summary>
    public void Rebuild()
    {
        index.Clear();
        for (int i = 0; i < slots.Count; i++)
        {
            ImportedMaterialSlot s = slots[i];
            if (s == null || s.renderer == null) continue;
            Dictionary<int, ImportedMaterialSlot> bySlot;
            if (!index.TryGetValue(s.renderer, out bySlot))
            {
                bySlot = new Dictionary<int, ImportedMaterialSlot>();
                index[s.renderer] = bySlot;
            }
            if (!bySlot.ContainsKey(s.slotIndex)) bySlot[s.slotIndex] = s;
        }
    }

    /// <summary>The clean file name of a renderer's material slot; null when none was captured.</summary>
    public string NameForSlot(Renderer renderer, int slotIndex)
    {
        if (renderer == null) return null;
        if (index.Count == 0 && slots.Count > 0) Rebuild();
        Dictionary<int, ImportedMaterialSlot> bySlot;
        ImportedMaterialSlot s;
        if (!index.TryGetValue(renderer, out bySlot) || !bySlot.TryGetValue(slotIndex, out s)) return null;
        return string.IsNullOrEmpty(s.cleanName) ? s.sourceName : s.cleanName;
    }

    public string Dump()
    {
        var sb = new StringBuilder();
        sb.Append("[ImportedMaterialSlotNames] ").Append(slots.Count).Append(" slot(s) from ")
          .Append(string.IsNullOrEmpty(sourceFilePath) ? "(unknown file)" : sourceFilePath)
          .Append(fromSourceMaterials ? " (file materials)" : " (Unity materials)");
        for (int i = 0; i < slots.Count; i++)
        {
            ImportedMaterialSlot s = slots[i];
            if (s == null) continue;
            sb.Append("\n  ").Append(s.rendererPath).Append(" [").Append(s.slotIndex).Append("] '")
              .Append(s.sourceName).Append("' -> '").Append(s.cleanName).Append("' (was '")
              .Append(s.originalUnityName).Append("')");
        }
        return sb.ToString();
    }
}
