using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On import, puts the smoothness of the model's materials that have no smoothness map back to
/// a neutral value: exporters often write a high gloss that makes a fresh model look like wet
/// plastic, hiding the paint. Materials with a metallic-smoothness map keep theirs.
/// </summary>
public class MaterialSmoothnessReset : MonoBehaviour
{
    public bool resetOnImport = true;
    public float smoothness = 0.5f;
    public int lastResetCount;

    public void ProcessModel(GameObject model)
    {
        lastResetCount = 0;
        if (!resetOnImport || model == null) return;
        var seen = new HashSet<Material>();
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null || !seen.Add(m)) continue;
                if (m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null) continue;
                bool changed = false;
                if (m.HasProperty("_Smoothness")) { m.SetFloat("_Smoothness", smoothness); changed = true; }
                if (m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", smoothness); changed = true; }
                if (changed) lastResetCount++;
            }
        }
    }
}
