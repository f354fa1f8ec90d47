/*
 * Turns persisted scale settings into tile textures. EnsureReady finds the ScaleTileGenerator on
 * the same GameObject, fills the preset table and loads settings through that generator, and most
 * entry points call it first. ApplyPreset copies one table row into a settings object, and
 * BuildParams and BuildKnobs split the settings into the generator's two inputs. RenderPixels runs
 * the generator, then optional inversion, brightness and palette colouring, and PixelsToTexture
 * flips the top-down result into a Texture2D. The normal, height and 16-bit height outputs read
 * the height buffer the generator fills, and OutputName finds a display name by matching the
 * settings back to a preset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JalnoNor.TextureFactory;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Keeps one live settings object that ApplyPreset, RollSeed and the output methods read and
    /// write; the overloads that take a settings instance use it instead and leave the live one
    /// untouched.
    /// </summary>
    public class ScaleFactoryManager : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned, EnsureReady looks it up on the same GameObject; while it stays
        /// null, no output is produced and settings are not loaded.
        /// </summary>
        public ScaleTileGenerator generator;
        /// <summary>
        /// Loaded from PlayerPrefs on the first EnsureReady that finds a generator, and written
        /// back only when Save is called.
        /// </summary>
        public ScaleFactorySettings settings;
        public int outputSize = 512;
        /// <summary>
        /// Every palette the preset table below names appears in this list, which ends with "none".
        /// </summary>
        public List<string> paletteIds = new List<string>
        {
            "scale_iguana", "scale_gila", "scale_gecko", "scale_python", "scale_rattler", "scale_croc", "scale_ivory",
            "scale_chameleon", "scale_desert", "scale_skink", "scale_tokay", "scale_ruby", "scale_frost", "scale_emerald",
            "scale_obsidian", "scale_gold", "scale_serpent", "scale_basilisk", "scale_kaiju", "scale_theropod",
            "scale_mudstone", "scale_fossil", "scale_gator", "scale_patina", "scale_leather", "none"
        };
        /// <summary>
        /// EnsureReady rebuilds it if it is null or empty; ApplyPreset and OutputName index into
        /// it.
        /// </summary>
        public List<ScalePreset> presets = BuildPresets();

        //  =================================================================================================================================== PRESETS

        // Each preset is a whole animal.
        private static ScalePreset P(string group, string label, string hint, string type, string size, string lie, string markings, string palette,
                                     double irregularity, double gap, double relief, double edge, double variation, double marking,
                                     double pebble = 0.5, double folds = 0, double dryBrush = 0, double macro = 0.5)
        {
            // The six required numbers are, in order, irregularity, gap, relief, edge, variation
            // and marking, followed by the optional pebble, folds, dryBrush and macro. Rows that
            // pass only six keep pebble 0.5, folds 0, dryBrush 0 and macro 0.5, which are the
            // ScaleKnobs defaults.
            return new ScalePreset { group = group, label = label, hint = hint, type = type, size = size, lie = lie, markings = markings,
                                     paletteId = palette, irregularity = irregularity, gap = gap, relief = relief, edge = edge,
                                     variation = variation, marking = marking, pebble = pebble, folds = folds, dryBrush = dryBrush, macro = macro };
        }

        /// <summary>
        /// Builds a new list of new presets on each call, so editing one manager's table does not
        /// change another's. The four strings after the hint fill type, size, lie and markings, the
        /// option values that ApplyPreset writes and OutputName compares.
        /// </summary>
        public static List<ScalePreset> BuildPresets()
        {
            List<ScalePreset> list = new List<ScalePreset>();
            // group "real"
            list.Add(P("real", "Green iguana",        "keeled, dark cross bands",            "keeled",     "small",  "down",   "bands",       "scale_iguana",   0.50, 0.50, 1.0, 0.5, 0.45, -0.55));
            list.Add(P("real", "Gila monster",        "beads, coral blotches on black",      "granular",   "small",  "down",   "mottled",     "scale_gila",     0.50, 0.55, 1.0, 0.55, 0.20, 0.9));
            list.Add(P("real", "Leopard gecko",       "beads + tubercles, dark spots",       "tubercle",   "small",  "down",   "spots",       "scale_gecko",    0.50, 0.50, 1.0, 0.5, 0.30, -0.85));
            list.Add(P("real", "Tokay gecko",         "beads + tubercles, orange spots",     "tubercle",   "small",  "down",   "spots",       "scale_tokay",    0.50, 0.50, 1.0, 0.5, 0.25, 0.95));
            list.Add(P("real", "Reticulated python",  "smooth, dark net",                    "smooth",     "small",  "down",   "reticulated", "scale_python",   0.45, 0.40, 0.9, 0.45, 0.30, -0.75));
            list.Add(P("real", "Diamondback",         "keeled, diamonds down the back",      "keeled",     "small",  "down",   "diamonds",    "scale_rattler",  0.50, 0.50, 1.0, 0.5, 0.35, -0.70));
            list.Add(P("real", "Nile crocodile",      "armored scutes, faint bands",         "scutes",     "large",  "down",   "bands",       "scale_croc",     0.50, 0.50, 1.0, 0.6, 0.45, -0.35));
            list.Add(P("real", "Croc belly",          "flat ivory plates",                   "polygon",    "medium", "down",   "none",        "scale_ivory",    0.35, 0.45, 0.8, 0.4, 0.20, 0.0));
            list.Add(P("real", "Snake belly",         "wide overlapping bands",              "ventral",    "medium", "down",   "none",        "scale_ivory",    0.50, 0.50, 1.0, 0.5, 0.25, 0.0));
            list.Add(P("real", "Chameleon",           "tiny beads, light stripes",           "granular",   "tiny",   "down",   "stripes",     "scale_chameleon",0.50, 0.40, 0.8, 0.4, 0.35, 0.55));
            list.Add(P("real", "Bearded dragon",      "spiny, mottled sand",                 "spiny",      "medium", "down",   "mottled",     "scale_desert",   0.60, 0.50, 1.0, 0.5, 0.40, -0.50));
            // Rows like this pass all ten numbers: here pebble 0.5, folds 0, dryBrush 0.5 and
            // macro 0.5.
            list.Add(P("real", "American alligator",  "keeled plates in rows, rust on the keels", "gator", "medium", "down", "none",        "scale_gator",    0.40, 0.50, 1.1, 0.6, 0.35, 0, 0.5, 0, 0.5, 0.5));
            list.Add(P("real", "Alligator patina",    "teal + orange plates, cream keels",   "gator",      "large",  "down",   "none",        "scale_patina",   0.60, 0.50, 1.1, 0.6, 1.0, 0, 0.6, 0, 0.6, 0.5));
            list.Add(P("real", "Croc belly leather",  "flat plate band, small scales at the sides", "crocbelly", "tiny", "down", "none", "scale_leather", 0.50, 0.40, 1.0, 0.5, 0.25, 0, 0.5, 0, 0.25, 0.5));
            list.Add(P("real", "Croc belly natural",  "the same strip in natural ivory",     "crocbelly",  "tiny",   "down",   "none",        "scale_ivory",    0.50, 0.40, 1.0, 0.5, 0.30, 0, 0.5, 0, 0.2, 0.5));
            list.Add(P("real", "Blue-tongue skink",   "smooth, dark bands",                  "smooth",     "medium", "down",   "bands",       "scale_skink",    0.35, 0.40, 0.8, 0.45, 0.30, -0.60));
            // group "dino"
            list.Add(P("dino", "Theropod flank",      "pebbled cobblestones, dry-brushed",   "pebbled",    "medium", "down",   "mottled",     "scale_theropod", 0.60, 0.50, 1.0, 0.6, 0.45, -0.35, 0.6, 0.2, 0.5, 0.5));
            // Only rows in this group set folds above zero (neck 0.45, tyrant hide 0.35).
            list.Add(P("dino", "Theropod neck",       "plate rows, skin folds",              "plates",     "medium", "down",   "none",        "scale_theropod", 0.50, 0.55, 1.0, 0.6, 0.40, 0, 0.6, 0.45, 0.5, 0.5));
            list.Add(P("dino", "Theropod back",       "big plate rows, dark band",           "plates",     "large",  "down",   "stripes",     "scale_theropod", 0.50, 0.50, 1.1, 0.65, 0.40, -0.50, 0.6, 0.15, 0.45, 0.5));
            list.Add(P("dino", "Theropod legs",       "thin scutate bands",                  "scutate",    "medium", "down",   "none",        "scale_theropod", 0.45, 0.50, 1.0, 0.6, 0.35, 0, 0.55, 0, 0.5, 0.5));
            list.Add(P("dino", "Tyrant hide",         "feature scales in granules, folds",   "featured",   "small",  "down",   "mottled",     "scale_theropod", 0.55, 0.50, 1.1, 0.6, 0.40, -0.40, 0.6, 0.35, 0.4, 0.5));
            list.Add(P("dino", "Hadrosaur mummy",     "feature scales, mudstone brown",      "featured",   "small",  "down",   "none",        "scale_mudstone", 0.50, 0.50, 1.0, 0.55, 0.35, 0, 0.5, 0.25, 0.3, 0.5));
            list.Add(P("dino", "Hadrosaur pads",      "big pads, small scales on them",      "hadropads",  "small",  "down",   "none",        "scale_fossil",   0.50, 0.50, 1.0, 0.6, 0.35, 0, 0.5, 0, 0.35, 0.5));
            list.Add(P("dino", "Hadrosaur folds",     "long folds, small scales on them",    "hadrofolds", "small",  "down",   "none",        "scale_mudstone", 0.50, 0.50, 1.0, 0.6, 0.30, 0, 0.5, 0, 0.3, 0.5));
            // group "fictional"
            list.Add(P("fictional", "Red dragon",     "big keeled plates with rims",         "dragon",     "large",  "down",   "speckled",    "scale_ruby",     0.45, 0.50, 1.1, 0.6, 0.50, -0.40));
            list.Add(P("fictional", "Gold dragon",    "plates, bright speckles",             "dragon",     "medium", "down",   "speckled",    "scale_gold",     0.40, 0.50, 1.1, 0.55, 0.45, 0.60));
            list.Add(P("fictional", "Obsidian drake", "huge dark plates",                    "dragon",     "huge",   "down",   "none",        "scale_obsidian", 0.35, 0.45, 1.3, 0.65, 0.60, 0));
            list.Add(P("fictional", "Frost wyrm",     "hex tiles, icy speckles",             "hex",        "medium", "down",   "speckled",    "scale_frost",    0.20, 0.50, 1.0, 0.55, 0.35, 0.60));
            list.Add(P("fictional", "Emerald wyvern", "spines, eye spots",                   "spiny",      "medium", "wavy",   "ocelli",      "scale_emerald",  0.55, 0.50, 1.1, 0.5, 0.40, 0.70));
            list.Add(P("fictional", "Sea serpent",    "smooth, pale stripes",                "smooth",     "small",  "wavy",   "stripes",     "scale_serpent",  0.35, 0.40, 0.9, 0.45, 0.35, 0.55));
            list.Add(P("fictional", "Basilisk",       "scutes, venom eye spots",             "scutes",     "medium", "down",   "ocelli",      "scale_basilisk", 0.50, 0.50, 1.1, 0.55, 0.40, -0.70));
            // Relief 1.5 is the largest in the table and still inside the 0 to 2 range that Load
            // clamps relief to.
            list.Add(P("fictional", "Kaiju hide",     "lumpy tubercles, dark net",           "tubercle",   "medium", "down",   "reticulated", "scale_kaiju",    0.70, 0.60, 1.5, 0.65, 0.50, -0.60));
            return list;
        }

        //  =================================================================================================================================== LIFECYCLE

        private void Awake()
        {
            // The other entry points repeat this call, so nothing depends on Awake having run
            // first.
            EnsureReady();
        }

        /// <summary>
        /// Each step fills only what is missing, so repeated calls change nothing once everything
        /// is set. The generator must be looked up before settings, because Load reads the
        /// generator's defaults and option list. Without a generator, settings stays null until a
        /// later call finds one.
        /// </summary>
        public void EnsureReady()
        {
            if (generator == null)
                generator = GetComponent<ScaleTileGenerator>();
            if (presets == null || presets.Count == 0)
                presets = BuildPresets();
            if (settings == null && generator != null)
                settings = ScaleFactorySettings.Load(generator);
        }

        /// <summary>
        /// The output methods check this first and return null when it is false.
        /// </summary>
        public bool CanGenerate()
        {
            EnsureReady();
            return generator != null;
        }

        /// <summary>
        /// Does nothing if settings were never loaded.
        /// </summary>
        public void Save()
        {
            if (settings != null)
                settings.Save();
        }

        /// <summary>
        /// The int overload of Random.Range excludes its upper bound, so the seed falls in
        /// 1..int.MaxValue-1. It is never zero or negative, and the uint cast in BuildParams keeps
        /// its value.
        /// </summary>
        public void RollSeed()
        {
            EnsureReady();
            settings.seed = UnityEngine.Random.Range(1, int.MaxValue);
        }

        public void ApplyPreset(int index) { EnsureReady(); ApplyPreset(index, settings); }

        /// <summary>
        /// Overwrites the four shape options, the palette and all ten knobs. Seed, contrast,
        /// midpoint, grain, brightness, invert and any other option keys keep their values, so a
        /// preset changes the look without resetting tone or seed. A null target, or an index
        /// outside 0..presets.Count-1, returns without changes.
        /// </summary>
        public void ApplyPreset(int index, ScaleFactorySettings s)
        {
            if (s == null || index < 0 || index >= presets.Count)
                return;
            ScalePreset preset = presets[index];
            s.options["type"] = preset.type;
            s.options["size"] = preset.size;
            s.options["lie"] = preset.lie;
            s.options["markings"] = preset.markings;
            s.paletteId = preset.paletteId;
            s.irregularity = preset.irregularity;
            s.gap = preset.gap;
            s.relief = preset.relief;
            s.edge = preset.edge;
            s.variation = preset.variation;
            s.marking = preset.marking;
            s.pebble = preset.pebble;
            s.folds = preset.folds;
            s.dryBrush = preset.dryBrush;
            s.macro = preset.macro;
        }

        //  =================================================================================================================================== OUTPUT

        public TfParams BuildParams()
        {
            EnsureReady();
            return BuildParams(settings);
        }

        /// <summary>
        /// The options dictionary is copied, so the generator and later edits to the settings
        /// cannot change each other's entries. Load does not clamp the seed, so a stored negative
        /// seed wraps in the unchecked uint cast: -1 becomes 4294967295.
        /// </summary>
        public TfParams BuildParams(ScaleFactorySettings s)
        {
            return new TfParams
            {
                seed = (uint)s.seed,
                contrast = s.contrast,
                midpoint = s.midpoint,
                grain = s.grain,
                options = new Dictionary<string, string>(s.options)
            };
        }

        /// <summary>
        /// Each call returns a new knobs object, detached from the settings.
        /// </summary>
        public ScaleKnobs BuildKnobs()
        {
            EnsureReady();
            return settings.ToKnobs();
        }

        /// <summary>
        /// Order of steps: generate the float field (also filling heights when a buffer is passed),
        /// invert if asked, apply brightness, then colour the field with the palette found for
        /// paletteId. Because inversion comes first, brightness shifts the inverted values. Returns
        /// null without a generator or when Generate yields null. The returned rows run top-down.
        /// </summary>
        public Color32[] RenderPixels(int size, TfParams p, ScaleKnobs k, bool invert, double brightness, string paletteId, float[] heights)
        {
            if (generator == null)
                return null;
            float[] field = generator.Generate(size, size, p, k, heights);
            if (field == null)
                return null;
            if (invert)
                TfField.InvertInPlace(field);
            TfField.ApplyBrightness(field, brightness);
            return TfColorMap.FieldToPixels(field, size, size, ScalePalettes.Find(paletteId));
        }

        /// <summary>
        /// Unity textures store the bottom row first, so the rows are flipped before the texture is
        /// built. Null input gives null, so a failure in RenderPixels passes straight through.
        /// </summary>
        public Texture2D PixelsToTexture(Color32[] topDown, int size, string name)
        {
            if (topDown == null)
                return null;
            return TfField.MakeTexture(TfColorMap.FlipRows(topDown, size, size), size, size, name);
        }

        /// <summary>
        /// Uses the live settings' invert, brightness and palette and passes no height buffer.
        /// </summary>
        public Texture2D Generate(int size)
        {
            if (!CanGenerate())
                return null;
            Color32[] pixels = RenderPixels(size, BuildParams(), BuildKnobs(), settings.invert, settings.brightness, settings.paletteId, null);
            return PixelsToTexture(pixels, size, "ScaleFactoryTile");
        }

        /// <summary>
        /// Runs the generator only to fill its height buffer, which must be size*size long. The
        /// colour field it returns is dropped, and settings.normalStrength sets the normal
        /// strength.
        /// </summary>
        public Texture2D GenerateNormal(int size)
        {
            if (!CanGenerate())
                return null;
            float[] heights = new float[size * size];
            generator.Generate(size, size, BuildParams(), BuildKnobs(), heights);
            return PixelsToTexture(ScaleNormalMap.FromHeights(heights, size, size, settings.normalStrength), size, "ScaleFactoryNormal");
        }

        /// <summary>
        /// Uses the same height pass as GenerateNormal; HeightPixels turns the heights into
        /// 8-bit-per-channel pixels.
        /// </summary>
        public Texture2D GenerateHeight(int size)
        {
            if (!CanGenerate())
                return null;
            float[] heights = new float[size * size];
            generator.Generate(size, size, BuildParams(), BuildKnobs(), heights);
            return PixelsToTexture(ScaleNormalMap.HeightPixels(heights, size, size), size, "ScaleFactoryHeight");
        }

        /// <summary>
        /// Stretches the raw heights over the full 0..65535 range using their own minimum and
        /// maximum, and reports both so a caller can map the values back. Example: low 0, high 2
        /// and height 0.5 give 0.25*65535 = 16383.75, which rounds to 16384. The out values are
        /// zeroed first because every path, the early null return included, must assign them.
        /// </summary>
        public ushort[] GenerateHeight16(int size, out float lowOut, out float highOut)
        {
            lowOut = 0;
            highOut = 0;
            if (!CanGenerate())
                return null;
            float[] heights = new float[size * size];
            generator.Generate(size, size, BuildParams(), BuildKnobs(), heights);
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int i = 0; i < heights.Length; i++)
            {
                if (heights[i] < low) low = heights[i];
                if (heights[i] > high) high = heights[i];
            }
            lowOut = low;
            highOut = high;
            // A flat field, where high-low is not above 1e-9, would divide by zero; with a range
            // of 1 every pixel maps to 0 instead.
            float range = high - low > 1e-09f ? high - low : 1f;
            ushort[] result = new ushort[heights.Length];
            for (int i = 0; i < heights.Length; i++)
                result[i] = (ushort)Mathf.Clamp(Mathf.RoundToInt((heights[i] - low) / range * 65535f), 0, 65535);
            return result;
        }

        /// <summary>
        /// The first preset whose type, size, lie, markings and palette all equal the settings
        /// gives "&lt;label&gt; scales". The numeric knobs are not compared, so a preset with
        /// edited sliders keeps its name. Otherwise the type option is capitalised ("keeled" gives
        /// "Keeled scales"), and a missing or empty type gives "Scales".
        /// </summary>
        public string OutputName()
        {
            EnsureReady();
            for (int i = 0; i < presets.Count; i++)
            {
                ScalePreset preset = presets[i];
                if (preset.type == Opt("type") && preset.size == Opt("size") && preset.lie == Opt("lie") &&
                    preset.markings == Opt("markings") && preset.paletteId == settings.paletteId)
                    return preset.label + " scales";
            }
            string type = Opt("type");
            if (string.IsNullOrEmpty(type))
                return "Scales";
            return char.ToUpperInvariant(type[0]) + type.Substring(1) + " scales";
        }

        /// <summary>
        /// A missing key reads as an empty string, which never equals a preset's option value, so
        /// OutputName falls back to the type-based name.
        /// </summary>
        private string Opt(string key)
        {
            if (!settings.options.ContainsKey(key))
                return "";
            return settings.options[key];
        }
    }
}
