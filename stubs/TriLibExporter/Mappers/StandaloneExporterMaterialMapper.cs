// Stand-in for TriLibExporter.Mappers.StandaloneExporterMaterialMapper (TriLib's exporter, not available here).
using TriLibExporter.Objects;

namespace TriLibExporter.Mappers
{
    /// <summary>Reads materials of the built-in Standard shaders.</summary>
    public class StandaloneExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 0;

        public override bool IsCompatible(AssetWriterContext context, UnityEngine.Material material)
        {
            var shader = material != null && material.shader != null ? material.shader.name : "";
            return shader == "Standard" || shader == "Standard (Specular setup)";
        }

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var context = materialMapperContext.AssetWriterContext;
            var unityMaterial = materialMapperContext.UnityMaterial;
            var material = materialMapperContext.MaterialGroup.LoadMaterial(context, materialMapperContext.Index, context.MaterialMapping, unityMaterial);
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_Color"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissionColor"));
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            material.SetFloat(GenericMaterialProperty.Glossiness, 1 - unityMaterial.GetFloatSafe("_Glossiness"));
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(context, unityMaterial.GetTextureSafe("_MainTex")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(context, unityMaterial.GetTextureSafe("_BumpMap")));
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(context, unityMaterial.GetTextureSafe("_MetallicGlossMap")));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(context, unityMaterial.GetTextureSafe("_OcclusionMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(context, unityMaterial.GetTextureSafe("_EmissionMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(context, unityMaterial.GetTextureSafe("_ParallaxMap")));
        }
    }
}
