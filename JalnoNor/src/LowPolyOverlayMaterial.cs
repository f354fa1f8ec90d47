using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// An unlit, alpha-blended material in one colour for overlays drawn over the model (retopo
/// cages, group tints); with onTop it ignores depth so it shows through the surface.
/// </summary>
public static class LowPolyOverlayMaterial
{
    public static Material Create(string name, Color color, bool onTop)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        Material m = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/InternalErrorShader"));
        m.name = name ?? "Overlay";
        m.hideFlags = HideFlags.DontSave;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        m.color = color;
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
        if (onTop && m.HasProperty("_ZTest")) m.SetFloat("_ZTest", (float)CompareFunction.Always);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)RenderQueue.Transparent + (onTop ? 100 : 0);
        return m;
    }
}
