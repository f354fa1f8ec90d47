// The list of every photo-material setting the panels show, in groups, with ranges and choices.
using System.Collections.Generic;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Groups() gives the sections in display order. Number rows carry a slider range, text rows a
    /// list of choices; a row with neither is a read-only readout (PhotoParamAccess.Describe).
    /// </summary>
    public static class PhotoParamSchema
    {
        /// <summary>
        /// Each entry holds {min, max} under the row's Path(). Num fills it while Make runs, so it
        /// is empty until Groups() has been called once.
        /// </summary>
        private static readonly Dictionary<string, float[]> ranges = new Dictionary<string, float[]>();
        /// <summary>
        /// Each entry holds the option list under the row's Path(). Pick fills it while Make runs,
        /// so, like ranges, it is empty before the first Groups() call.
        /// </summary>
        private static readonly Dictionary<string, string[]> choices = new Dictionary<string, string[]>();
        /// <summary>
        /// Null until the first Groups() call, then the same array for the rest of the run.
        /// </summary>
        private static PhotoParamGroup[] groups;

        public static PhotoParamGroup[] Groups()
        {
            // Make runs at most once, because groups stays set afterwards. It also fills ranges
            // and choices as a side effect, which is why TryRange and Choices call Groups() before
            // their lookups.
            if (groups == null) groups = Make();
            return groups;
        }

        /// <summary>
        /// Flattens the sections in display order, so every PHOTO row comes before every ALBEDO
        /// row. A new array is built on each call, but it holds the same row objects the groups
        /// hold.
        /// </summary>
        public static PhotoParamRow[] AllRows()
        {
            List<PhotoParamRow> all = new List<PhotoParamRow>();
            foreach (PhotoParamGroup g in Groups()) all.AddRange(g.rows);
            return all.ToArray();
        }

        /// <summary>Slider range of a number row; false for rows that are not sliders.</summary>
        public static bool TryRange(PhotoParamRow row, out float min, out float max)
        {
            // Called only for its side effect: it makes sure ranges has been filled before the
            // lookup.
            Groups();
            float[] r;
            // The lookup is by Path(), not by row instance, so any row with the same path finds
            // the same range.
            bool found = ranges.TryGetValue(row.Path(), out r);
            // When the row is not a slider, the outputs fall back to 0..1 and the method returns
            // false. For example, Row("global", "flatten", ...) gives min 0, max 1, false.
            min = found ? r[0] : 0f;
            max = found ? r[1] : 1f;
            return found;
        }

        /// <summary>The allowed values of a text row, or null.</summary>
        public static string[] Choices(PhotoParamRow row)
        {
            Groups();
            string[] c;
            // Returns the stored array itself, so anything that changes its entries changes the
            // choices every caller sees.
            return choices.TryGetValue(row.Path(), out c) ? c : null;
        }

        /// <summary>
        /// The array order is the display order. The two booleans given to each Group are
        /// expensiveOnChange and openByDefault, so only DEPTH MODEL is expensive, and only PHOTO
        /// and HEIGHT start open. Rows made with Row have neither a range nor choices.
        /// </summary>
        private static PhotoParamGroup[] Make()
        {
            return new PhotoParamGroup[]
            {
                Group("global", "PHOTO", "Applied to the whole photo before any map is made.", false, true,
                    Pick("global", "seamless", "Seamless", "Off: the photo is used as it is. Wrap: it already tiles. Make: blend its edges so it tiles.", "off", "wrap", "make"),
                    Num("global", "feather", "Seam Blend", "Pixels blended at each edge when making it seamless. 0 picks a quarter of the side.", 0f, 512f),
                    Row("global", "flatten", "Flatten Lighting", "Divide out broad light and shadow across the photo."),
                    Num("global", "preBlur", "Denoise Radius", "Pixels of blur against grain and JPEG noise.", 0f, 16f),
                    Num("global", "preBlurAmount", "Denoise Amount", "How much of the blurred photo is used.", 0f, 1f),
                    Row("perspective", "corners", "Straightening", "Set by dragging the corners on the photo.")),
                Group("output", "ALBEDO", "What becomes the colour layer.", false, false,
                    Pick("output", "mode", "Albedo", "Source: the photo's colour. Delit: broad shading divided out.", "source", "delit"),
                    Num("output", "delightRadius", "Delight Radius", "Pixels over which shading counts as lighting.", 4f, 256f),
                    Num("output", "metallic", "Metallic", "One metallic value for the whole material.", 0f, 1f)),
                Group("matte", "SUBJECT CUT-OUT", "Keeps an object and drops its plain background.", false, false,
                    Pick("matte", "mode", "Cut-out", "Off: the whole photo is material. Auto: the background colour is read from the border.", "off", "auto"),
                    Num("matte", "tolerance", "Tolerance", "How different from the background a colour must be to count as subject.", 0f, 1f),
                    Num("matte", "feather", "Soft Edge", "Pixels of soft edge.", 0f, 64f)),
                Group("depth", "DEPTH MODEL", "Broad shape measured by the depth model instead of guessed from brightness.", true, false,
                    Pick("depth", "mode", "Shape From", "Off: brightness. Model: the depth model, when it is installed.", "off", "model"),
                    Num("depth", "size", "Model Size", "Longest edge given to the model, in pixels.", 128f, 1536f)),
                Group("height", "HEIGHT", "How the height map is made from the photo.", false, true,
                    Pick("height", "detailMode", "Detail", "Integrate: shading read as slope and summed. Brightness: light is high.", "integrate", "brightness"),
                    Num("height", "macroAmount", "Broad Shape", "How much large-scale shape is mixed in.", 0f, 1f),
                    Num("height", "edgeFade", "Edge Fade", "Pixels over which the height eases to zero at the border.", 0f, 128f),
                    Num("height", "maxHeight", "Max Height", "Scale of the whole height map.", 0f, 1f),
                    Row("height", "invert", "Invert", "Dark is high."),
                    Pick("height", "detilt", "Detilt", "Remove an overall slope (plane) or bowl (quadratic).", "off", "plane", "quadratic"),
                    Num("height", "detiltAmount", "Detilt Amount", "How much of the fitted slope is removed.", 0f, 1f)),
                Group("normal", "NORMAL", "Bumps from the height map.", false, false,
                    Num("normal", "strength", "Strength", "Steepness of the bumps.", 0f, 32f),
                    Row("normal", "flipY", "Flip Green", "DirectX-style normal map.")),
                Group("ao", "AMBIENT OCCLUSION", "Darkening in the cavities of the height map.", false, false,
                    Num("ao", "strength", "Strength", "How dark the cavities get.", 0f, 4f),
                    Num("ao", "radius", "Radius", "Widest cavity measured, in pixels.", 1f, 128f)),
                Group("roughness", "ROUGHNESS", "How matte each part of the surface is.", false, false,
                    Num("roughness", "baseValue", "Base", "Average roughness.", 0f, 1f),
                    Num("roughness", "detailAmount", "Detail", "How much dark and busy areas roughen.", 0f, 2f),
                    Row("roughness", "invert", "Write Smoothness", "Store 1 - roughness.")),
            };
        }

        private static PhotoParamGroup Group(string section, string title, string blurb, bool expensive, bool open, params PhotoParamRow[] rows)
        {
            // Keeps the params array as given, so the group's rows are exactly the rows written in
            // Make, in that order.
            return new PhotoParamGroup { section = section, title = title, blurb = blurb, expensiveOnChange = expensive, openByDefault = open, rows = rows };
        }

        private static PhotoParamRow Row(string section, string field, string label, string help)
        {
            // A plain row. Only Num and Pick register anything beyond these four strings.
            return new PhotoParamRow { section = section, field = field, label = label, help = help };
        }

        private static PhotoParamRow Num(string section, string field, string label, string help, float min, float max)
        {
            PhotoParamRow r = Row(section, field, label, help);
            // A later Num with the same section and field would overwrite this range, because the
            // key is Path().
            ranges[r.Path()] = new float[] { min, max };
            return r;
        }

        private static PhotoParamRow Pick(string section, string field, string label, string help, params string[] options)
        {
            PhotoParamRow r = Row(section, field, label, help);
            // The option list is stored in the order written, and that order is the order later
            // returned by Choices.
            choices[r.Path()] = options;
            return r;
        }
    }
}
