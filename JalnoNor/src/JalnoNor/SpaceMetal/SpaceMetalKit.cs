using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalnoNor.SpaceMetal
{
    public class SpaceMetalKitSurface
    {
        public string name = "Surface";
        public int positional = -1;
        public Color baseColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float roughness = 0.5f;
        public string baseColorFile;
        public string normalFile;
        public bool normalFlipGreen;
        public string metallicFile;
        public int metallicChannel;          // R G B A as 0 1 2 3
        public string roughnessFile;
        public int roughnessChannel;
        public bool roughnessIsSmoothness;   // true: the roughness map stores smoothness and has to be inverted
        public float metallic;

        /// <summary>
        /// In Metal Only mode a surface without metallic paint or a metallic map is as much metal as
        /// its own Metallic value says. A surface that carries metallic paint or a metallic map counts
        /// fully; those stay in charge.
        /// </summary>
        public bool hasMetallicPaint;
        public float Metalness(bool metalOnly)
        {
            if (!metalOnly) return 1f;
            if (!string.IsNullOrEmpty(metallicFile) || hasMetallicPaint) return 1f;
            return Mathf.Clamp01(metallic);
        }

        public static string ChannelLetter(int c)
        {
            switch (c)
            {
                case 1: return "G";
                case 2: return "B";
                case 3: return "A";
                default: return "R";
            }
        }
    }

    public static class SpaceMetalKitSurfaces
    {
        /// <summary>
        /// Builds one entry per model surface, pointing at the texture files the main export just wrote.
        /// This is the same ExportPlan the exporter used, so the tool and the model cannot disagree about
        /// a filename.
        /// </summary>
        public static List<SpaceMetalKitSurface> Build(PaintEngine engine, PbrExporter pbr,
            ExportPlan plan, string modelName, bool sharedTexture,
            List<string> compositeNames, List<int> positionals, List<string> surfaceNames)
        {
            var list = new List<SpaceMetalKitSurface>();
            if (engine == null || plan == null || positionals == null) return list;

            string ext = TextureFileFormats.Extension(plan.format);
            engine.GetSubmeshCount();
            for (int i = 0; i < positionals.Count; i++)
            {
                int positional = positionals[i];
                var s = new SpaceMetalKitSurface();
                s.positional = positional;
                s.name = (surfaceNames != null && i < surfaceNames.Count) ? surfaceNames[i] : ("Surface" + (i + 1));

                ReadBaseValues(engine, positional, s);

                if (plan.exportTextures && plan.pbrSet && pbr != null)
                {
                    PbrSubmeshFiles files = pbr.PlanSubmesh(plan.naming, positional, plan.stem, modelName, ext, sharedTexture);
                    if (files != null)
                    {
                        s.baseColorFile = Keep(plan.folder, files.baseColor);
                        s.normalFile = Keep(plan.folder, files.normal);
                        s.metallicFile = Keep(plan.folder, files.metallic);
                        s.roughnessFile = Keep(plan.folder, files.roughness);
                    }
                    s.normalFlipGreen = NamingConventionCatalog.FlipGreen(plan.naming);

                    // A packed map may carry the metallic or roughness channel when the convention packs
                    // them instead of writing them on their own. Take whichever map holds each channel.
                    string sub = pbr.SubFor(positional, sharedTexture);
                    var maps = NamingConventionCatalog.Maps(plan.naming);
                    for (int m = 0; m < maps.Count; m++)
                    {
                        var map = maps[m];
                        if (!map.packed) continue;
                        string file = Keep(plan.folder, ExportFileNamer.Compose(plan.stem, sub + map.suffix, modelName) + "." + ext);
                        if (file == null) continue;

                        var src = new PackSource[] { map.r, map.g, map.b, map.a };
                        for (int ch = 0; ch < 4; ch++)
                        {
                            if (src[ch] == PackSource.Metallic && s.metallicFile == null)
                            {
                                s.metallicFile = file;
                                s.metallicChannel = ch;
                            }
                            else if ((src[ch] == PackSource.Roughness || src[ch] == PackSource.Smoothness) && s.roughnessFile == null)
                            {
                                s.roughnessFile = file;
                                s.roughnessChannel = ch;
                                s.roughnessIsSmoothness = src[ch] == PackSource.Smoothness;
                            }
                        }
                    }
                }
                else if (plan.exportTextures && compositeNames != null && i < compositeNames.Count)
                {
                    s.baseColorFile = Keep(plan.folder, compositeNames[i]);
                }

                list.Add(s);
            }
            return list;
        }

        /// <summary>Plain material values for a surface, taken from its display material.</summary>
        public static void ReadBaseValues(PaintEngine engine, int positional, SpaceMetalKitSurface s)
        {
            var pm = engine.GetPaintManagerByIndex(positional);
            Material mat = engine.GetDisplayMaterial(pm);
            if (mat == null) return;

            s.hasMetallicPaint = mat.HasProperty("_HasMetallic") && mat.GetFloat("_HasMetallic") > 0.5f;

            if (mat.HasProperty("_AlbedoBase")) s.baseColor = mat.GetColor("_AlbedoBase");
            if (mat.HasProperty("_MetallicBase")) s.metallic = mat.GetFloat("_MetallicBase");
            else if (mat.HasProperty("_Metallic")) s.metallic = mat.GetFloat("_Metallic");
            if (mat.HasProperty("_RoughBase")) s.roughness = mat.GetFloat("_RoughBase");
            else if (mat.HasProperty("_Smoothness")) s.roughness = 1f - mat.GetFloat("_Smoothness");
        }

        /// <summary>
        /// A planned file only counts if it really exists on disk.
        /// </summary>
        private static string Keep(string folder, string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            return File.Exists(Path.Combine(folder, file)) ? file : null;
        }
    }
}
