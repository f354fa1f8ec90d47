// Stand-in for TriLibExporter.Mappers.HDRPExporterMaterialMapper (TriLib's exporter, not available here).
using TriLibExporter.Objects;

namespace TriLibExporter.Mappers
{
    /// <summary>Reads materials of the High Definition Render Pipeline Lit shaders.</summary>
    public class HDRPExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 0;

        public override bool IsCompatible(AssetWriterContext context, UnityEngine.Material material)
        {
            var shader = material != null && material.shader != null ? material.shader.name : "";
            return shader.StartsWith("HDRP/");
        }

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var context = materialMapperContext.AssetWriterContext;
            var unityMaterial = materialMapperContext.UnityMaterial;
            var material = materialMapperContext.MaterialGroup.LoadMaterial(context, materialMapperContext.Index, context.MaterialMapping, unityMaterial);
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_BaseColor"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissiveColor"));
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            material.SetFloat(GenericMaterialProperty.Glossiness, 1 - unityMaterial.GetFloatSafe("_Smoothness"));
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(context, unityMaterial.GetTextureSafe("_BaseColorMap")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(context, unityMaterial.GetTextureSafe("_NormalMap")));
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(context, unityMaterial.GetTextureSafe("_MaskMap")));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(context, unityMaterial.GetTextureSafe("_MaskMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(context, unityMaterial.GetTextureSafe("_EmissiveColorMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(context, unityMaterial.GetTextureSafe("_HeightMap")));
        }
    }
}
