/*
 * Declares the rust factory's knobs and the five pages they sit on. Each knob's key string is what
 * RustContext.From and RustFactoryManager read back from LabSettings, so a key changed here must
 * change there too. Each knob's first argument names its page and must be one of the page
 * constants.
 */
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.RustFactory
{
    /// <summary>
    /// Stateless; both methods only build and return new lists.
    /// </summary>
    public static class RustKnobTable
    {
        /// <summary>
        /// PageModel's text matches the modelPage string the manager sets.
        /// </summary>
        public const string PageSurface = "Surface", PageRust = "Rust", PageStreaks = "Streaks",
            PageColor = "Color", PageModel = "Model";

        /// <summary>
        /// A new list on each call, listing the pages in the order given.
        /// </summary>
        public static List<string> Pages()
        {
            return new List<string> { PageSurface, PageRust, PageStreaks, PageColor, PageModel };
        }

        /// <summary>
        /// Builds a fresh list on each call, so callers may change it without touching other
        /// copies.
        /// </summary>
        public static List<LabKnob> Build()
        {
            // Choice values are numbers in text, read back by s.Int("scale"); the default "4"
            // therefore means a scale of 4 in RustContext.
            List<LabChoice> scales = new List<LabChoice>
            {
                new LabChoice("2", "Huge patches (2)"), new LabChoice("3", "Large (3)"),
                new LabChoice("4", "Medium (4)"), new LabChoice("6", "Small (6)"), new LabChoice("8", "Tiny (8)")
            };
            // These values become RustContext.streakSource, whose field default is also "rust".
            List<LabChoice> runFrom = new List<LabChoice>
            {
                new LabChoice("rust", "Rust patches"), new LabChoice("rivets", "Rivet row"), new LabChoice("seam", "Panel seam")
            };
            // Defaults trace into RustContext as follows: seed 7 gives 6852, coverage 0.45 gives
            // threshold 0.55, soft 0.3 gives an edge of 0.0536, chip 0.4 gives 0.088 only with
            // paint on, and tubSize 0.5 gives a pitch of 11.5 before rounding. Most ranges run 0
            // to 1 in steps of 0.01; age runs -1 to 1, normalStrength 0 to 3 and tileScale 0.02 to
            // 1. The streaks knob reuses the page name as its label.
            return new List<LabKnob>
            {
                LabKnob.Seed(PageSurface, 7),
                LabKnob.Pick(PageSurface, "base", "Metal", "steel", RustPalettes.Choices(RustPalettes.Metals), "The bare metal under the rust and the paint."),
                LabKnob.Range(PageSurface, "grain", "Metal grain", 0.5, 0, 1, 0.01, "Fine texture in the bare metal."),
                LabKnob.Toggle(PageSurface, "paint", "Paint", false, "A coat of paint over the metal. The rust breaks through it, with a chipped ring of bare metal round each patch."),
                LabKnob.Pick(PageSurface, "paintColor", "Paint colour", "olive", RustPalettes.Choices(RustPalettes.Paints), null),
                LabKnob.Range(PageSurface, "chip", "Chipping", 0.4, 0, 1, 0.01, "Width of the bare-metal ring between the paint and the rust."),
                LabKnob.Range(PageSurface, "fade", "Paint fade", 0.2, 0, 1, 0.01, "Sun chalking: lighter, rougher paint."),

                LabKnob.Range(PageRust, "coverage", "Coverage", 0.45, 0, 1, 0.01, "How much of the surface has rusted."),
                LabKnob.Pick(PageRust, "scale", "Patch size", "4", scales, "Rust patches across one tile."),
                LabKnob.Range(PageRust, "warp", "Patch warp", 0.4, 0, 1, 0.01, "Bends the patch outlines so they are not round blobs."),
                LabKnob.Range(PageRust, "soft", "Edge soft", 0.3, 0, 1, 0.01, "Hard rust edges .. soft fading ones."),
                LabKnob.Range(PageRust, "crust", "Crust", 0.4, 0, 1, 0.01, "Bumpy rust surface."),
                LabKnob.Range(PageRust, "haze", "Flash haze", 0.2, 0, 1, 0.01, "Thin orange speckle over everything."),
                LabKnob.Range(PageRust, "pits", "Pitting", 0.0, 0, 1, 0.01, "Small holes eaten into the metal, each with an orange ring."),
                LabKnob.Range(PageRust, "pitSize", "Pit size", 0.4, 0, 1, 0.01, null),
                LabKnob.Range(PageRust, "flakes", "Flaking scale", 0.0, 0, 1, 0.01, "Rust breaks into plates; some curl up, some fall off."),
                LabKnob.Range(PageRust, "flakeSize", "Flake size", 0.4, 0, 1, 0.01, null),
                LabKnob.Range(PageRust, "lift", "Flake lift", 0.5, 0, 1, 0.01, "How far the curled plates stand up."),
                LabKnob.Range(PageRust, "blisters", "Blisters", 0.0, 0, 1, 0.01, "Paint bubbles ahead of the rust front (needs Paint on)."),
                LabKnob.Range(PageRust, "blisterSize", "Blister size", 0.4, 0, 1, 0.01, null),
                LabKnob.Range(PageRust, "tubercles", "Tubercles", 0.0, 0, 1, 0.01, "Lumpy nodules, like inside an old pipe."),
                LabKnob.Range(PageRust, "tubSize", "Tubercle size", 0.5, 0, 1, 0.01, null),

                LabKnob.Range(PageStreaks, "streaks", PageStreaks, 0.0, 0, 1, 0.01, "Rust running down from its sources. The bottom of the tile is down."),
                LabKnob.Pick(PageStreaks, "streakSource", "Run from", "rust", runFrom, "Where the runs start: the rust patches, a row of rivets, or a panel seam."),
                LabKnob.Range(PageStreaks, "streakLength", "Length", 0.4, 0, 1, 0.01, null),
                LabKnob.Range(PageStreaks, "streakFine", "Fineness", 0.5, 0, 1, 0.01, "Few wide runs .. many thin ones."),
                LabKnob.Range(PageStreaks, "streakWobble", "Wobble", 0.3, 0, 1, 0.01, null),

                LabKnob.Palette(PageColor, "palette", "Oxide", "iron", RustPalettes.Choices(RustPalettes.Rust), "The rust's colours, fresh to old."),
                LabKnob.Range(PageColor, "age", "Age", 0.0, -1, 1, 0.01, "Left: fresh orange. Right: old dark brown."),
                LabKnob.Range(PageColor, "variation", "Variation", 0.5, 0, 1, 0.01, "Mottling inside the rust."),
                LabKnob.Range(PageColor, "normalStrength", "Normal strength", 1.0, 0, 3, 0.01, "Steepness of the normal map."),

                LabKnob.Toggle(PageModel, "onSurface", "Break through the surface", true, "On the model, the rust eats through what is already painted there (color, normal, height, rough, metal) instead of covering it. With Paint on, the model's surface is the paint; with Paint off, it is the metal."),
                LabKnob.Range(PageModel, "tileScale", "Tile scale", 0.25, 0.02, 1.0, 0.01, "How much of the model one tile of rust covers. Smaller = finer rust on the model."),
            };
        }
    }
}
