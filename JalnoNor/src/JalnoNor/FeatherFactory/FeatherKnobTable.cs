/*
 * Declares Feather Factory's controls as data: five page names and a flat list of knobs, each
 * bound to a settings key, a label, a default, and either choices or a range. The keys are the
 * strings other code looks up, such as FeatherContext.From and FeatherLattice.Build reading
 * "length", "size" or "barbs", so a key renamed here has to be renamed there too. Choice lists for
 * type, palette and markings come from FeatherStyles, FeatherPalettes and FeatherMarkings.
 */
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// Feather Factory's controls. "Type" picks which of six feathers to paint: body contour
    /// feather, wing covert, flight feather, hackle, loose plume or fluffy contour down.
    /// </summary>
    public static class FeatherKnobTable
    {
        public const string PageFeathers = "Feathers";
        public const string PageVane = "Vane";
        public const string PageColor = "Color";
        public const string PageFinish = "Finish";
        /// <summary>
        /// Matches the "Model" string the manager sets as its model page; tileScale is the only
        /// knob filed under it.
        /// </summary>
        public const string PageModel = "Model";

        public static List<string> Pages()
        {
            // Build files every knob under one of these five names.
            return new List<string> { PageFeathers, PageVane, PageColor, PageFinish, PageModel };
        }

        public static List<LabKnob> Build()
        {
            // Size values are the lattice's column count, read with s.Int. Rows are that count or
            // one more to keep them even, so every value listed here, all of them even, gives a
            // square grid; for example "12" gives 12 by 12 feathers.
            var sizes = new List<LabChoice> {
                new LabChoice("4", "Huge (4)"), new LabChoice("6", "Large (6)"), new LabChoice("8", "Medium (8)"),
                new LabChoice("12", "Small (12)"), new LabChoice("16", "Tiny (16)"), new LabChoice("24", "Fine (24)")
            };
            // Stored as text and copied unchanged into FeatherContext.kPoint.
            var points = new List<LabChoice> {
                new LabChoice("down", "Down"), new LabChoice("up", "Up"),
                new LabChoice("left", "Left"), new LabChoice("right", "Right")
            };
            // In each Range row the numbers run default, low end, high end, step, and every
            // default lies between its bounds. Several are rescaled downstream. barbAngle 0 to 1
            // becomes a barb angle of 0.2 to 1.1 radians. barbs 0 to 1 becomes 18 to 108 barbs
            // before the style's factor, so the default 0.35 gives 49.5. edgeSoft becomes 0.015 to
            // 0.175, and shadow is floored at 0.05 for the shadow width. Length counts rows: at
            // 2.2 a feather spans 2.2 row heights times the style's length factor.
            return new List<LabKnob> {
                LabKnob.Seed(PageFeathers, 1),
                LabKnob.Pick(PageFeathers, "type", "Type", "contour", FeatherStyles.Choices(),
                    "The kind of feather: body contour, wing covert, flight, hackle, loose plume, or fluffy down."),
                LabKnob.Pick(PageFeathers, "size", "Size", "8", sizes,
                    "Feathers across one tile."),
                LabKnob.Pick(PageFeathers, "point", "Point", "down", points,
                    "Which way the tips point."),
                LabKnob.Range(PageFeathers, "length", "Length", 2.2, 1.1, 4.5, 0.05,
                    "Feather length in rows; more = deeper overlap."),
                LabKnob.Range(PageFeathers, "width", "Width", 1.3, 0.6, 2.4, 0.05),
                LabKnob.Range(PageFeathers, "curve", "Curve", 0.25, 0, 1, 0.01),
                LabKnob.Range(PageFeathers, "irregular", "Irregular", 0.35, 0, 1, 0.01,
                    "0 = a perfect lattice; higher = feathers wander, vary in size and twist."),
                LabKnob.Range(PageFeathers, "wave", "Wave", 0, 0, 1, 0.01),

                LabKnob.Range(PageVane, "barbs", "Barb count", 0.35, 0, 1, 0.01),
                LabKnob.Range(PageVane, "barbAngle", "Barb angle", 0.45, 0, 1, 0.01,
                    "Low = barbs lie along the shaft."),
                LabKnob.Range(PageVane, "barbRelief", "Barb relief", 0.5, 0, 1, 0.01),
                LabKnob.Range(PageVane, "shaft", "Shaft", 0.4, 0, 1.5, 0.01),
                LabKnob.Range(PageVane, "splits", "Splits", 0.3, 0, 1, 0.01,
                    "Where the vane unzips."),
                LabKnob.Range(PageVane, "ragged", "Ragged edge", 0.4, 0, 1, 0.01),
                LabKnob.Range(PageVane, "edgeSoft", "Edge soft", 0.35, 0, 1, 0.01,
                    "How far the outline fades."),
                LabKnob.Range(PageVane, "fluff", "Downy base", 0.5, 0, 1, 0.01),
                LabKnob.Range(PageVane, "relief", "Relief", 0.7, 0, 1.5, 0.01),
                LabKnob.Range(PageVane, "shadow", "Edge shadow", 0.6, 0, 1, 0.01),

                LabKnob.Palette(PageColor, "palette", "Palette", "barnowl", FeatherPalettes.Choices(),
                    "The plumage ramp the gray tile is mapped through."),
                LabKnob.Pick(PageColor, "marking", "Marking", "none", FeatherMarkings.Choices(),
                    "A pattern drawn inside every feather."),
                LabKnob.Range(PageColor, "markAmt", "Dark / light", -0.85, -1, 1, 0.01,
                    "Left: dark markings. Right: light ones."),
                LabKnob.Range(PageColor, "markSize", "Marking size", 0.5, 0, 1, 0.01),
                LabKnob.Range(PageColor, "markSoft", "Marking soft", 0.3, 0, 1, 0.01),
                LabKnob.Range(PageColor, "markCover", "Marked share", 1, 0, 1, 0.01,
                    "Share of feathers that carry the marking (budgie throat spots)."),
                LabKnob.Pick(PageColor, "body", "Body pattern", "none", FeatherMarkings.BodyChoices(),
                    "A pattern across the whole coat, one tone per feather."),
                LabKnob.Range(PageColor, "bodyAmt", "Body amount", 0.5, 0, 1, 0.01),
                LabKnob.Range(PageColor, "variation", "Variation", 0.3, 0, 1, 0.01,
                    "Feather-to-feather tone scatter."),
                LabKnob.Range(PageColor, "hueSpread", "Hue per feather", 0, 0, 0.6, 0.01,
                    "Each feather its own hue (hummingbird gorget)."),
                LabKnob.Range(PageColor, "hueDrift", "Hue drift", 0, 0, 0.5, 0.01,
                    "Hue wanders in patches across the tile."),
                LabKnob.Range(PageColor, "contrast", "Contrast", 1, 0.3, 2, 0.01),
                LabKnob.Range(PageColor, "brightness", "Brightness", 0, -1, 1, 0.01),
                LabKnob.Toggle(PageColor, "invert", "Invert", false, "Dark becomes light."),

                LabKnob.Range(PageFinish, "normalStrength", "Normal strength", 1, 0, 3, 0.01,
                    "Steepness of the normal map."),
                LabKnob.Range(PageFinish, "sheenBake", "Iridescence", 0, 0, 1, 0.01,
                    "Paints the structural colour into the colour map, as seen head on. The Sheen map carries it unbaked."),
                LabKnob.Range(PageFinish, "sheenHue", "Iridescence hue", 0.45, 0, 1, 0.01,
                    "0 red, 0.17 gold, 0.33 green, 0.67 blue, 0.83 magenta."),
                LabKnob.Range(PageFinish, "sheenPart", "Shining part", 0.35, 0, 0.9, 0.01,
                    "0 = the whole feather shines, high = only the tip."),

                LabKnob.Range(PageModel, "tileScale", "Tile scale", 0.15, 0.02, 1, 0.01,
                    "How much of the model one tile of plumage covers. Smaller = smaller feathers on the model.")
            };
        }
    }
}
