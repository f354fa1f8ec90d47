/*
 * Holds the Fabric tool's settings as plain fields and stores them in PlayerPrefs under keys that
 * begin with Key. Awake loads stored values over the field defaults, so a default applies only to
 * a key never saved. Nothing here saves on its own, so Save must be called after the fields
 * change. Index fields such as detail, fringeColor, grommetCount and grommetSize select entries
 * from the static tables. The helper methods turn those indexes and the millimetre sizes into
 * counts and metres.
 */
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Everything the Fabric window sets: the piece (kind, size, detail), its trim (fringe, header,
    /// grommets, curtain panels), the scene it is posed in and its motion, and the cloth's material
    /// values. Sizes are kept in millimetres; W and H give metres. Saved in PlayerPrefs.
    /// </summary>
    public class FabricSettings : MonoBehaviour
    {
        /// <summary>
        /// Parallel to DetailSegments: the detail index picks from both, and Load clamps detail to
        /// their range.
        /// </summary>
        public static readonly string[] DetailNames = { "Low", "Medium", "High", "Very high" };
        /// <summary>Cells along the longer side for each detail level.</summary>
        public static readonly int[] DetailSegments = { 24, 48, 96, 160 };

        public static readonly string[] FringeModeNames = { "None", "Short ends", "Long sides", "All round" };
        /// <summary>
        /// fringeColor indexes both FringeColorNames and FringeColors, so the two tables stay the
        /// same length.
        /// </summary>
        public static readonly string[] FringeColorNames = { "Natural", "White", "Black", "Red", "Gold" };
        public static readonly Color[] FringeColors =
        {
            new Color(0.86f, 0.80f, 0.68f), new Color(0.95f, 0.95f, 0.93f), new Color(0.08f, 0.08f, 0.08f),
            new Color(0.62f, 0.08f, 0.08f), new Color(0.83f, 0.66f, 0.25f),
        };

        /// <summary>Grommet counts along a flag's hoist; 0 means the flag is tied at its corners.</summary>
        public static readonly int[] GrommetCounts = { 0, 2, 3, 4, 5, 6 };
        /// <summary>Hole diameters in millimetres.</summary>
        public static readonly float[] GrommetHoleMm = { 8f, 10f, 12f, 16f };
        /// <summary>
        /// MetalNames and MetalColors pair up by the grommetMetal index.
        /// </summary>
        public static readonly string[] MetalNames = { "Brass", "Nickel", "Black", "Copper" };
        public static readonly Color[] MetalColors =
        {
            new Color(0.78f, 0.62f, 0.30f), new Color(0.76f, 0.76f, 0.74f), new Color(0.10f, 0.10f, 0.11f),
            new Color(0.72f, 0.43f, 0.28f),
        };

        /// <summary>
        /// Prefix for every PlayerPrefs key. Save and Load use the same suffixes, giving keys such
        /// as "smp.fabric.width".
        /// </summary>
        private const string Key = "smp.fabric.";

        public FabricKind kind = FabricKind.Rug;
        /// <summary>
        /// Private and serialized behind the Scene property; Save and Load use the field directly.
        /// </summary>
        [SerializeField] private FabricScene scene = FabricScene.Floor;
        /// <summary>The window page last shown; empty shows the first.</summary>
        public string page = "";

        /// <summary>
        /// The default piece is 1600 × 2300 mm, which W and H give as 1.6 × 2.3 m.
        /// </summary>
        public float WidthMm = 1600f;
        public float HeightMm = 2300f;
        /// <summary>
        /// The default 1 is "Medium", 48 cells along the longer side.
        /// </summary>
        public int detail = 1;

        public int fringeMode = 1;
        public int fringeColor;
        public float fringeLengthMm = 60f;
        public float fringeSpacingMm = 8f;

        public bool header = true;
        /// <summary>
        /// An index into GrommetCounts, not a count: the default 1 means 2 grommets.
        /// </summary>
        public int grommetCount = 1;
        /// <summary>
        /// An index into GrommetHoleMm; the default 1 is a 10 mm hole.
        /// </summary>
        public int grommetSize = 1;
        public int grommetMetal;

        /// <summary>
        /// Load clamps this to 1 or 2.
        /// </summary>
        public int panels = 1;
        public float openMm;
        [Range(0f, 1f)] public float fullness = 0.5f;
        public float pleatWidthMm = 120f;

        [Range(0f, 1f)] public float wind = 0.5f;
        public bool playing = true;
        [Range(0f, 1f)] public float wrinkles = 0.3f;
        [Range(0f, 1f)] public float curl;
        [Range(0f, 1f)] public float backlight = 0.5f;
        public int seed = 1;

        public int PresetIndex = FabricMaterialPreset.RugPile;
        public float smoothness = 0.04f;
        public float weight = 1f;
        public float stiffness = 0.9f;
        public float weaveStrength = 0.85f;

        public bool exportFlat;

        public FabricScene Scene
        {
            get { return scene; }
            set { scene = value; }
        }

        /// <summary>Width in metres (the diameter for a round rug).</summary>
        public float W { get { return Mathf.Max(0.01f, WidthMm * 0.001f); } }

        /// <summary>Height in metres; a round rug is as tall as it is wide.</summary>
        public float H { get { return kind == FabricKind.RoundRug ? W : Mathf.Max(0.01f, HeightMm * 0.001f); } }

        /// <summary>
        /// Looked up by index on every read; nothing is cached.
        /// </summary>
        public FabricMaterialPreset Preset { get { return FabricMaterialPreset.Get(PresetIndex); } }

        /// <summary>Takes the material values of preset i; the sliders are free to move after.</summary>
        public void ApplyPreset(int index)
        {
            FabricMaterialPreset p = FabricMaterialPreset.Get(index);
            // PresetIndex is taken from the preset Get returned, not copied from index, so it
            // names the preset whose values were applied.
            PresetIndex = FabricMaterialPreset.All().IndexOf(p);
            smoothness = p.smoothness;
            weight = p.weight;
            stiffness = p.stiffness;
            weaveStrength = p.weaveStrength;
            // In the floor scene the preset's wrinkle is halved, so 0.6 becomes 0.3.
            wrinkles = Scene == FabricScene.Floor ? p.wrinkle * 0.5f : p.wrinkle;
        }

        /// <summary>The canvas header band along a flag's hoist, in metres; 0 when there is none.</summary>
        public float HeaderWidth()
        {
            // The header band is a fixed 5 cm and exists only for a flag with header set.
            return kind == FabricKind.Flag && header ? 0.05f : 0f;
        }

        public int GrommetN()
        {
            if (kind != FabricKind.Flag) return 0;
            // Clamping means any stored index reads a real entry: -1 gives 0 grommets and 9 gives
            // 6.
            return GrommetCounts[Mathf.Clamp(grommetCount, 0, GrommetCounts.Length - 1)];
        }

        public float GrommetHoleRadius()
        {
            // The diameter in mm times 0.0005 is the radius in metres, so a 10 mm hole gives
            // 0.005.
            return GrommetHoleMm[Mathf.Clamp(grommetSize, 0, GrommetHoleMm.Length - 1)] * 0.0005f;
        }

        /// <summary>The metal ring reaches out to twice the hole radius, at least 4 mm beyond the hole.</summary>
        public float GrommetOuterRadius()
        {
            float r = GrommetHoleRadius();
            // For a 10 mm hole, r = 0.005 gives max(0.010, 0.009) = 0.010. The 4 mm margin wins
            // only when r is below 0.004.
            return Mathf.Max(r * 2f, r + 0.004f);
        }

        private void Awake()
        {
            // Loading in Awake puts stored values in place before any Start method reads them.
            Load();
        }

        public void Save()
        {
            // Enums and bools are stored as ints, with bools as 1 or 0. Load reads each key back
            // with the current field value as its fallback.
            PlayerPrefs.SetInt(Key + "kind", (int)kind);
            PlayerPrefs.SetInt(Key + "scene", (int)scene);
            // A null page is stored as an empty string.
            PlayerPrefs.SetString(Key + "page", page ?? "");
            PlayerPrefs.SetFloat(Key + "width", WidthMm);
            PlayerPrefs.SetFloat(Key + "height", HeightMm);
            PlayerPrefs.SetInt(Key + "detail", detail);
            PlayerPrefs.SetInt(Key + "fringeMode", fringeMode);
            PlayerPrefs.SetInt(Key + "fringeColor", fringeColor);
            PlayerPrefs.SetFloat(Key + "fringeLength", fringeLengthMm);
            PlayerPrefs.SetFloat(Key + "fringeSpacing", fringeSpacingMm);
            PlayerPrefs.SetInt(Key + "header", header ? 1 : 0);
            PlayerPrefs.SetInt(Key + "grommetCount", grommetCount);
            PlayerPrefs.SetInt(Key + "grommetSize", grommetSize);
            PlayerPrefs.SetInt(Key + "grommetMetal", grommetMetal);
            PlayerPrefs.SetInt(Key + "panels", panels);
            PlayerPrefs.SetFloat(Key + "open", openMm);
            PlayerPrefs.SetFloat(Key + "fullness", fullness);
            PlayerPrefs.SetFloat(Key + "pleat", pleatWidthMm);
            PlayerPrefs.SetFloat(Key + "wind", wind);
            PlayerPrefs.SetInt(Key + "playing", playing ? 1 : 0);
            PlayerPrefs.SetFloat(Key + "wrinkles", wrinkles);
            PlayerPrefs.SetFloat(Key + "curl", curl);
            PlayerPrefs.SetFloat(Key + "backlight", backlight);
            PlayerPrefs.SetInt(Key + "seed", seed);
            PlayerPrefs.SetInt(Key + "preset", PresetIndex);
            PlayerPrefs.SetFloat(Key + "smoothness", smoothness);
            PlayerPrefs.SetFloat(Key + "weight", weight);
            PlayerPrefs.SetFloat(Key + "stiffness", stiffness);
            PlayerPrefs.SetFloat(Key + "weave", weaveStrength);
            PlayerPrefs.SetInt(Key + "exportFlat", exportFlat ? 1 : 0);
        }

        private void Load()
        {
            // Only kind, scene, detail and panels are clamped on load; kind is limited to 0..3 and
            // scene to 0..2 as raw enum numbers.
            kind = (FabricKind)Mathf.Clamp(PlayerPrefs.GetInt(Key + "kind", (int)kind), 0, 3);
            scene = (FabricScene)Mathf.Clamp(PlayerPrefs.GetInt(Key + "scene", (int)scene), 0, 2);
            page = PlayerPrefs.GetString(Key + "page", page);
            WidthMm = PlayerPrefs.GetFloat(Key + "width", WidthMm);
            HeightMm = PlayerPrefs.GetFloat(Key + "height", HeightMm);
            detail = Mathf.Clamp(PlayerPrefs.GetInt(Key + "detail", detail), 0, DetailSegments.Length - 1);
            fringeMode = PlayerPrefs.GetInt(Key + "fringeMode", fringeMode);
            fringeColor = PlayerPrefs.GetInt(Key + "fringeColor", fringeColor);
            fringeLengthMm = PlayerPrefs.GetFloat(Key + "fringeLength", fringeLengthMm);
            fringeSpacingMm = PlayerPrefs.GetFloat(Key + "fringeSpacing", fringeSpacingMm);
            // Any non-zero stored int reads as true.
            header = PlayerPrefs.GetInt(Key + "header", header ? 1 : 0) != 0;
            grommetCount = PlayerPrefs.GetInt(Key + "grommetCount", grommetCount);
            grommetSize = PlayerPrefs.GetInt(Key + "grommetSize", grommetSize);
            grommetMetal = PlayerPrefs.GetInt(Key + "grommetMetal", grommetMetal);
            panels = Mathf.Clamp(PlayerPrefs.GetInt(Key + "panels", panels), 1, 2);
            openMm = PlayerPrefs.GetFloat(Key + "open", openMm);
            fullness = PlayerPrefs.GetFloat(Key + "fullness", fullness);
            pleatWidthMm = PlayerPrefs.GetFloat(Key + "pleat", pleatWidthMm);
            wind = PlayerPrefs.GetFloat(Key + "wind", wind);
            playing = PlayerPrefs.GetInt(Key + "playing", playing ? 1 : 0) != 0;
            wrinkles = PlayerPrefs.GetFloat(Key + "wrinkles", wrinkles);
            curl = PlayerPrefs.GetFloat(Key + "curl", curl);
            backlight = PlayerPrefs.GetFloat(Key + "backlight", backlight);
            seed = PlayerPrefs.GetInt(Key + "seed", seed);
            PresetIndex = PlayerPrefs.GetInt(Key + "preset", PresetIndex);
            smoothness = PlayerPrefs.GetFloat(Key + "smoothness", smoothness);
            weight = PlayerPrefs.GetFloat(Key + "weight", weight);
            stiffness = PlayerPrefs.GetFloat(Key + "stiffness", stiffness);
            weaveStrength = PlayerPrefs.GetFloat(Key + "weave", weaveStrength);
            exportFlat = PlayerPrefs.GetInt(Key + "exportFlat", exportFlat ? 1 : 0) != 0;
        }
    }
}
