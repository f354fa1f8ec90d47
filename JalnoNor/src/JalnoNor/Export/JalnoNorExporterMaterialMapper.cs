using System.Collections.Generic;
using TriLibExporter;
using TriLibExporter.Mappers;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Feeds baked-PBR maps into TriLib's FBX material-mapping pass.
    ///
    /// TriLib ships <c>ExporterMaterialMapper</c>s that read the SOURCE material's properties, which
    /// cannot carry maps the paint produced. <see cref="Register"/> records the maps against the
    /// source material instance before export, and this mapper writes them onto the exported material.
    /// </summary>
    public class JalnoNorExporterMaterialMapper : ExporterMaterialMapper
    {
        /// <summary>
        /// A static registry keyed by Material instance: entries last until Unregister is called,
        /// across exports, and they keep their materials referenced.
        /// </summary>
        static readonly Dictionary<Material, FbxExportMaterialMaps> registry
            = new Dictionary<Material, FbxExportMaterialMaps>();

        // Higher priority than TriLib's built-in mappers.
        public override int Priority { get { return 100; } }

        public static void Register(Material material, FbxExportMaterialMaps maps)
        {
            if (material == null || maps == null) return;
            // Registering the same material again replaces its maps; a null material or null maps
            // is ignored.
            registry[material] = maps;
        }

        public static void Unregister(Material material)
        {
            if (material != null) registry.Remove(material);
        }

        public static bool TryGetMaps(Material material, out FbxExportMaterialMaps maps)
        {
            maps = null;
            if (material == null) return false;
            return registry.TryGetValue(material, out maps);
        }

        public static int RegisteredCount()
        {
            return registry.Count;
        }

        // Match by material identity, not by shader name.
        public override bool IsCompatible(AssetWriterContext context, Material material)
        {
            // Only materials that were registered are claimed; all others fall through to TriLib's
            // lower-priority mappers.
            return material != null && registry.ContainsKey(material);
        }

        public override void Map(ExporterMaterialMapperContext ctx)
        {
            Material mat = ctx.UnityMaterial;
            FbxExportMaterialMaps maps;
            // Also guards against the registry having changed between IsCompatible and Map.
            if (!registry.TryGetValue(mat, out maps)) return;
            AssetWriterContext context = ctx.AssetWriterContext;
            // Start from TriLib's own reading of the source material and overwrite what the paint changed.
            TriLibExporter.Objects.Material exportMaterial = ctx.MaterialGroup.LoadMaterial(context, ctx.Index, context.MaterialMapping, mat);
            // The tint, metallic and smoothness base values are always written, even when the
            // matching map is null.
            exportMaterial.SetColor(GenericMaterialProperty.DiffuseColor, maps.baseColorTint);
            exportMaterial.SetFloat(GenericMaterialProperty.Metallic, maps.baseMetallic);
            exportMaterial.SetFloat(GenericMaterialProperty.Glossiness, maps.baseSmoothness);
            // A null map leaves whatever texture TriLib's own load of the source material put on
            // that slot.
            if (maps.baseColor != null)
                exportMaterial.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(context, maps.baseColor));
            if (maps.normal != null)
                exportMaterial.SetTexture(GenericMaterialProperty.NormalMap, GetTextureData(context, maps.normal));
            if (maps.metallic != null)
                exportMaterial.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(context, maps.metallic));
            if (maps.smoothness != null)
                exportMaterial.SetTexture(GenericMaterialProperty.GlossinessMap,
                    GetTextureData(context, maps.smoothness));
            if (maps.occlusion != null)
                exportMaterial.SetTexture(GenericMaterialProperty.OcclusionMap,
                    GetTextureData(context, maps.occlusion));
            if (maps.height != null)
                exportMaterial.SetTexture(GenericMaterialProperty.DisplacementMap,
                    GetTextureData(context, maps.height));
            // The emission colour is only forced to white when there is an emissive map, so a
            // material with no map keeps its loaded emission colour.
            if (maps.emissive != null)
            {
                // A white emission colour, modulated by the emissive map.
                exportMaterial.SetColor(GenericMaterialProperty.EmissionColor, Color.white);
                exportMaterial.SetTexture(GenericMaterialProperty.EmissionMap,
                    GetTextureData(context, maps.emissive));
            }
        }
    }
}
