/*
 * OrnamentStyle describes one body shape, and OrnamentStyles builds a fixed table of ten styles on
 * first use and hands them out by index. Every public member calls Ensure first, so no caller sees
 * the table before it exists. Out-of-range indices are clamped to the first or last entry instead
 * of failing. The index constants must match the order of the table's entries.
 */
namespace JalnoNor.Ornament
{
    // One ornament body: a 2-D silhouette, swept around the vertical axis, pole to pole. outline picks
    // the silhouette curve; lobes, sides and twistTurns vary it around the circumference; flatten
    // squashes it front to back.
    public class OrnamentStyle
    {
        public string name = "";
        public string tip = "";
        /// <summary>
        /// A curve number, not a style index: the first six styles pass their own index, Medallion
        /// and Ribbed pass Ball's 0, and Lantern and Icicle pass 6 and 7.
        /// </summary>
        public int outline;
        public float flatten = 1f;
        public int lobes = 0;
        public float lobeDepth = 0f;
        public int sides = 0;
        public float twistTurns = 0f;

        public OrnamentStyle(string name, int outline, string tip)
        {
            this.name = name;
            this.outline = outline;
            this.tip = tip;
        }
    }

    public static class OrnamentStyles
    {
        // Style indices.
        public const int Ball = 0;
        public const int Teardrop = 1;
        public const int Finial = 2;
        public const int Onion = 3;
        public const int Bell = 4;
        public const int Egg = 5;
        public const int Medallion = 6;
        public const int Ribbed = 7;
        public const int Lantern = 8;
        /// <summary>
        /// Icicle is the last entry, so Clamp maps any index above 9 to it.
        /// </summary>
        public const int Icicle = 9;

        /// <summary>
        /// Stays null until the first call to Ensure.
        /// </summary>
        private static OrnamentStyle[] table;

        private static void Ensure()
        {
            // The table is built only once; later calls return at once.
            if (table != null) return;
            OrnamentStyle medallion = new OrnamentStyle("Medallion", Ball, "A ball pressed flat front to back, like a thick coin. The widest, least curved face of all: the best one for a portrait.");
            medallion.flatten = 0.45f;
            OrnamentStyle ribbed = new OrnamentStyle("Ribbed Ball", Ball, "A ball with twelve soft ribs running top to bottom, like a melon.");
            ribbed.lobes = 12; ribbed.lobeDepth = 0.06f;
            OrnamentStyle lantern = new OrnamentStyle("Lantern", 6, "Six flat sides, wide in the middle and pointed below: a cut-gem lantern.");
            lantern.sides = 6;
            OrnamentStyle icicle = new OrnamentStyle("Icicle", 7, "A long thin spike with five twisting ribs, like a glass icicle.");
            icicle.lobes = 5; icicle.lobeDepth = 0.16f; icicle.twistTurns = 1.5f;
            // The position in this array is the style index, so inserting or reordering entries
            // shifts every constant above and every style number saved in settings.
            table = new OrnamentStyle[]
            {
                new OrnamentStyle("Ball", Ball, "The classic round glass ball."),
                new OrnamentStyle("Teardrop", Teardrop, "Round below, drawn up into a long neck: a hanging drop."),
                new OrnamentStyle("Finial", Finial, "A ball on top with a long point below, the old tree-top shape hung upside down."),
                new OrnamentStyle("Onion", Onion, "Wide and low with a little point underneath, like an onion dome."),
                new OrnamentStyle("Bell", Bell, "A bell with a flared lip. (The lip folds back on itself, so it is the one style a Light Shell suits least.)"),
                new OrnamentStyle("Egg", Egg, "Taller than wide, fuller at the bottom."),
                medallion,
                ribbed,
                lantern,
                icicle
            };
        }

        public static int Count { get { Ensure(); return table.Length; } }

        /// <summary>
        /// -3 gives 0, 10 gives 9 and 4 stays 4.
        /// </summary>
        public static int Clamp(int i) { Ensure(); return i < 0 ? 0 : (i >= table.Length ? table.Length - 1 : i); }

        public static OrnamentStyle Get(int i)
        {
            Ensure();
            // Because the index is clamped first, this never reads outside the table.
            return table[Clamp(i)];
        }
    }
}
