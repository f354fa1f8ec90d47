using UnityEngine;

/// <summary>
/// Removes TriLib's stand-in textures from imported materials.
///
/// Texture slots holding a texture whose name matches one of <see cref="placeholderNames"/>
/// are cleared, and the shader keywords that only exist to sample such a slot are disabled.
/// Identification is by exact texture name, not by pixel content, so a user's own
/// flat-colour texture is never cleared.
/// </summary>
public class PlaceholderTextureStripper : MonoBehaviour
{
    public bool stripEnabled = true;
    /// <summary>
    /// Matched by exact, case-sensitive texture name.
    /// </summary>
    public string[] placeholderNames = { "TriLibBlack", "TriLibWhite" };
    public bool logStrips = true;

    /// <summary>
    /// The count from the most recent ProcessModel. It is reset to zero even when stripping is
    /// disabled or the model is null.
    /// </summary>
    public int lastStrippedSlots;

    /// <summary>
    /// Walks every renderer under <paramref name="model"/>, clearing each placeholder slot once per
    /// shared material. Returns the number of texture slots cleared. Safe to call repeatedly.
    /// </summary>
    public int ProcessModel(GameObject model)
    {
        lastStrippedSlots = 0;
        if (!stripEnabled || model == null) return 0;

        // A material shared by several renderers is stripped once, and seen.Count in the log is
        // the number of distinct materials.
        var seen = new System.Collections.Generic.HashSet<Material>();
        // Includes inactive children, so hidden parts are stripped too.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            Material[] mats = renderer.sharedMaterials;
            if (mats == null) continue;
            foreach (Material mat in mats)
            {
                if (mat == null || !seen.Add(mat)) continue;
                lastStrippedSlots += StripMaterial(mat);
            }
        }

        if (logStrips && lastStrippedSlots > 0)
            Debug.Log("[PlaceholderTextureStripper] cleared " + lastStrippedSlots +
                      " TriLib stand-in texture slot(s) across " + seen.Count + " material(s).");
        return lastStrippedSlots;
    }

    public bool IsPlaceholder(Texture tex)
    {
        if (tex == null) return false;
        string name = tex.name;
        for (int i = 0; i < placeholderNames.Length; i++)
            if (name == placeholderNames[i]) return true;
        return false;
    }

    public int StripMaterial(Material mat)
    {
        if (mat == null) return 0;
        int cleared = 0;

        int[] ids = mat.GetTexturePropertyNameIDs();
        // Read in the same order as ids, so names[i] is the slot for ids[i].
        string[] names = mat.GetTexturePropertyNames();
        for (int i = 0; i < ids.Length; i++)
        {
            Texture tex = mat.GetTexture(ids[i]);
            if (!IsPlaceholder(tex)) continue;
            string slot = names[i];
            if (logStrips)
                Debug.Log("[PlaceholderTextureStripper] " + mat.name + " " + slot + " held " + tex.name + " - cleared (not in the file).");
            mat.SetTexture(ids[i], null);
            DropKeywordsFor(mat, slot);
            cleared++;
        }
        return cleared;
    }

    /// <summary>
    /// Disables the keywords that exist only to sample a now-empty slot; for the emission map the
    /// emission colour is also set to black.
    /// </summary>
    static void DropKeywordsFor(Material mat, string slot)
    {
        // Exact slot names only. Any other slot is cleared without changing keywords.
        switch (slot)
        {
            case "_MetallicGlossMap":
                mat.DisableKeyword("_METALLICSPECGLOSSMAP");
                mat.DisableKeyword("_METALLICGLOSSMAP");
                break;
            case "_SpecGlossMap":
                mat.DisableKeyword("_METALLICSPECGLOSSMAP");
                mat.DisableKeyword("_SPECGLOSSMAP");
                break;
            case "_OcclusionMap":
                mat.DisableKeyword("_OCCLUSIONMAP");
                break;
            case "_BumpMap":
                mat.DisableKeyword("_NORMALMAP");
                break;
            case "_ParallaxMap":
                mat.DisableKeyword("_PARALLAXMAP");
                break;
            case "_EmissionMap":
                // The colour is set only if the shader has the property; the keyword is disabled
                // either way.
                if (mat.HasProperty(EmissionColorId)) mat.SetColor(EmissionColorId, Color.black);
                mat.DisableKeyword("_EMISSION");
                break;
        }
    }

    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
}
