// The project's texture-set naming rules: reads the PBR slot from a file name and gives the names and packed layouts it writes.
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;

namespace JalnoNor.PBR
{
    /// <summary>
    /// A file name is lower-cased and split into words at '_', '-', ' ' and '.'. Words are read
    /// from the last to the first; the first one that names a slot decides it, so a prefix such
    /// as "metal_plate" loses to a later "diff". "dx"/"directx" anywhere marks a DirectX normal;
    /// gloss and smoothness read as roughness to invert.
    /// </summary>
    public static class PbrSetNaming
    {
        /// <summary>
        /// Characters that split a lower-cased stem into words; '.' matters because only the last
        /// extension is stripped.
        /// </summary>
        private static readonly char[] Separators = { '_', '-', ' ', '.' };

        /// <summary>
        /// Built once from Add calls; a word listed under two slots would end up with the later
        /// one.
        /// </summary>
        private static readonly Dictionary<string, PbrSetSlot> Words = Build();
        /// <summary>
        /// At each position, packed-layout words are tested before slot words. They match whole
        /// words only, so "crate_orm" is packed while "o_r_m" reads as Metallic from its last word
        /// m.
        /// </summary>
        private static readonly Dictionary<string, PbrPackedLayout> PackedWords = new Dictionary<string, PbrPackedLayout>
        {
            { "orm", PbrPackedLayout.ORM }, { "arm", PbrPackedLayout.ORM },
            { "occlusionroughnessmetallic", PbrPackedLayout.ORM },
            { "rma", PbrPackedLayout.RMA }, { "mra", PbrPackedLayout.MRA },
            { "metallicsmoothness", PbrPackedLayout.MetallicSmoothness },
            { "maskmap", PbrPackedLayout.HdrpMask },
            { "metallicroughness", PbrPackedLayout.MetallicRoughness }
        };
        /// <summary>
        /// Roughness words that mean the inverse of roughness; Classify flags a match on one of
        /// these for inverting.
        /// </summary>
        private static readonly HashSet<string> InvertWords = new HashSet<string> { "gloss", "glossiness", "smoothness", "smooth" };
        /// <summary>
        /// Stored in lower case and compared after ToLowerInvariant, since the set's default
        /// comparer is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new HashSet<string>
        {
            ".png", ".jpg", ".jpeg", ".tga", ".tif", ".tiff", ".bmp", ".exr", ".hdr", ".psd", ".webp"
        };

        private static Dictionary<string, PbrSetSlot> Build()
        {
            Dictionary<string, PbrSetSlot> d = new Dictionary<string, PbrSetSlot>();
            // Single letters count too, so "rock_d.png" is Color and "rock_n.png" is Normal; any
            // stem whose last slot-like word is such a letter is claimed by it.
            Add(d, PbrSetSlot.Color, "basecolor", "basecolour", "color", "colour", "albedo", "diffuse", "diff", "col", "bc", "c", "d");
            Add(d, PbrSetSlot.Normal, "normal", "normals", "normalgl", "normaldx", "normalmap", "nor", "nrm", "norm", "n");
            Add(d, PbrSetSlot.Metallic, "metallic", "metalness", "metal", "met", "m");
            Add(d, PbrSetSlot.Roughness, "roughness", "rough", "rgh", "r", "gloss", "glossiness", "smoothness", "smooth");
            Add(d, PbrSetSlot.AO, "ambientocclusion", "occlusion", "occlusionmap", "ao");
            Add(d, PbrSetSlot.Height, "height", "heightmap", "displacement", "displace", "disp", "bump", "h");
            Add(d, PbrSetSlot.Mask, "mask", "opacity", "alpha", "transparency", "a");
            Add(d, PbrSetSlot.Emissive, "emissive", "emission", "emit", "glow", "e");
            return d;
        }

        private static void Add(Dictionary<string, PbrSetSlot> d, PbrSetSlot slot, params string[] words)
        {
            for (int i = 0; i < words.Length; i++) d[words[i]] = slot;
        }

        public static PbrSetMatch Classify(string path)
        {
            PbrSetMatch m = new PbrSetMatch();
            // Null or empty paths return a fresh match with nothing filled in.
            if (string.IsNullOrEmpty(path)) return m;
            m.file = path;
            // GetFileNameWithoutExtension strips only the final extension: "brick.diff.png" gives
            // the stem "brick.diff", which still splits into brick and diff.
            m.stem = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            string[] words = m.stem.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            bool dx = false;
            for (int i = 0; i < words.Length; i++)
            {
                // The DirectX marker is searched over all words first, because it may come after
                // the slot word: in "wall_normal_dx", dx is no slot word, so the backward scan
                // passes it and stops at normal.
                if (words[i] == "dx" || words[i] == "directx" || words[i] == "normaldx") dx = true;
            }
            // Scanning from the end, "wood_gloss" stops at gloss and gives Roughness with
            // invertToRoughness set.
            for (int i = words.Length - 1; i >= 0; i--)
            {
                string w = words[i];
                PbrPackedLayout layout;
                if (PackedWords.TryGetValue(w, out layout))
                {
                    m.slot = PbrSetSlot.Packed;
                    m.layout = layout;
                    m.token = w;
                    return m;
                }
                PbrSetSlot slot;
                if (Words.TryGetValue(w, out slot))
                {
                    m.slot = slot;
                    m.token = w;
                    m.normalIsDirectX = slot == PbrSetSlot.Normal && dx;
                    m.invertToRoughness = slot == PbrSetSlot.Roughness && InvertWords.Contains(w);
                    return m;
                }
            }
            // No word matched, so the match keeps its file and stem but gets no slot.
            return m;
        }

        /// <summary>The suffix this app writes for a slot; it classifies back to the same slot.</summary>
        public static string RecommendedSuffix(PbrSetSlot slot)
        {
            // Each suffix lower-cases to a known word, for example "_AO" to ao; every packed
            // layout gets "_ORM", which reads back as the ORM layout.
            switch (slot)
            {
                case PbrSetSlot.Color: return "_BaseColor";
                case PbrSetSlot.Normal: return "_Normal";
                case PbrSetSlot.Metallic: return "_Metallic";
                case PbrSetSlot.Roughness: return "_Roughness";
                case PbrSetSlot.AO: return "_AO";
                case PbrSetSlot.Height: return "_Height";
                case PbrSetSlot.Mask: return "_Mask";
                case PbrSetSlot.Emissive: return "_Emissive";
                case PbrSetSlot.Packed: return "_ORM";
                default: return "";
            }
        }

        public static string Label(PbrSetSlot slot)
        {
            // None shows as an empty label; other slots use their enum name.
            return slot == PbrSetSlot.None ? "" : slot.ToString();
        }

        public static bool IsImageFile(string path)
        {
            // Path.GetExtension includes the dot and is lower-cased here, so "A.PNG" matches
            // ".png"; a file with no extension never matches.
            return !string.IsNullOrEmpty(path) && ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>Data maps are read linear; only colour and emissive are sRGB.</summary>
        public static bool IsLinear(PbrSetSlot slot)
        {
            // Everything except colour and emissive counts as linear, including Packed, Mask and
            // None.
            return slot != PbrSetSlot.Color && slot != PbrSetSlot.Emissive;
        }

        /// <summary>What the red, green, blue and alpha channels of a packed layout hold.</summary>
        public static void PackedSources(PbrPackedLayout layout, out PackSource r, out PackSource g, out PackSource b, out PackSource a)
        {
            // Channels a layout leaves unset stay Zero for RGB and One for alpha;
            // MetallicSmoothness, for instance, has green and blue at Zero.
            r = g = b = PackSource.Zero;
            a = PackSource.One;
            switch (layout)
            {
                case PbrPackedLayout.ORM: r = PackSource.AO; g = PackSource.Roughness; b = PackSource.Metallic; break;
                case PbrPackedLayout.RMA: r = PackSource.Roughness; g = PackSource.Metallic; b = PackSource.AO; break;
                case PbrPackedLayout.MRA: r = PackSource.Metallic; g = PackSource.Roughness; b = PackSource.AO; break;
                case PbrPackedLayout.MetallicSmoothness: r = PackSource.Metallic; a = PackSource.Smoothness; break;
                case PbrPackedLayout.HdrpMask: r = PackSource.Metallic; g = PackSource.AO; a = PackSource.Smoothness; break;
                case PbrPackedLayout.MetallicRoughness: g = PackSource.Roughness; b = PackSource.Metallic; break;
            }
        }

        /// <summary>The slot a packed channel fills (None for constants); smoothness fills roughness inverted.</summary>
        public static PbrSetSlot SlotOfSource(PackSource source, out bool invert)
        {
            // Only Smoothness sets invert; Zero, One and any other source map to None.
            invert = source == PackSource.Smoothness;
            switch (source)
            {
                case PackSource.Metallic: return PbrSetSlot.Metallic;
                case PackSource.Roughness:
                case PackSource.Smoothness: return PbrSetSlot.Roughness;
                case PackSource.AO: return PbrSetSlot.AO;
                case PackSource.Height: return PbrSetSlot.Height;
                default: return PbrSetSlot.None;
            }
        }
    }
}
