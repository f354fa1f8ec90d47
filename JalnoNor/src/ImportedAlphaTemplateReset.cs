/*
 * Finds materials on an imported model that render as transparent or alpha-cutout but have no base
 * texture, and switches them to opaque in place. ProcessModel walks the renderers under the model
 * and skips any that carry PaintSurfaceExclude. For each material slot it calls HasBaseTexture and
 * then IsSeeThrough. Only textureless see-through materials are recorded with Describe and then
 * rewritten by MakeOpaque. The checks and MakeOpaque are public static and touch only the material
 * passed in. Because sharedMaterials is edited, every renderer that shares the same material asset
 * sees the change.
 */
using System.Text;
using UnityEngine;

public class ImportedAlphaTemplateReset : MonoBehaviour
{
    /// <summary>
    /// Property IDs are hashed once when the type loads, so the per-material checks avoid string
    /// lookups. Each ID is read or written only after HasProperty confirms the shader has it.
    /// </summary>
    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
    private static readonly int BlendId = Shader.PropertyToID("_Blend");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    private static readonly int SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
    private static readonly int DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int ModeId = Shader.PropertyToID("_Mode");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    public bool resetEnabled = true;
    public bool logChanges = true;
    /// <summary>
    /// Number of material slots switched by the latest ProcessModel call. It is reset to zero at
    /// the start, even when resetting is off or the model is null.
    /// </summary>
    public int lastResetCount;

    public void ProcessModel(GameObject model)
    {
        lastResetCount = 0;
        if (!resetEnabled || model == null) return;

        StringBuilder names = new StringBuilder();
        // Passing true includes renderers on inactive children, so hidden parts of the model are
        // handled as well.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer renderer = renderers[r];
            if (renderer == null) continue;
            if (renderer.GetComponent<PaintSurfaceExclude>() != null) continue;

            Material[] materials = renderer.sharedMaterials;
            if (materials == null) continue;

            for (int m = 0; m < materials.Length; m++)
            {
                Material material = materials[m];
                if (material == null) continue;
                // The texture check comes first, so any material with a texture in _BaseMap or
                // _MainTex is left as imported, even if it is see-through.
                if (HasBaseTexture(material)) continue;
                if (!IsSeeThrough(material)) continue;

                // Describe runs before MakeOpaque so the log shows the old state, for example
                // "queue 3000 surface 1 a 0.50".
                string before = Describe(material);
                MakeOpaque(material);
                lastResetCount++;

                if (names.Length > 0) names.Append(", ");
                // Each entry reads like "Body[1] 'Skin' (was queue 3000 surface 1 a 0.50)", with
                // entries separated by commas.
                names.Append(renderer.gameObject.name).Append("[").Append(m).Append("] '").Append(material.name).Append("' (was ").Append(before).Append(")");
            }
        }

        if (logChanges && lastResetCount > 0)
            Debug.Log("[ImportedAlphaTemplateReset] " + lastResetCount + " textureless transparent/cutout material(s) set opaque: " + names);
    }

    /// <summary>
    /// Both the _BaseMap and _MainTex naming styles are covered. A material lacking both properties
    /// counts as textureless.
    /// </summary>
    public static bool HasBaseTexture(Material mat)
    {
        if (mat.HasProperty(BaseMapId) && mat.GetTexture(BaseMapId) != null) return true;
        if (mat.HasProperty(MainTexId) && mat.GetTexture(MainTexId) != null) return true;
        return false;
    }

    /// <summary>
    /// Any single sign is enough. Signs are a queue at or above 2450 (Unity's AlphaTest queue), a
    /// _Surface, _AlphaClip or _Mode value above 0.5, or one of the transparency or alpha-test
    /// keywords. A _DstBlend other than Zero, the factor opaque blending uses, also counts. The 0.5
    /// threshold treats these float toggles as booleans.
    /// </summary>
    public static bool IsSeeThrough(Material mat)
    {
        if (mat.renderQueue >= 2450) return true;
        if (mat.HasProperty(SurfaceId) && mat.GetFloat(SurfaceId) > 0.5f) return true;
        if (mat.HasProperty(AlphaClipId) && mat.GetFloat(AlphaClipId) > 0.5f) return true;
        if (mat.HasProperty(ModeId) && mat.GetFloat(ModeId) > 0.5f) return true;
        if (mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") || mat.IsKeywordEnabled("_ALPHATEST_ON")
            || mat.IsKeywordEnabled("_ALPHABLEND_ON") || mat.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON"))
            return true;
        if (mat.HasProperty(DstBlendId) && mat.GetFloat(DstBlendId) != 0f) return true;
        return false;
    }

    private static string Describe(Material mat)
    {
        // The render queue is always included. The surface and clip values are added when present,
        // and base alpha is shown to two decimals, preferring _BaseColor over _Color.
        string s = "queue " + mat.renderQueue;
        if (mat.HasProperty(SurfaceId)) s += " surface " + mat.GetFloat(SurfaceId);
        if (mat.HasProperty(AlphaClipId)) s += " clip " + mat.GetFloat(AlphaClipId);
        if (mat.HasProperty(BaseColorId)) s += " a " + mat.GetColor(BaseColorId).a.ToString("F2");
        else if (mat.HasProperty(ColorId)) s += " a " + mat.GetColor(ColorId).a.ToString("F2");
        return s;
    }

    public static void MakeOpaque(Material mat)
    {
        // Toggles, blend factors, keywords and queue are reset together, because any one of them
        // left in a transparent setting could keep the shader blending. Blend One/Zero replaces
        // the target with the source color, and ZWrite 1 restores depth writes.
        mat.SetOverrideTag("RenderType", "Opaque");
        if (mat.HasProperty(SurfaceId)) mat.SetFloat(SurfaceId, 0f);
        if (mat.HasProperty(AlphaClipId)) mat.SetFloat(AlphaClipId, 0f);
        if (mat.HasProperty(BlendId)) mat.SetFloat(BlendId, 0f);
        if (mat.HasProperty(ModeId)) mat.SetFloat(ModeId, 0f);
        if (mat.HasProperty(SrcBlendId)) mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
        if (mat.HasProperty(DstBlendId)) mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.Zero);
        if (mat.HasProperty(SrcBlendAlphaId)) mat.SetFloat(SrcBlendAlphaId, (float)UnityEngine.Rendering.BlendMode.One);
        if (mat.HasProperty(DstBlendAlphaId)) mat.SetFloat(DstBlendAlphaId, (float)UnityEngine.Rendering.BlendMode.Zero);
        if (mat.HasProperty(ZWriteId)) mat.SetFloat(ZWriteId, 1f);
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // -1 hands the queue back to the shader's own default instead of a fixed number.
        mat.renderQueue = -1;
        // Alpha is forced to 1 in both color properties so a leftover alpha below 1 cannot fade
        // the surface.
        if (mat.HasProperty(BaseColorId))
        {
            Color c = mat.GetColor(BaseColorId); c.a = 1f; mat.SetColor(BaseColorId, c);
        }
        if (mat.HasProperty(ColorId))
        {
            Color c = mat.GetColor(ColorId); c.a = 1f; mat.SetColor(ColorId, c);
        }
    }
}
