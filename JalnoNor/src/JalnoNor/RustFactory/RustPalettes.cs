// The project's colour tables for the rust factory: oxide ramps, bare metals and paints.
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.RustFactory
{
    /// <summary>
    /// The tables are keyed by short ids. The same key, such as "iron" or "red", can appear in more
    /// than one table, so a key only has meaning together with its table. Rust ramps have four
    /// colour stops; metal and paint ramps have two.
    /// </summary>
    public static class RustPalettes
    {
        /// <summary>
        /// Packs three floats as an RGB triple for the RustRamp constructors.
        /// </summary>
        private static float[] C(float r, float g, float b) { return new[] { r, g, b }; }

        /// <summary>Oxide ramps, fresh flash rust first, old crust last.</summary>
        public static readonly List<RustRamp> Rust = new List<RustRamp>
        {
            new RustRamp("iron", "Iron oxide", C(0.78f, 0.45f, 0.2f), C(0.6f, 0.3f, 0.12f), C(0.4f, 0.2f, 0.1f), C(0.22f, 0.12f, 0.07f)),
            new RustRamp("red", "Red oxide", C(0.72f, 0.3f, 0.18f), C(0.55f, 0.2f, 0.12f), C(0.36f, 0.13f, 0.09f), C(0.2f, 0.08f, 0.06f)),
            new RustRamp("ochre", "Yellow ochre", C(0.85f, 0.62f, 0.3f), C(0.7f, 0.47f, 0.2f), C(0.5f, 0.32f, 0.14f), C(0.3f, 0.2f, 0.1f)),
            new RustRamp("dark", "Dark scale", C(0.45f, 0.3f, 0.2f), C(0.3f, 0.2f, 0.14f), C(0.18f, 0.13f, 0.1f), C(0.09f, 0.07f, 0.06f)),
            new RustRamp("verdigris", "Verdigris", C(0.45f, 0.7f, 0.6f), C(0.3f, 0.58f, 0.48f), C(0.2f, 0.42f, 0.35f), C(0.12f, 0.25f, 0.2f))
        };

        /// <summary>Bare metal, light to dark.</summary>
        public static readonly List<RustRamp> Metals = new List<RustRamp>
        {
            new RustRamp("steel", "Steel", C(0.62f, 0.63f, 0.65f), C(0.45f, 0.46f, 0.48f)),
            new RustRamp("iron", "Cast iron", C(0.42f, 0.41f, 0.4f), C(0.28f, 0.27f, 0.27f)),
            new RustRamp("copper", "Copper", C(0.85f, 0.55f, 0.4f), C(0.6f, 0.35f, 0.24f)),
            new RustRamp("brass", "Brass", C(0.85f, 0.72f, 0.42f), C(0.6f, 0.5f, 0.28f)),
            new RustRamp("aluminium", "Aluminium", C(0.8f, 0.81f, 0.83f), C(0.62f, 0.63f, 0.66f))
        };

        /// <summary>Paint colours, fresh to faded.</summary>
        public static readonly List<RustRamp> Paints = new List<RustRamp>
        {
            new RustRamp("olive", "Olive drab", C(0.33f, 0.35f, 0.2f), C(0.46f, 0.47f, 0.34f)),
            new RustRamp("navy", "Navy blue", C(0.12f, 0.17f, 0.3f), C(0.3f, 0.35f, 0.45f)),
            new RustRamp("red", "Signal red", C(0.62f, 0.1f, 0.08f), C(0.7f, 0.38f, 0.33f)),
            new RustRamp("yellow", "Safety yellow", C(0.9f, 0.72f, 0.1f), C(0.85f, 0.78f, 0.5f)),
            new RustRamp("green", "Machine green", C(0.2f, 0.42f, 0.3f), C(0.42f, 0.55f, 0.47f)),
            new RustRamp("grey", "Battleship grey", C(0.45f, 0.47f, 0.49f), C(0.6f, 0.61f, 0.62f)),
            new RustRamp("white", "White", C(0.9f, 0.9f, 0.88f), C(0.8f, 0.78f, 0.72f)),
            new RustRamp("black", "Black", C(0.07f, 0.07f, 0.08f), C(0.25f, 0.25f, 0.26f))
        };

        /// <summary>The ramp with <paramref name="key"/> (ignoring case), else the table's first.</summary>
        public static RustRamp Find(List<RustRamp> table, string key)
        {
            // A linear scan with an ordinal, case-insensitive match; if two entries share a key,
            // the first one wins.
            for (int i = 0; i < table.Count; i++)
            {
                if (string.Equals(table[i].key, key, System.StringComparison.OrdinalIgnoreCase)) return table[i];
            }
            // Any key that matches no entry, null included, gives the first entry, so a bad
            // setting still renders; an empty table throws here.
            return table[0];
        }

        /// <summary>
        /// Builds choices in table order from key and display name, so Find's fallback is always
        /// the first choice listed.
        /// </summary>
        public static List<LabChoice> Choices(List<RustRamp> table)
        {
            List<LabChoice> list = new List<LabChoice>(table.Count);
            for (int i = 0; i < table.Count; i++) list.Add(new LabChoice(table[i].key, table[i].name));
            return list;
        }
    }
}
