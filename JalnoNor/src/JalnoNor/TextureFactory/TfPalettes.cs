/*
 * Builds a fixed, named list of colour palettes once, when the class initialises, and looks
 * palettes up by id. Each palette is a list of stops that map a tone coordinate to an RGB colour.
 * Camo, Flat and Ramp place those stops in three different ways. Camo pins stops to the four fixed
 * camo tone values. Flat spreads stops evenly between the darkest and lightest of those values.
 * Ramp spreads stops across the whole 0..1 range. Find and IndexOf scan All in order and fall back
 * to the first entry, the grayscale palette "none", when an id is unknown.
 */
using UnityEngine;

// Palettes for Texture Factory recoloring.
//
// A stop list maps a tone coordinate t in [0,1] — dark → light — to a
// colour.
//
// Colour literals in this file arrive as ints; they are cast to byte.

namespace JalnoNor.TextureFactory
{
    public static class TfPalettes
    {
        // -- SWATCHES ---------------------------------------------------------
        // Authored dark → light matching the four-tone sheet exactly, so a
        // gray-coded camo field recolors into a named pattern and a
        // gray-coded pelt into that pelt's color.
        private static readonly float[] CamoT = { 0.15f, 0.36f, 0.58f, 0.8f };

        /// <summary>
        /// Stop i takes CamoT[i]. darkToLight therefore needs four or fewer colours, or the CamoT
        /// index goes out of range; every call below passes exactly four.
        /// </summary>
        private static TfPalette Camo(string id, string label, byte[][] darkToLight)
        {
            // The third constructor argument is true for Camo and Flat palettes and false for Ramp
            // and grayscale.
            var p = new TfPalette(id, label, true);
            for (int i = 0; i < darkToLight.Length; i++)
                p.stops.Add(new TfPaletteStop(CamoT[i],
                    darkToLight[i][0], darkToLight[i][1], darkToLight[i][2]));
            return p;
        }

        // Hard-band palettes: one colour per tone band, the stops spread
        // evenly between the darkest and lightest camo tone coordinates.
        private static TfPalette Flat(string id, string label, byte[][] darkToLight)
        {
            // Anchor straight onto the field's shared thresholds.
            int last = darkToLight.Length - 1;
            // lo and hi are 0.15 and 0.8, the darkest and lightest camo tone coordinates.
            float lo = CamoT[0],
                hi = CamoT[CamoT.Length - 1];
            var p = new TfPalette(id, label, true);
            for (int i = 0; i < darkToLight.Length; i++)
            {
                // Two colours land at 0.15 and 0.8, and three colours at 0.15, 0.475 and 0.8. The
                // last == 0 branch places a single colour at lo instead of dividing by zero.
                float t = last == 0 ? lo : lo + (hi - lo) * (i / (float)last);
                p.stops.Add(new TfPaletteStop(t,
                    darkToLight[i][0], darkToLight[i][1], darkToLight[i][2]));
            }
            return p;
        }

        // Continuous gradient: stops spread EVENLY across the whole 0..1 tone
        // range.
        private static TfPalette Ramp(string id, string label, byte[][] darkToLight)
        {
            // Stop i sits at i/last, so five colours land at 0, 0.25, 0.5, 0.75 and 1, and two
            // colours at 0 and 1.
            int last = darkToLight.Length - 1;
            var p = new TfPalette(id, label, false);
            for (int i = 0; i < darkToLight.Length; i++)
                p.stops.Add(new TfPaletteStop(i / (float)last,
                    darkToLight[i][0], darkToLight[i][1], darkToLight[i][2]));
            return p;
        }

        /// <summary>
        /// The builders read these three bytes as [0] red, [1] green and [2] blue. All literals in
        /// this file lie within 0..255.
        /// </summary>
        private static byte[] C(int r, int g, int b) { return new byte[] { (byte)r, (byte)g, (byte)b }; }

        /// <summary>
        /// List order matters: the grayscale entry must stay first, because Find and IndexOf fall
        /// back to index 0.
        /// </summary>
        private static System.Collections.Generic.List<TfPalette> Build()
        {
            var all = new System.Collections.Generic.List<TfPalette>();

            // --- Neutral ---------------------------------------------------
            var gray = new TfPalette("none", "Grayscale", false);
            // Plain black-to-white ramp across the full tone range.
            gray.stops.Add(new TfPaletteStop(0f, 0, 0, 0));
            gray.stops.Add(new TfPaletteStop(1f, 255, 255, 255));
            all.Add(gray);

            // --- Battle dress ----------------------------------------------
            all.Add(Camo("woodland", "Woodland", new[] {
                C(38, 38, 32), C(60, 74, 48), C(104, 106, 70), C(150, 142, 110) }));
            all.Add(Camo("marpat_woodland", "MARPAT woodland", new[] {
                C(44, 46, 40), C(78, 92, 64), C(118, 120, 84), C(166, 160, 124) }));
            all.Add(Camo("arid", "Arid / desert", new[] {
                C(96, 78, 58), C(140, 116, 82), C(178, 156, 118), C(214, 198, 162) }));
            all.Add(Camo("urban", "Urban", new[] {
                C(34, 36, 38), C(78, 82, 86), C(132, 136, 140), C(196, 198, 200) }));
            all.Add(Camo("winter", "Winter", new[] {
                C(72, 78, 88), C(126, 134, 144), C(190, 196, 204), C(238, 242, 246) }));
            all.Add(Camo("flecktarn", "Flecktarn", new[] {
                C(30, 32, 28), C(74, 62, 46), C(92, 108, 66), C(148, 148, 116) }));
            all.Add(Camo("navy", "Navy / blue", new[] {
                C(26, 36, 52), C(46, 66, 92), C(84, 110, 138), C(140, 164, 186) }));

            // --- Hi-vis ----------------------------------------------------
            all.Add(Flat("blaze", "Blaze orange", new[] {
                C(32, 26, 22), C(84, 60, 40), C(206, 78, 16), C(232, 168, 92) }));
            // Two-colour Flat: stops at 0.15 and 0.8.
            all.Add(Flat("hazard", "Hazard", new[] {
                C(24, 22, 20), C(232, 108, 16) }));
            all.Add(Flat("caution", "Caution", new[] {
                C(26, 24, 18), C(242, 196, 20) }));
            // Three-colour Flat: stops at 0.15, 0.475 and 0.8.
            all.Add(Flat("radiation", "Radiation", new[] {
                C(24, 24, 22), C(122, 106, 16), C(246, 214, 32) }));
            all.Add(Flat("rescue", "Rescue", new[] {
                C(26, 30, 36), C(214, 56, 40), C(246, 240, 230) }));

            // --- Fire & heat -----------------------------------------------
            all.Add(Ramp("fire", "Fire", new[] {
                C(14, 10, 10), C(122, 22, 12), C(214, 84, 16), C(250, 196, 86), C(255, 246, 214) }));
            // Four-colour Ramp: stops at 0, 1/3, 2/3 and 1.
            all.Add(Ramp("ember", "Embers", new[] {
                C(18, 14, 14), C(68, 24, 16), C(168, 54, 18), C(238, 132, 44) }));
            all.Add(Ramp("lava", "Lava", new[] {
                C(22, 18, 18), C(58, 30, 26), C(190, 46, 18), C(252, 160, 38) }));
            all.Add(Ramp("sunset", "Sunset", new[] {
                C(34, 22, 52), C(130, 44, 86), C(216, 92, 62), C(248, 178, 92), C(254, 232, 176) }));
            all.Add(Ramp("copper", "Hot copper", new[] {
                C(30, 16, 12), C(126, 60, 30), C(204, 120, 62), C(244, 196, 150) }));

            // --- Earth & mineral -------------------------------------------
            all.Add(Ramp("sepia", "Sepia", new[] { C(38, 28, 20), C(214, 196, 168) }));
            // Three-colour Ramp: stops at 0, 0.5 and 1.
            all.Add(Ramp("rust", "Rust", new[] {
                C(36, 20, 14), C(150, 74, 40), C(226, 178, 132) }));
            all.Add(Ramp("moss", "Moss", new[] {
                C(20, 30, 22), C(70, 96, 62), C(186, 196, 158) }));
            all.Add(Ramp("ice", "Ice", new[] {
                C(18, 30, 44), C(90, 130, 164), C(226, 240, 248) }));

            // --- Hides & coats ---------------------------------------------
            // One tone ramp per nameable coat.
            all.Add(Ramp("hide_deer", "Deer hide", new[] {
                C(58, 38, 24), C(124, 78, 46), C(176, 120, 74), C(214, 176, 132) }));
            all.Add(Ramp("hide_fawn", "Fawn", new[] {
                C(72, 46, 28), C(146, 96, 56), C(196, 146, 98), C(238, 214, 182) }));
            all.Add(Ramp("hide_sable", "Sable / dark brown", new[] {
                C(22, 16, 12), C(62, 42, 28), C(108, 74, 46), C(158, 122, 86) }));
            all.Add(Ramp("hide_leopard", "Leopard / big cat", new[] {
                C(28, 22, 14), C(128, 90, 40), C(198, 154, 82), C(238, 212, 158) }));
            all.Add(Ramp("hide_holstein", "Holstein / pinto", new[] {
                C(26, 24, 22), C(64, 60, 56), C(206, 202, 196), C(246, 244, 240) }));
            all.Add(Ramp("hide_grey", "Gray / wolf", new[] {
                C(34, 34, 36), C(86, 84, 84), C(140, 136, 130), C(206, 202, 194) }));
            all.Add(Ramp("hide_tan", "Tan coat", new[] {
                C(60, 40, 20), C(140, 104, 58), C(190, 150, 96), C(226, 196, 146) }));
            all.Add(Ramp("hide_chital", "Chital / axis deer", new[] {
                C(44, 22, 10), C(138, 62, 22), C(196, 108, 48), C(250, 244, 236) }));
            all.Add(Ramp("hide_agouti", "Agouti / gray-brown deer", new[] {
                C(50, 40, 32), C(122, 100, 80), C(176, 156, 134), C(228, 218, 204) }));
            // The id "fawn" is distinct from "hide_fawn". It is this entry that the fur
            // generator's defaultPalette names.
            all.Add(Ramp("fawn", "Fawn fur", new[] {
                C(30, 20, 14), C(104, 66, 36), C(178, 134, 86), C(232, 208, 170) }));
            all.Add(Ramp("sable", "Sable fur", new[] {
                C(16, 12, 10), C(64, 42, 28), C(140, 98, 58), C(204, 168, 118) }));
            all.Add(Ramp("silver", "Silver fur", new[] {
                C(22, 22, 24), C(88, 88, 92), C(170, 170, 172), C(236, 236, 234) }));

            return all;
        }

        /// <summary>
        /// Built once by the static initializer; Find and IndexOf both scan this list.
        /// </summary>
        public static readonly System.Collections.Generic.List<TfPalette> All = Build();

        /// <summary>
        /// Linear scan that returns the first match. TfStyleSettings.Load compares Find(pal).id
        /// with pal to spot a stored id that no longer exists.
        /// </summary>
        public static TfPalette Find(string id)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i].id == id)
                    return All[i];
            return All[0];
        }

        /// <summary>Index of a palette by id, 0 when absent.</summary>
        public static int IndexOf(string id)
        {
            // The absent case returns 0, which is also the index of "none", so an unknown id and
            // grayscale cannot be told apart.
            for (int i = 0; i < All.Count; i++)
                if (All[i].id == id)
                    return i;
            return 0;
        }
    }
}
