/*
 * Finds a loaded model's materials whose names contain one of the configured keywords and makes
 * them invisible. ProcessModel walks every renderer under the model, including inactive ones, and
 * checks each material slot with NameMatches. It then calls SetMaterialTransparent and
 * SetAlphaZero on each match. The edits go to the shared material objects, so every renderer using
 * a matched material is affected, not just the ones under this model.
 */
using UnityEngine;

// Hides model materials that are not actual geometry and only show stray
// scribbles in the UV view: eyelashes, eye moisture, tears, corneas.
//
// The filter looks at the material NAME.
//
// Hiding flips opaque materials to transparent and zeroes alpha.
public class SpecialMaterialCleanup : MonoBehaviour
{
    /// <summary>
    /// When false, ProcessModel returns at once and changes nothing.
    /// </summary>
    public bool cleanupEnabled = true;
    public bool logChanges = true;

    /// <summary>
    /// Matched case-insensitively as substrings, so "tear" also hits any longer name that contains
    /// it; null or empty entries are skipped.
    /// </summary>
    public string[] hideNameKeywords = new string[]
    {
        "eyelashes",
        "eyemoisture",
        "tear",
        "cornea"
    };

    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    static readonly int BlendId = Shader.PropertyToID("_Blend");
    static readonly int ModeId = Shader.PropertyToID("_Mode");
    static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");

    public void ProcessModel(GameObject model)
    {
        if (!cleanupEnabled || model == null)
        {
            return;
        }

        // Passing true includes inactive children, so disabled eye meshes are hidden too.
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        // Counts material slots, not distinct materials: one material in two slots is counted, and
        // processed, twice.
        int hidden = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null)
            {
                continue;
            }

            Material[] mats = r.sharedMaterials;
            if (mats == null)
            {
                continue;
            }

            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null || !NameMatches(mat.name))
                {
                    continue;
                }

                SetMaterialTransparent(mat);
                SetAlphaZero(mat);
                hidden++;
            }
        }

        if (logChanges)
        {
            Debug.Log("[SpecialMaterialCleanup] hid " + hidden + " special material(s) (eyelash/eye-moisture/tear/cornea).");
        }
    }

    /// <summary>
    /// Lowercases both sides with the invariant culture before testing containment. For example,
    /// "Std_Eyelashes_01" becomes "std_eyelashes_01", which contains "eyelashes", so it returns
    /// true. A null or empty name, or a null keyword array, gives false.
    /// </summary>
    bool NameMatches(string materialName)
    {
        if (string.IsNullOrEmpty(materialName) || hideNameKeywords == null)
        {
            return false;
        }

        string lower = materialName.ToLowerInvariant();
        for (int i = 0; i < hideNameKeywords.Length; i++)
        {
            string key = hideNameKeywords[i];
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            if (lower.Contains(key.ToLowerInvariant()))
            {
                return true;
            }
        }

        return false;
    }

    // Switches a URP material to fully transparent so alpha 0 truly hides it.
    static void SetMaterialTransparent(Material mat)
    {
        // Each property is written only if the shader declares it, so the same method works on
        // shaders with different property sets.
        if (mat.HasProperty(SurfaceId))
        {
            mat.SetFloat(SurfaceId, 1f);
        }

        if (mat.HasProperty(BlendId))
        {
            mat.SetFloat(BlendId, 0f);
        }

        if (mat.HasProperty(ModeId))
        {
            mat.SetFloat(ModeId, 3f);
        }

        mat.SetOverrideTag("RenderType", "Transparent");

        if (mat.HasProperty(SrcBlendId))
        {
            mat.SetInt(SrcBlendId, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }

        if (mat.HasProperty(DstBlendId))
        {
            mat.SetInt(DstBlendId, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }

        if (mat.HasProperty(ZWriteId))
        {
            mat.SetInt(ZWriteId, 0);
        }

        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // 3000 is Unity's Transparent render queue, so these materials draw after opaque geometry.
        mat.renderQueue = 3000;
    }

    /// <summary>
    /// Only the alpha channel changes; the RGB of _BaseColor and _Color is kept.
    /// </summary>
    static void SetAlphaZero(Material mat)
    {
        if (mat.HasProperty(BaseColorId))
        {
            Color c = mat.GetColor(BaseColorId);
            c.a = 0f;
            mat.SetColor(BaseColorId, c);
        }

        if (mat.HasProperty(ColorId))
        {
            Color c = mat.GetColor(ColorId);
            c.a = 0f;
            mat.SetColor(ColorId, c);
        }
    }
}
