using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On import, sets the base colour tint of the model's textured materials to white (alpha
/// kept): the file's diffuse colour multiplies the texture, and once the texture becomes the
/// paint canvas that tint would colour everything painted. Untextured materials keep their
/// colour, which is all they show.
/// </summary>
public class MeshBaseColorReset : MonoBehaviour
{
    public bool resetOnImport = true;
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
                bool textured = (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null)
                    || (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                if (!textured) continue;
                bool changed = false;
                foreach (string prop in new[] { "_BaseColor", "_Color" })
                {
                    if (!m.HasProperty(prop)) continue;
                    Color c = m.GetColor(prop);
                    if (c.r == 1f && c.g == 1f && c.b == 1f) continue;
                    m.SetColor(prop, new Color(1f, 1f, 1f, c.a));
                    changed = true;
                }
                if (changed) lastResetCount++;
            }
        }
    }
}
