// The project's base colours an ornament starts in, by index (stored in OrnamentSettings.baseColor).
using UnityEngine;

namespace JalnoNor.Ornament
{
    /// <summary>
    /// Names, Tips, Colors and Metallic are parallel arrays: one index picks a colour's name,
    /// tooltip, RGBA value and metal amount, so all four must keep the same length and order.
    /// </summary>
    public static class OrnamentColors
    {
        public static readonly string[] Names = { "White", "Red", "Green", "Blue", "Gold", "Silver", "Black", "Clear" };

        public static readonly string[] Tips =
        {
            "Plain white: the brightest base for painting on.",
            "Classic glossy red.",
            "Deep pine green.",
            "Midnight blue.",
            "Warm metallic gold.",
            "Cool metallic silver.",
            "Gloss black, for bright paint to pop against.",
            "Clear glass look: a pale, see-through tint."
        };

        /// <summary>
        /// Every entry is opaque except the last, whose alpha of 0.35 gives the see-through tint.
        /// </summary>
        public static readonly Color[] Colors =
        {
            new Color(0.95f, 0.95f, 0.93f, 1f),
            new Color(0.72f, 0.06f, 0.08f, 1f),
            new Color(0.05f, 0.36f, 0.16f, 1f),
            new Color(0.07f, 0.13f, 0.42f, 1f),
            new Color(0.83f, 0.66f, 0.24f, 1f),
            new Color(0.77f, 0.78f, 0.8f, 1f),
            new Color(0.04f, 0.04f, 0.05f, 1f),
            new Color(0.88f, 0.93f, 0.95f, 0.35f)
        };

        /// <summary>Metallic amount for each colour (gold and silver are metal).</summary>
        public static readonly float[] Metallic = { 0f, 0f, 0f, 0f, 1f, 1f, 0f, 0f };

        public static int Count { get { return Names.Length; } }

        /// <summary>
        /// Pins an index into the valid range using Names' length: -3 gives 0 and 12 gives 7, so a
        /// stale stored index still yields a colour.
        /// </summary>
        public static int Clamp(int i)
        {
            return i < 0 ? 0 : (i >= Names.Length ? Names.Length - 1 : i);
        }

        public static Color Get(int i)
        {
            return Colors[Clamp(i)];
        }
    }
}
