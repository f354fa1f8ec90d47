/*
 * Fills an LWO principled surface for one submesh: ReadBaseValues copies the base layer's colour,
 * roughness and metallic, then For adds texture file names. With a PBR set, names come from the
 * exporter's submesh plan, and roughness or metallic still missing are taken from packed maps in
 * the naming convention; without one, only a composite colour file is set.
 */
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Principled surface values and texture files for an LWO Surf, from the built-material
    /// submesh the paint-out exported.
    /// </summary>
    public static class LwoPrincipledPlanner
    {
        public static LwoPrincipledSurface For(PaintEngine engine, PbrExporter pbr, ExportPlan plan, string modelName, bool sharedTexture, int positional, string compositeName)
        {
            LwoPrincipledSurface surface = new LwoPrincipledSurface();
            ReadBaseValues(engine, positional, surface);
            if (plan==null) return surface;
            // Casting to UnityEngine.Object uses Unity's null check, so a destroyed exporter
            // counts as absent.
            if (plan.exportTextures && plan.pbrSet && (Object)pbr!=(Object)null)
            {
                string ext = TextureFileFormats.Extension(plan.format);
                PbrSubmeshFiles files = pbr.PlanSubmesh(plan.naming, positional, plan.stem, modelName, ext, sharedTexture);
                if (files!=null) { surface.colorFile = files.baseColor; surface.normalFile = files.normal; surface.metallicFile = files.metallic; surface.roughnessFile = files.roughness; }
                surface.normalFlipGreen = NamingConventionCatalog.FlipGreen(plan.naming);
                string sub = pbr.SubFor(positional, sharedTexture);
                System.Collections.Generic.List<PbrMapSpec> maps = NamingConventionCatalog.Maps(plan.naming);
                for (int i=0;i<maps.Count;++i)
                {
                    PbrMapSpec m = maps[i];
                    if (!m.packed) continue;
                    // Packed names join the stem, the submesh suffix plus the map suffix, the
                    // model name and the format extension.
                    string packed = ExportFileNamer.Compose(plan.stem, sub+m.suffix, modelName)+"."+ext;
                    PackSource[] listed = new[]{ m.r, m.g, m.b, m.a };
                    for (int c=0;c<4;++c)
                    {
                        // Channels r, g, b, a are indexed 0 to 3, and only a still-empty slot is
                        // filled: a map with Metallic in r and Smoothness in a gives
                        // metallicChannel 0, roughnessChannel 3 and roughnessIsSmoothness true,
                        // unless PlanSubmesh already named those files.
                        if (listed[c]==PackSource.Metallic && surface.metallicFile==null) { surface.metallicFile = packed; surface.metallicChannel = c; }
                        else if ((listed[c]==PackSource.Roughness || listed[c]==PackSource.Smoothness) && surface.roughnessFile==null)
                        { surface.roughnessFile = packed; surface.roughnessChannel = c; surface.roughnessIsSmoothness = listed[c]==PackSource.Smoothness; }
                    }
                }
            }
            else if (plan.exportTextures && !string.IsNullOrEmpty(compositeName)) surface.colorFile = compositeName;
            return surface;
        }
        /// <summary>The base layer's values: colour, roughness and metallic.</summary>
        private static void ReadBaseValues(PaintEngine engine, int positional, LwoPrincipledSurface s)
        {
            // A missing engine or a negative index leaves the surface's default values.
            if ((Object)engine==(Object)null || positional<0) return;
            SpaceMetal.SpaceMetalKitSurface sz = new SpaceMetal.SpaceMetalKitSurface();
            SpaceMetal.SpaceMetalKitSurfaces.ReadBaseValues(engine, positional, sz);
            // Alpha is forced to 1 whatever the base layer holds.
            s.baseColor = new Color(sz.baseColor.r, sz.baseColor.g, sz.baseColor.b, 1f);
            s.roughness = sz.roughness;
            s.metallic = sz.metallic;
        }
    }
}
