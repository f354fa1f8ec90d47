// Stand-in for TriLibExporter.GenericMaterialProperty (TriLib's exporter, not available here).
namespace TriLibExporter
{
    /// <summary>Material inputs independent of any shader, as the writers read them.</summary>
    public enum GenericMaterialProperty
    {
        DiffuseColor,
        DiffuseMap,
        SpecularColor,
        SpecularMap,
        EmissionColor,
        EmissionMap,
        NormalMap,
        NormalStrength,
        Metallic,
        MetallicMap,
        Glossiness,
        GlossinessMap,
        OcclusionMap,
        OcclusionStrength,
        DisplacementMap,
        TransparencyMap,
        AlphaValue
    }
}
