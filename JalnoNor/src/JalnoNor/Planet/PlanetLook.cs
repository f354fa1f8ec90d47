/*
 * Holds the ground, crater and atmosphere settings of each planet preset as plain data, and a
 * fixed table of six presets built once when PlanetLooks is first used. Each preset starts from
 * PlanetLook's field defaults and overrides only the fields named in its initializer. Lookups go
 * through Clamp, so any index, even a stale saved one, reads the first or last preset instead of
 * throwing.
 */
using UnityEngine;

namespace JalnoNor.Planet
{
    /// <summary>
    /// One look: the ground palette plus the crater census and the surface mottling, a per-planet preset over the one technique.
    /// </summary>
    public class PlanetLook
    {
        public string name = "";
        public string tip = "";
        public Color ground = new Color(0.3f, 0.3f, 0.3f, 1f);
        public Color basin = new Color(0.12f, 0.12f, 0.12f, 1f);
        /// <summary>
        /// Zero by default, and the Asteroid preset leaves it unset, so the Asteroid keeps zero.
        /// </summary>
        public float basins;
        public float mottle = 0.2f;
        public float speckle = 0.06f;
        public float lumpy = 0.01f;
        public float lumpScale = 1.3f;
        public float hills = 0.006f;
        public float hillScale = 6f;
        public float basinDepth = 0.006f;
        public int craters = 1200;
        public float minR = 0.012f, maxR = 0.3f, slope = 1.6f;     // slope < 2, so the census power law has a finite total area
        public int heroes = 2;
        public float rayChance = 0.2f;
        public float relief = 0.5f;
        /// <summary>
        /// No preset sets ageMin, so every preset keeps the lower age bound of zero.
        /// </summary>
        public float ageMin, ageMax = 0.9f, morphR = 0.08f;
        /// <summary>
        /// Zero by default; among the presets only Mars sets it, and it sets atmosphere too.
        /// </summary>
        public float rampart;
        public float terraceAmount = 0.35f;
        public float atmosphere;
        public Color airDay = new Color(0.3f, 0.55f, 1f, 1f);
        public Color airSunset = new Color(1f, 0.45f, 0.18f, 1f);

        /// <summary>
        /// Every field is a string, Color, float or int, so this shallow clone can be edited
        /// without changing the shared table entry.
        /// </summary>
        public PlanetLook Copy() { return (PlanetLook)MemberwiseClone(); }
    }

    /// <summary>
    /// The presets: Moon (the stock look), Mercury (dark, brownish, the densest rays), Mars (the rust-brown planet with the dark lowlands and rampart craters), two small bodies (a dark Planetoid and a lumpy dark Asteroid), and an ice moon (bright smooth ice with tan stained patches and few soft, bright-rayed craters).
    /// </summary>
    public static class PlanetLooks
    {
        /// <summary>
        /// These indices must match the order of the array Make returns; DwarfPlanet is the preset
        /// named "Planetoid".
        /// </summary>
        public const int Moon = 0, Mercury = 1, Mars = 2, DwarfPlanet = 3, Asteroid = 4, IceMoon = 5;

        public static readonly PlanetLook[] All = Make();

        /// <summary>
        /// Six presets; NextLook wraps with (look + 1) % Count, so index 5 goes back to 0.
        /// </summary>
        public static int Count { get { return All.Length; } }

        /// <summary>
        /// Out-of-range indices snap to the ends: -2 gives 0 and 9 gives 5.
        /// </summary>
        public static int Clamp(int i) { return Mathf.Clamp(i, 0, All.Length - 1); }
        public static PlanetLook Get(int i) { return All[Clamp(i)]; }

        static PlanetLook[] Make()
        {
            var moon = new PlanetLook
            {
                name = "Moon", tip = "Gray highlands, dark smooth maria, lots of craters and a couple of fresh rayed ones.",
                ground = new Color(0.30f, 0.30f, 0.29f, 1f), basin = new Color(0.10f, 0.10f, 0.105f, 1f),
                basins = 0.32f, craters = 1800, maxR = 0.32f, heroes = 2, rayChance = 0.15f
            };
            var mercury = new PlanetLook
            {
                name = "Mercury", tip = "Darker, browner, crater on crater with no maria and many rays.",
                ground = new Color(0.22f, 0.205f, 0.19f, 1f), basin = new Color(0.16f, 0.15f, 0.14f, 1f),
                basins = 0.12f, craters = 2400, heroes = 3, rayChance = 0.3f, relief = 0.45f
            };
            // Mars swaps the default sky: its daytime air is tan-orange and its sunset is blue,
            // the reverse of the defaults.
            var mars = new PlanetLook
            {
                name = "Mars", tip = "Rust dust, dark lowlands, fewer craters with splash (rampart) blankets.",
                ground = new Color(0.42f, 0.19f, 0.09f, 1f), basin = new Color(0.20f, 0.10f, 0.06f, 1f),
                basins = 0.35f, basinDepth = 0.012f, hills = 0.012f,
                craters = 700, heroes = 1, rayChance = 0f, rampart = 0.6f, relief = 0.4f, mottle = 0.3f,
                atmosphere = 0.7f, airDay = new Color(0.85f, 0.55f, 0.35f, 1f), airSunset = new Color(0.35f, 0.55f, 1f, 1f)
            };
            var dwarf = new PlanetLook
            {
                name = "Planetoid", tip = "A small, dark, heavily cratered world like Ceres - the look of the Orin Halvard tutorial.",
                ground = new Color(0.17f, 0.165f, 0.16f, 1f), basin = new Color(0.13f, 0.125f, 0.12f, 1f),
                basins = 0.10f, lumpy = 0.025f, craters = 1500, maxR = 0.38f, heroes = 1, rayChance = 0.08f, relief = 0.6f
            };
            // Its lumpy value of 0.28 is far above the default 0.01, and morphR is raised from
            // 0.08 to 0.5.
            var asteroid = new PlanetLook
            {
                name = "Asteroid", tip = "A lumpy potato of rock, craters all over it.",
                ground = new Color(0.25f, 0.22f, 0.19f, 1f), basin = new Color(0.20f, 0.18f, 0.16f, 1f),
                lumpy = 0.28f, lumpScale = 1.1f, hills = 0.015f, craters = 600, maxR = 0.45f,
                heroes = 1, rayChance = 0f, relief = 0.6f, morphR = 0.5f
            };
            var ice = new PlanetLook
            {
                name = "Ice Moon", tip = "Bright ice with tan stained patches, few soft craters and bright rays.",
                ground = new Color(0.68f, 0.70f, 0.74f, 1f), basin = new Color(0.46f, 0.38f, 0.30f, 1f),
                basins = 0.25f, basinDepth = 0.002f, craters = 280, heroes = 2, rayChance = 0.4f,
                relief = 0.25f, ageMax = 0.95f, mottle = 0.12f
            };
            // Reordering this array changes which preset each index constant and each saved look
            // index refers to.
            return new[] { moon, mercury, mars, dwarf, asteroid, ice };
        }
    }
}
