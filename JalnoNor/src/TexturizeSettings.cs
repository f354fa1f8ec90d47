using UnityEngine;

/// <summary>Texturize tool settings - shared by the window, the preview and the bake.
/// Defaults use the UI's midpoint, snapped small - except Repeats, which tiles the texture 8×
/// (the normal, in-world use).</summary>
public class TexturizeSettings : MonoBehaviour
{
    public int mapChoice;              // -2 = overwrite the paint, >=0 into a texture, <0 procedural
    public string imagePath = "";      // picked image, used when mapChoice == PaintedHeight
    public int projection = 1;         // Triplanar
    public float repeats = 8f;         // world: pattern tiles per ~1 unit of surface - default 8
    public float uvRepeats = 4f;       // UV mode: tiles across a UV unit - so a box's 0..1 sides give 4
    public float minRepeats = 0.25f, maxRepeats = 64f;  // the UI sliders' ranges (Load clamps to them)
    public float depthPct = 1f;        // percent of the default depth
    public float minDepthPct = 0.01f, maxDepthPct = 10f;
    public float rotationDeg;          // 0..360 applied to the projection mapping
    public float offsetU;              // 0..1 UV-space pan
    public float offsetV;              // 0..1 UV-space pan
    public bool symmetric;             // mirror X about the model's center
    public bool invert;                // flip the height map
    public int blurPx = 0;             // height-map blur (texels), snapped
    public float detailPct = 0.4f;     // percent of the textured face target
    public float minDetailPct = 0.05f, maxDetailPct = 5f;
    public float maxTrisK = 2000f;     // safety limit, thousands
    public float minTrisK = 50f, maxTrisKLimit = 10000f;
    public float topAngleDeg = 0f;     // slopes at/above this from vertical get the flat top projection
    public float bottomAngleDeg = 0f;  // ...and at/above this get the flat bottom (0 = that face's off)
    public float blendPower = 4f;      // 1..16: face blend - high snaps between planes, low smooths them
    public float capAngleDeg = 50f;    // Cylinder/Sphere: faces pointing at the axis/center

    /// <summary>Overwrite the paint with what the pattern produced - no painting needed.</summary>
    public const int PaintedHeight = -2;

    /// <summary>Projection dropdown labels.</summary>
    public static readonly string[] ProjectionNames =
    {
        "UV", "Triplanar", "Box", "Cylinder", "Sphere", "Flat Top", "Flat Front", "Flat Side",
    };

    /// <summary>Help-popup text for each projection, in the dropdown's order.</summary>
    public static readonly string[] ProjectionTips =
    {
        "UV: the model's own UVs - the texture lands where the paint lands. Needs UVs; seams in the UVs can show as seams in the texture. Uses UV Repeats.",
        "Triplanar: three flat projections blended by which way the surface faces. Works on any shape, no UVs needed. The default.",
        "Box: like Triplanar but each face takes ONE side's projection - crisp, for boxy parts.",
        "Cylinder: wrapped round the up axis (handles, bottles, legs). Faces that point up or down past the Cap Angle get a flat top projection.",
        "Sphere: wrapped round the model's center (balls, heads). Pinches at the top and bottom.",
        "Flat Top: one projection straight down through the model. Sides get stretched streaks.",
        "Flat Front: one projection straight through from the front.",
        "Flat Side: one projection straight through from the side.",
    };

    /// <summary>
    /// Prefix for every PlayerPrefs key. Changing it orphans the values users already have saved.
    /// </summary>
    private const string P = "smp.texturize.";
    private bool loaded;
    private void Awake() => Load();

    /// <summary>Reads the editable fields from PlayerPrefs - once.</summary>
    public void Load()
    {
        // Load runs at most once per component; a second call, from Awake or from a caller that
        // runs first, keeps the in-memory values instead of overwriting them.
        if (loaded) return;
        loaded = true;
        // Persisted values are clamped on read, so a stale or hand-edited pref can't put a field
        // outside the range the UI offers. mapChoice is held between PaintedHeight (-2) and the
        // last pattern index.
        mapChoice = Mathf.Clamp(PlayerPrefs.GetInt(P + "map", mapChoice), PaintedHeight, TexturizePatterns.Count - 1);
        imagePath = PlayerPrefs.GetString(P + "image", imagePath);
        // 0..7 covers the eight entries of ProjectionNames; adding a projection means raising this
        // bound, the one in Projection, and both label arrays together.
        projection = Mathf.Clamp(PlayerPrefs.GetInt(P + "projection", projection), 0, 7);
        // repeats and uvRepeats share the same slider range, so one min/max pair clamps both.
        repeats = Mathf.Clamp(PlayerPrefs.GetFloat(P + "repeats", repeats), minRepeats, maxRepeats);
        uvRepeats = Mathf.Clamp(PlayerPrefs.GetFloat(P + "uvrepeats", uvRepeats), minRepeats, maxRepeats);
        rotationDeg = Mathf.Clamp(PlayerPrefs.GetFloat(P + "rotation", rotationDeg), 0f, 360f);
        offsetU = Mathf.Clamp01(PlayerPrefs.GetFloat(P + "offsetu", offsetU));
        offsetV = Mathf.Clamp01(PlayerPrefs.GetFloat(P + "offsetv", offsetV));
        depthPct = Mathf.Clamp(PlayerPrefs.GetFloat(P + "depth", depthPct), minDepthPct, maxDepthPct);
        // Bools are stored as ints, and only an exact 1 reads back as true.
        symmetric = PlayerPrefs.GetInt(P + "symmetric", symmetric ? 1 : 0) == 1;
        invert = PlayerPrefs.GetInt(P + "invert", invert ? 1 : 0) == 1;
        blurPx = Mathf.Clamp(PlayerPrefs.GetInt(P + "blur", blurPx), 0, 16);
        detailPct = Mathf.Clamp(PlayerPrefs.GetFloat(P + "detail", detailPct), minDetailPct, maxDetailPct);
        maxTrisK = Mathf.Clamp(PlayerPrefs.GetFloat(P + "maxtris", maxTrisK), minTrisK, maxTrisKLimit);
        topAngleDeg = Mathf.Clamp(PlayerPrefs.GetFloat(P + "top", topAngleDeg), 0f, 90f);
        bottomAngleDeg = Mathf.Clamp(PlayerPrefs.GetFloat(P + "bottom", bottomAngleDeg), 0f, 90f);
        blendPower = Mathf.Clamp(PlayerPrefs.GetFloat(P + "blend", blendPower), 1f, 16f);
        // Cap angle is kept between 10 and 89 degrees, unlike the 0..90 top and bottom angles, so
        // it never reaches either end.
        capAngleDeg = Mathf.Clamp(PlayerPrefs.GetFloat(P + "cap", capAngleDeg), 10f, 89f);
    }

    /// <summary>Remembered across sessions - every control reloads where the user left it.</summary>
    public void Save()
    {
        PlayerPrefs.SetInt(P + "map", mapChoice);
        // A null path is saved as "", so the next Load gets a string back.
        PlayerPrefs.SetString(P + "image", imagePath ?? "");
        PlayerPrefs.SetInt(P + "projection", projection);
        PlayerPrefs.SetFloat(P + "repeats", repeats);
        PlayerPrefs.SetFloat(P + "uvrepeats", uvRepeats);
        PlayerPrefs.SetFloat(P + "rotation", rotationDeg);
        PlayerPrefs.SetFloat(P + "offsetu", offsetU);
        PlayerPrefs.SetFloat(P + "offsetv", offsetV);
        PlayerPrefs.SetFloat(P + "depth", depthPct);
        PlayerPrefs.SetInt(P + "symmetric", symmetric ? 1 : 0);
        PlayerPrefs.SetInt(P + "invert", invert ? 1 : 0);
        PlayerPrefs.SetInt(P + "blur", blurPx);
        PlayerPrefs.SetFloat(P + "detail", detailPct);
        PlayerPrefs.SetFloat(P + "maxtris", maxTrisK);
        PlayerPrefs.SetFloat(P + "top", topAngleDeg);
        PlayerPrefs.SetFloat(P + "bottom", bottomAngleDeg);
        PlayerPrefs.SetFloat(P + "blend", blendPower);
        PlayerPrefs.SetFloat(P + "cap", capAngleDeg);
    }

    /// <summary>The projection as the strip's enum.</summary>
    public TexturizeProjection Projection => (TexturizeProjection)Mathf.Clamp(projection, 0, 7);
}
