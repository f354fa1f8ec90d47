/*
 * Maps materials that use the shader named "Autodesk Interactive" into the exporter's generic
 * material. IsCompatible picks the mapper by exact shader name, and Map reads the shader's floats,
 * colors and textures into it. Textures go through the base-class helpers, which return null when
 * texture export is off or the slot is empty, and reuse earlier conversions stored in the context.
 */
using TriLibExporter.Objects;
using UnityEngine;

namespace TriLibExporter.Mappers
{
    public class AutodeskInteractiveExporterMaterialMapper : ExporterMaterialMapper
    {
        /// <summary>
        /// Priority 1 ranks this mapper when several are compatible.
        /// </summary>
        public override int Priority => 1;

        public override bool IsCompatible(AssetWriterContext context, UnityEngine.Material material)
        {
            // Matches only this exact shader name, case-sensitive.
            return material.shader.name == "Autodesk Interactive";
        }

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var unityMaterial = materialMapperContext.UnityMaterial;
            // All setters below write into the material returned here, so this load must come
            // first.
            var material = materialMapperContext.MaterialGroup.LoadMaterial(materialMapperContext.AssetWriterContext, materialMapperContext.Index, materialMapperContext.AssetWriterContext.MaterialMapping, unityMaterial);
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            // Stored glossiness is one minus the shader value, so 0.8 becomes 0.2.
            material.SetFloat(GenericMaterialProperty.Glossiness, 1 - unityMaterial.GetFloatSafe("_Glossiness"));
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_Color"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissionColor"));
            // The two-argument overload keeps every RGBA channel as is and caches under an empty
            // conversion key.
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MainTex")));
            // The normal map is rebuilt: red comes from alpha, blue is reconstructed from alpha
            // and green, and alpha becomes 255.
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BumpMap")));
            // The glossiness map is the inverted red channel of the roughness map: 255 minus
            // value, so 200 becomes 55.
            material.SetTexture(GenericMaterialProperty.GlossinessMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_SpecGlossMap"), 0, true));
            // The metallic map is exported whole. If the same Unity texture is also the gloss map,
            // its keys "" and "0True" differ, so it is written twice.
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap")));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_OcclusionMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_EmissionMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_ParallaxMap")));
        }
    }
}
