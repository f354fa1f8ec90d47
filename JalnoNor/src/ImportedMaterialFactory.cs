using UnityEngine;

/// <summary>
/// JalnoNor - the shared shader/material build for model imports.
/// </summary>
public static class ImportedMaterialFactory
{
    /// <summary>
    /// URP Lit when it is there, else Standard, else Diffuse.
    /// </summary>
    public static Shader FindImportShader()
    {
        Shader s = Shader.Find("Universal Render Pipeline/Lit");
        if (s == null) s = Shader.Find("Standard");
        // Can still return null if none of the three is in the build, and new Material would then
        // fail.
        if (s == null) s = Shader.Find("Diffuse");
        return s;
    }

    /// <summary>A flat white material, for a mesh with no maps bound yet.</summary>
    public static Material CreateWhite(string materialName)
    {
        Material m = new Material(FindImportShader());
        m.name = string.IsNullOrEmpty(materialName) ? "Default" : materialName;
        m.color = Color.white;
        // URP Lit tints from _BaseColor, not from _Color, so both are set.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        return m;
    }

    /// <summary>
    /// Binds a baseColor texture to both main (_MainTex) and URP Lit (_BaseMap) so
    /// it shows through the URP renderer - without _BaseMap a Lit material keeps
    /// its stock white albedo and the texture reads as dead.
    /// </summary>
    public static void ApplyColorTexture(Material material, Texture texture)
    {
        if (material == null || texture == null) return;
        // The texture goes to _MainTex for Standard and Diffuse, and _BaseMap below covers URP.
        material.mainTexture = texture;
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
    }
}
