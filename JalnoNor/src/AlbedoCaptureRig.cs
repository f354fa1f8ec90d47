using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// For an albedo screenshot: while engaged, every renderer of the model wears an unlit copy of
/// its material showing only its base colour texture and tint, so the capture has no lighting,
/// shadows or reflections in it. Disengage puts the original materials back.
/// </summary>
public class AlbedoCaptureRig : MonoBehaviour
{
    public string unlitShader = "Unlit/Texture";

    private readonly List<Renderer> renderers = new List<Renderer>();
    private readonly List<Material[]> originals = new List<Material[]>();
    private readonly List<Material> made = new List<Material>();

    /// <summary>What the last Engage did, for the capture log ("4 materials on 2 renderers", "no model").</summary>
    public string lastResult = "";

    public bool Engaged { get { return renderers.Count > 0; } }

    /// <summary>Swaps the model's materials for unlit albedo ones; false when there is nothing to swap.</summary>
    public bool Engage(GameObject model)
    {
        Disengage();
        if (model == null)
        {
            lastResult = "no model";
            return false;
        }
        Shader shader = Shader.Find(unlitShader);
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
        {
            Material[] mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) continue;
            Material[] swapped = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                Material src = mats[i];
                Material m = shader != null ? new Material(shader) : (src != null ? new Material(src) : null);
                if (m != null && src != null)
                {
                    Texture tex = src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap") : src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                    Color tint = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor") : src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
                    m.SetTexture("_MainTex", tex);
                    m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
                    m.name = src.name + " (albedo)";
                }
                if (m != null) made.Add(m);
                swapped[i] = m;
            }
            renderers.Add(r);
            originals.Add(mats);
            r.sharedMaterials = swapped;
        }
        lastResult = renderers.Count > 0
            ? made.Count + " material(s) on " + renderers.Count + " renderer(s)" + (shader == null ? ", copies (no unlit shader)" : "")
            : "nothing to swap";
        return renderers.Count > 0;
    }

    public void Disengage()
    {
        for (int i = 0; i < renderers.Count; i++)
        {
            if (renderers[i] != null) renderers[i].sharedMaterials = originals[i];
        }
        foreach (Material m in made)
        {
            if (m != null) Destroy(m);
        }
        renderers.Clear();
        originals.Clear();
        made.Clear();
    }

    void OnDestroy()
    {
        Disengage();
    }
}
