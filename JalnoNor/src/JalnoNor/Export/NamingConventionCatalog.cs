// The project's table of texture naming conventions for PBR export: per target, the map files, their suffixes and packing, and the normal-map handedness.
using System;
using System.Collections.Generic;
using JalnoNor.AssetForge;
using JalnoNor.PBR;

namespace JalnoNor.Export
{
    /// <summary>
    /// Each convention names the base colour file and lists the other maps in the order they are
    /// written. Packed layouts follow the targets' documented inputs: Unity URP metallic (R) with
    /// smoothness (A), HDRP mask map (metallic, AO, detail mask, smoothness), Unreal and Godot ORM,
    /// glTF metallicRoughness (G roughness, B metallic). Unreal reads DirectX normals, so its green is flipped.
    /// </summary>
    public static class NamingConventionCatalog
    {
        /// <summary>
        /// Used whenever an index, stored number or engine does not map to a convention.
        /// </summary>
        public const NamingConvention Default = NamingConvention.Generic;

        /// <summary>
        /// Enum declaration order. The list indexes used by Labels, IndexOf and FromIndex are all
        /// positions in this array.
        /// </summary>
        private static readonly NamingConvention[] Order = (NamingConvention[])Enum.GetValues(typeof(NamingConvention));

        public static List<string> Labels()
        {
            // Labels follow Order, so an index picked from this list goes straight to FromIndex.
            List<string> list = new List<string>(Order.Length);
            for (int i = 0; i < Order.Length; i++) list.Add(Label(Order[i]));
            return list;
        }

        public static int IndexOf(NamingConvention c)
        {
            int i = Array.IndexOf(Order, c);
            // A value not in Order, such as a cast undefined number, gives 0, the first declared
            // value.
            return i < 0 ? 0 : i;
        }

        public static NamingConvention FromIndex(int index)
        {
            // Out-of-range indexes, negative ones included, give Default.
            return index >= 0 && index < Order.Length ? Order[index] : Default;
        }

        /// <summary>A stored enum value; unknown numbers give the default.</summary>
        public static NamingConvention FromInt(int value)
        {
            return Enum.IsDefined(typeof(NamingConvention), value) ? (NamingConvention)value : Default;
        }

        public static NamingConvention FromEngine(TargetEngine engine)
        {
            // Only three engines have their own convention; every other engine gets Generic.
            switch (engine)
            {
                case TargetEngine.Roblox: return NamingConvention.Roblox;
                case TargetEngine.Unity: return NamingConvention.UnityURP;
                case TargetEngine.Unreal: return NamingConvention.Unreal;
                default: return NamingConvention.Generic;
            }
        }

        public static string Label(NamingConvention c)
        {
            // Display names for menus. Any convention without a case, Generic included, reads
            // "Generic".
            switch (c)
            {
                case NamingConvention.UnityURP: return "Unity (URP / Built-in)";
                case NamingConvention.UnityHDRP: return "Unity HDRP";
                case NamingConvention.Unreal: return "Unreal Engine";
                case NamingConvention.Godot: return "Godot";
                case NamingConvention.GltfBlender: return "glTF / Blender";
                case NamingConvention.Roblox: return "Roblox";
                case NamingConvention.Substance: return "Substance";
                default: return "Generic";
            }
        }

        public static string Description(NamingConvention c)
        {
            // One-line summaries for display. The suffixes named here match those in Maps and
            // BaseColorSuffix, so a change to one needs the same change in the others.
            switch (c)
            {
                case NamingConvention.UnityURP: return "_BaseMap, _Normal, _MetallicSmoothness (metal in R, smoothness in A), _Occlusion, _Height, _Emission.";
                case NamingConvention.UnityHDRP: return "_BaseColor, _Normal, _MaskMap (metal R, AO G, detail B, smoothness A), _Height, _Emissive.";
                case NamingConvention.Unreal: return "_BaseColor, _Normal (DirectX, green flipped), _ORM (AO R, roughness G, metal B), _Emissive.";
                case NamingConvention.Godot: return "_albedo, _normal, _orm (AO R, roughness G, metal B), _height, _emission.";
                case NamingConvention.GltfBlender: return "_baseColor, _normal, _metallicRoughness (roughness G, metal B), _occlusion, _emissive.";
                case NamingConvention.Roblox: return "SurfaceAppearance maps: _Color, _Normal, _Metalness, _Roughness.";
                case NamingConvention.Substance: return "_BaseColor, _Normal, _Metallic, _Roughness, _AO, _Height, _Emissive.";
                default: return "One file per map: _BaseColor, _Normal, _Metallic, _Roughness, _AO, _Height, _Emissive, _Opacity.";
            }
        }

        public static string BaseColorSuffix(NamingConvention c)
        {
            // Unity HDRP, Unreal, Substance and Generic share the default "_BaseColor".
            switch (c)
            {
                case NamingConvention.UnityURP: return "_BaseMap";
                case NamingConvention.Godot: return "_albedo";
                case NamingConvention.GltfBlender: return "_baseColor";
                case NamingConvention.Roblox: return "_Color";
                default: return "_BaseColor";
            }
        }

        public static string BaseColorLabel(NamingConvention c)
        {
            // glTF/Blender and every convention not listed fall through to "Base Color".
            switch (c)
            {
                case NamingConvention.UnityURP: return "Base Map";
                case NamingConvention.Godot: return "Albedo";
                case NamingConvention.Roblox: return "Color";
                default: return "Base Color";
            }
        }

        /// <summary>The painted colour composite is written under the base colour's name, so a plain export and a PBR set agree.</summary>
        public static string CompositeSuffix(NamingConvention c)
        {
            return BaseColorSuffix(c);
        }

        /// <summary>True when the target reads DirectX (Y-down) normal maps.</summary>
        public static bool FlipGreen(NamingConvention c)
        {
            // Every other convention, Godot and glTF/Blender included, returns false.
            return c == NamingConvention.Unreal;
        }

        /// <summary>The maps after the base colour, in writing order.</summary>
        public static List<PbrMapSpec> Maps(NamingConvention c)
        {
            // A new list is built on each call, so callers may change it freely.
            List<PbrMapSpec> m = new List<PbrMapSpec>();
            switch (c)
            {
                case NamingConvention.UnityURP:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_Normal", "Normal"));
                    // Packed sources fill R, G, B and A in order: metal in R, G and B held at
                    // zero, smoothness in A.
                    m.Add(PbrMapSpec.Packed("_MetallicSmoothness", "Metallic Smoothness", PackSource.Metallic, PackSource.Zero, PackSource.Zero, PackSource.Smoothness));
                    m.Add(PbrMapSpec.Single(PaintChannel.AO, "_Occlusion", "Occlusion"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Height, "_Height", "Height"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_Emission", "Emission"));
                    break;
                case NamingConvention.UnityHDRP:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_Normal", "Normal"));
                    // The HDRP mask map has metal in R, AO in G, the detail mask held at one in B
                    // and smoothness in A. HDRP writes no separate occlusion file.
                    m.Add(PbrMapSpec.Packed("_MaskMap", "Mask Map", PackSource.Metallic, PackSource.AO, PackSource.One, PackSource.Smoothness));
                    m.Add(PbrMapSpec.Single(PaintChannel.Height, "_Height", "Height"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_Emissive", "Emissive"));
                    break;
                case NamingConvention.Unreal:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_Normal", "Normal"));
                    // ORM has AO in R, roughness in G, metal in B and alpha held at one. Unreal
                    // writes no height map.
                    m.Add(PbrMapSpec.Packed("_ORM", "ORM", PackSource.AO, PackSource.Roughness, PackSource.Metallic, PackSource.One));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_Emissive", "Emissive"));
                    break;
                case NamingConvention.Godot:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_normal", "Normal"));
                    m.Add(PbrMapSpec.Packed("_orm", "ORM", PackSource.AO, PackSource.Roughness, PackSource.Metallic, PackSource.One));
                    m.Add(PbrMapSpec.Single(PaintChannel.Height, "_height", "Height"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_emission", "Emission"));
                    break;
                case NamingConvention.GltfBlender:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_normal", "Normal"));
                    // AO goes in R beside roughness in G and metal in B, and a separate
                    // "_occlusion" file is also written.
                    m.Add(PbrMapSpec.Packed("_metallicRoughness", "metallicRoughness", PackSource.AO, PackSource.Roughness, PackSource.Metallic, PackSource.One));
                    m.Add(PbrMapSpec.Single(PaintChannel.AO, "_occlusion", "Occlusion"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_emissive", "Emissive"));
                    break;
                case NamingConvention.Roblox:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_Normal", "Normal"));
                    // Besides colour, Roblox gets only normal, metalness and roughness, with no
                    // AO, height or emissive.
                    m.Add(PbrMapSpec.Single(PaintChannel.Metallic, "_Metalness", "Metalness"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Rough, "_Roughness", "Roughness"));
                    break;
                // Substance and Generic both land here, as does any convention without its own
                // case; only Generic adds the opacity map.
                default:
                    m.Add(PbrMapSpec.Single(PaintChannel.Normal, "_Normal", "Normal"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Metallic, "_Metallic", "Metallic"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Rough, "_Roughness", "Roughness"));
                    m.Add(PbrMapSpec.Single(PaintChannel.AO, "_AO", "AO"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Height, "_Height", "Height"));
                    m.Add(PbrMapSpec.Single(PaintChannel.Emissive, "_Emissive", "Emissive"));
                    if (c == NamingConvention.Generic) m.Add(PbrMapSpec.Single(PaintChannel.Opacity, "_Opacity", "Opacity"));
                    break;
            }
            return m;
        }
    }
}
