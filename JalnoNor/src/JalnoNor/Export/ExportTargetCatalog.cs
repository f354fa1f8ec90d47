/*
 * Maps each export target to its drop-down position, label, description, int and string key, and
 * to the file family and engine convention it writes. The Ordered array fixes the list order: All
 * and Labels walk it, IndexOf and FromIndex convert between targets and drop-down positions, and
 * ToInt/FromInt and Key/Parse give two round-trip forms. Every reverse lookup accepts only a
 * target listed in Ordered and otherwise returns Default.
 */
using System.Collections.Generic;
using JalnoNor.AssetForge;

namespace JalnoNor.Export
{
    /// <summary>
    /// The export drop-down's source of truth. ONE table for the list, its order, the labels,
    /// the descriptions and the round-trip key. An unknown or missing value always parses to
    /// the default, never to another target.
    /// </summary>
    public static class ExportTargetCatalog
    {
        /// <summary>
        /// CompositePng; it is also first in Ordered, so IndexOf(Default) is 0.
        /// </summary>
        public static readonly ExportTarget Default = ExportTarget.CompositePng;

        /// <summary>Display and round-trip order.</summary>
        static readonly ExportTarget[] Ordered =
        {
            ExportTarget.CompositePng,
            ExportTarget.Pbr,
            ExportTarget.RobloxPbr,
            ExportTarget.PrintGlb,
        };

        public static ExportTarget[] All()
        {
            // A fresh copy is returned, so a caller writing into the array cannot reorder or
            // replace the catalog's own list.
            ExportTarget[] copy = new ExportTarget[Ordered.Length];
            for (int i = 0; i < Ordered.Length; i++) copy[i] = Ordered[i];
            return copy;
        }

        public static List<string> Labels()
        {
            List<string> labels = new List<string>(Ordered.Length);
            // Labels come out in Ordered's order, so drop-down entry i is the target FromIndex(i)
            // returns.
            for (int i = 0; i < Ordered.Length; i++) labels.Add(Label(Ordered[i]));
            return labels;
        }

        public static string Label(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:        return "PBR";
                case ExportTarget.RobloxPbr:  return "Roblox PBR";
                case ExportTarget.PrintGlb:   return "3D Print (GLB)";
                // Any target outside the three named cases, CompositePng included, gets the
                // composite label; Description and Key fall back the same way.
                default:                       return "Composite Texture (PNG)";
            }
        }

        public static string Description(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:
                    return "Albedo, normal, roughness and metallic as separate PNGs with "
                         + "art-friendly names. OpenGL +Y normals.";
                case ExportTarget.RobloxPbr:
                    return "Four SurfaceAppearance maps - Color, Normal, Metalness, Roughness - for "
                         + "any Roblox MeshPart (props, vehicles, UGC accessories, not just avatars). "
                         + "Separate PNGs, roughness (not smoothness), no AO or height.";
                case ExportTarget.PrintGlb:
                    return "The whole model and its painted color in ONE .glb file, textures "
                         + "embedded. For color 3D printers and print services. Shape and color only "
                         + "- no normal, metallic, roughness or height map is carried.";
                default:
                    return "The painted texture as PNG, visible layers composited. Asks for "
                         + "all/one submesh and merged or separate layer files.";
            }
        }

        public static int IndexOf(ExportTarget t)
        {
            for (int i = 0; i < Ordered.Length; i++) if (Ordered[i] == t) return i;
            // A target missing from Ordered reports the default's slot; Default sits at index 0,
            // so this recursion ends after one more call.
            return IndexOf(Default);
        }

        public static ExportTarget FromIndex(int index)
        {
            // Example: index 3 gives PrintGlb, while -1 or 4 gives CompositePng.
            return index >= 0 && index < Ordered.Length ? Ordered[index] : Default;
        }

        public static int ToInt(ExportTarget t) { return (int)t; }

        public static ExportTarget FromInt(int v)
        {
            // An int that matches no listed target yields Default instead of being cast straight
            // to the enum.
            for (int i = 0; i < Ordered.Length; i++) if ((int)Ordered[i] == v) return Ordered[i];
            return Default;
        }

        /// <summary>Stable string key, for places that want text rather than an int.</summary>
        public static string Key(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:        return "pbr";
                case ExportTarget.RobloxPbr:  return "robloxPbr";
                case ExportTarget.PrintGlb:   return "printGlb";
                default:                       return "compositePng";
            }
        }

        /// <summary>
        /// String key -> target. An empty or unknown key gives the default.
        /// </summary>
        public static ExportTarget Parse(string key)
        {
            if (string.IsNullOrEmpty(key)) return Default;
            for (int i = 0; i < Ordered.Length; i++)
                if (Key(Ordered[i]) == key) return Ordered[i];
            return Default;
        }

        /// <summary>
        /// True for the targets that write a set of separate PBR map files.
        /// </summary>
        public static bool IsPbrSet(ExportTarget t)
        {
            // These two write separate map PNGs; CompositePng and PrintGlb do not.
            return t == ExportTarget.Pbr || t == ExportTarget.RobloxPbr;
        }

        public static bool IsMeshFile(ExportTarget t)
        {
            // Only PrintGlb writes a mesh file rather than textures alone.
            return t == ExportTarget.PrintGlb;
        }

        /// <summary>The engine convention an export target writes.</summary>
        public static TargetEngine Engine(ExportTarget t)
        {
            // Roblox PBR follows the Roblox convention; every other target, the composite and GLB
            // ones included, reports Unity.
            return t == ExportTarget.RobloxPbr ? TargetEngine.Roblox : TargetEngine.Unity;
        }
    }
}
