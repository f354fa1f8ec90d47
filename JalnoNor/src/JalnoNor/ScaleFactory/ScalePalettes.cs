/*
 * Supplies named scale colour ramps: a fixed list of five-stop palettes built once when the class
 * initialises, plus lookups that put custom palettes ahead of it and the core palette set behind
 * it. Find and Has check the same three sources in the same order. Ramp turns each byte-triple
 * array into evenly spaced stops.
 */
using System.Collections.Generic;
using JalnoNor.TextureFactory;

namespace JalnoNor.ScaleFactory
{
    // Reptilian scale palettes.
    //
    // Ramps run dark to light like every other palette here.
    public static class ScalePalettes
    {
        /// <summary>
        /// Built by the static initialiser. Find and Has scan it in order, so the first entry with
        /// a matching id wins.
        /// </summary>
        public static readonly List<TfPalette> All = Build();

        // Custom palettes resolve first, then this list; a miss falls through to the
        // core palette lookup.
        public static TfPalette Find(string id)
        {
            TfPalette custom;
            if (ScaleCustomPalettes.TryBuild(id, out custom)) return custom;
            for (int i = 0; i < All.Count; i++)
                if (All[i].id == id) return All[i];
            return TfPalettes.Find(id);
        }

        public static bool Has(string id)
        {
            // An id recognised as custom is settled only by whether it builds; if it fails, Has
            // reports it missing without checking this list or the core set.
            if (ScaleCustomPalettes.IsCustom(id))
            {
                TfPalette unused;
                return ScaleCustomPalettes.TryBuild(id, out unused);
            }

            for (int i = 0; i < All.Count; i++) if (All[i].id == id) return true;
            // A core result counts only when it carries the requested id.
            return TfPalettes.Find(id).id == id;
        }

        /// <summary>
        /// Stops are spaced evenly from 0 to 1 in array order: five colours land at 0, 0.25, 0.5,
        /// 0.75 and 1, a single colour sits at 0, and an empty array gives a palette with no stops.
        /// </summary>
        static TfPalette Ramp(string id, string label, byte[][] darkToLight)
        {
            var p = new TfPalette(id, label, false);
            int n = darkToLight.Length;
            for (int i = 0; i < n; i++)
            {
                float pos = n == 1 ? 0f : i / (float)(n - 1);
                // Each entry needs at least three bytes, read as red, green, blue.
                p.stops.Add(new TfPaletteStop(pos, darkToLight[i][0], darkToLight[i][1], darkToLight[i][2]));
            }
            return p;
        }

        /// <summary>
        /// In an unchecked context the casts keep only the low 8 bits, so 256 would become 0; every
        /// value used here lies within 0 to 255.
        /// </summary>
        static byte[] C(int r, int g, int b) { return new byte[] { (byte)r, (byte)g, (byte)b }; }

        /// <summary>
        /// The order added here is the order of All, reptiles first and then fantasy.
        /// </summary>
        static List<TfPalette> Build()
        {
            var list = new List<TfPalette>();

            // ---- Reptiles ----
            list.Add(Ramp("scale_iguana", "Iguana green", new byte[][]
            {
                C(14, 24, 10), C(44, 72, 26), C(92, 138, 52), C(150, 186, 86), C(214, 226, 156),
            }));
            list.Add(Ramp("scale_gila", "Gila black + coral", new byte[][]
            {
                C(8, 6, 6),    C(30, 20, 18), C(64, 38, 32), C(222, 112, 74), C(250, 186, 146),
            }));
            list.Add(Ramp("scale_gecko", "Leopard gecko yellow", new byte[][]
            {
                C(26, 20, 14), C(92, 70, 34), C(206, 170, 76), C(236, 206, 112), C(250, 238, 196),
            }));
            list.Add(Ramp("scale_python", "Python tan + brown", new byte[][]
            {
                C(20, 14, 10), C(70, 48, 28), C(152, 118, 70), C(198, 168, 112), C(232, 214, 168),
            }));
            list.Add(Ramp("scale_rattler", "Rattlesnake dust", new byte[][]
            {
                C(28, 22, 18), C(74, 60, 46), C(138, 120, 94), C(186, 170, 140), C(228, 220, 198),
            }));
            list.Add(Ramp("scale_croc", "Crocodile olive", new byte[][]
            {
                C(14, 16, 10), C(42, 46, 28), C(86, 90, 56), C(128, 126, 84), C(186, 176, 132),
            }));
            list.Add(Ramp("scale_ivory", "Belly ivory", new byte[][]
            {
                C(58, 50, 38), C(128, 116, 92), C(206, 194, 164), C(228, 220, 194), C(246, 242, 226),
            }));
            list.Add(Ramp("scale_chameleon", "Chameleon green", new byte[][]
            {
                C(10, 30, 20), C(30, 96, 58), C(70, 168, 92), C(150, 214, 110), C(232, 240, 160),
            }));
            list.Add(Ramp("scale_desert", "Bearded dragon sand", new byte[][]
            {
                C(36, 26, 16), C(98, 76, 50), C(172, 140, 96), C(212, 182, 132), C(240, 222, 180),
            }));
            list.Add(Ramp("scale_skink", "Skink gray-brown", new byte[][]
            {
                C(20, 18, 16), C(62, 54, 46), C(128, 116, 100), C(176, 166, 148), C(222, 216, 202),
            }));
            list.Add(Ramp("scale_tokay", "Tokay blue + orange", new byte[][]
            {
                C(16, 20, 30), C(50, 64, 84), C(104, 124, 148), C(212, 128, 70), C(240, 170, 96),
            }));
            list.Add(Ramp("scale_theropod", "Theropod olive", new byte[][]
            {
                C(18, 20, 12), C(52, 58, 40), C(104, 108, 66), C(160, 158, 98), C(214, 206, 150),
            }));
            list.Add(Ramp("scale_mudstone", "Mummy mudstone", new byte[][]
            {
                C(20, 16, 12), C(60, 48, 36), C(116, 96, 72), C(168, 146, 112), C(218, 202, 170),
            }));
            list.Add(Ramp("scale_fossil", "Fossil gray-green", new byte[][]
            {
                C(16, 18, 16), C(52, 58, 52), C(96, 104, 90), C(150, 140, 104), C(204, 176, 120),
            }));
            list.Add(Ramp("scale_gator", "Alligator black + rust", new byte[][]
            {
                C(8, 7, 6), C(30, 22, 16), C(62, 42, 28), C(140, 78, 34), C(214, 140, 70),
            }));
            list.Add(Ramp("scale_leather", "Black croc leather", new byte[][]
            {
                C(4, 4, 6), C(14, 14, 18), C(36, 36, 44), C(74, 74, 88), C(136, 136, 154),
            }));
            list.Add(Ramp("scale_patina", "Bronze patina (teal + orange)", new byte[][]
            {
                C(14, 14, 12), C(40, 70, 62), C(72, 118, 102), C(176, 104, 46), C(232, 214, 170),
            }));

            // ---- Fantasy ----
            list.Add(Ramp("scale_ruby", "Red dragon", new byte[][]
            {
                C(18, 4, 4), C(74, 12, 10), C(150, 30, 20), C(204, 86, 36), C(246, 196, 90),
            }));
            list.Add(Ramp("scale_frost", "Frost wyrm", new byte[][]
            {
                C(8, 14, 30), C(34, 60, 98), C(98, 146, 190), C(170, 206, 230), C(236, 248, 255),
            }));
            list.Add(Ramp("scale_emerald", "Emerald wyvern", new byte[][]
            {
                C(4, 18, 14), C(10, 60, 42), C(26, 120, 78), C(90, 190, 120), C(200, 240, 170),
            }));
            list.Add(Ramp("scale_obsidian", "Obsidian drake", new byte[][]
            {
                C(4, 4, 8), C(16, 14, 24), C(38, 32, 54), C(84, 62, 120), C(170, 140, 210),
            }));
            list.Add(Ramp("scale_gold", "Gold dragon", new byte[][]
            {
                C(30, 18, 4), C(98, 64, 14), C(176, 130, 40), C(226, 186, 80), C(255, 238, 168),
            }));
            list.Add(Ramp("scale_serpent", "Sea serpent teal", new byte[][]
            {
                C(4, 16, 20), C(14, 58, 66), C(34, 118, 120), C(96, 178, 164), C(196, 236, 214),
            }));
            list.Add(Ramp("scale_basilisk", "Basilisk venom", new byte[][]
            {
                C(14, 16, 6), C(48, 56, 18), C(104, 118, 34), C(176, 182, 60), C(232, 226, 120),
            }));
            list.Add(Ramp("scale_kaiju", "Kaiju charcoal", new byte[][]
            {
                C(6, 6, 6), C(26, 26, 28), C(62, 60, 60), C(104, 100, 96), C(166, 160, 150),
            }));

            return list;
        }
    }
}
