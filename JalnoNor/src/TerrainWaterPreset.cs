/*
 * Builds water looks and pushes them onto a material. Make starts from the field initialisers,
 * which are the river look, and overwrites only the fields a stream or pond changes. Apply then
 * copies every field except name into the same-named underscore-prefixed material property.
 * Colours are stored as hex strings and parsed by Hex on each Apply. Callers can adjust fields
 * between Make and Apply, because nothing is written to the material until Apply runs.
 */
using UnityEngine;

// A flowing-water preset for the Terrain water material: a set of look values that Apply writes onto a material.
public class TerrainWaterPreset
{
    /// <summary>
    /// These indices select a look in Make, and LookNames is read with the same indices, so the two
    /// must stay in the same order.
    /// </summary>
    public const int LookRiver = 0;
    public const int LookStream = 1;
    public const int LookPond = 2;

    public static readonly string[] LookNames = { "River", "Stream", "Pond" };

    /// <summary>
    /// Any value other than LookStream or LookPond, including LookRiver and out-of-range numbers,
    /// returns the untouched river defaults.
    /// </summary>
    public static TerrainWaterPreset Make(int look)
    {
        var p = new TerrainWaterPreset();

        // Base values are the river. Stream and Pond each override what actually differs.
        if (look == LookStream)
        {
            // Fields not assigned in this branch, such as rippleScale2, the sky and sun colours,
            // reflectStrength and the specular values, keep their river values.
            p.name = "Stream";
            p.flowSpeed = 0.9f;
            p.rippleScale = 0.6f; p.rippleStrength = 0.6f;
            p.rippleSpeed2 = 2f;
            p.waveHeight = 0.012f; p.waveScale = 3.5f; p.waveSpeed = 2.2f;
            p.shallowColor = "#79c7bd"; p.deepColor = "#2a6a72"; p.depthFalloff = 2.6f;
            // A stream is shallow and clear.
            p.clarity = 0.5f; p.refractStrength = 0.045f;
            p.foamDepth = 0.30f; p.foamAmount = 1.3f; p.foamScale = 0.8f;
            p.streakAmount = 0.7f;
            p.causticStrength = 1.3f; p.causticScale = 0.6f; p.causticSpeed = 0.2f;
        }
        else if (look == LookPond)
        {
            p.name = "Pond";
            // At 0.06 against the river's 0.5, the ripples move about twelve times slower.
            p.flowSpeed = 0.06f;       // near-still: a pond drifts, a river runs
            p.rippleScale = 0.3f; p.rippleStrength = 0.35f;
            p.rippleScale2 = 1.4f; p.rippleSpeed2 = 0.8f;
            p.waveHeight = 0.006f; p.waveScale = 1.2f; p.waveSpeed = 0.6f;
            p.shallowColor = "#6a9a6c"; p.deepColor = "#17322c"; p.depthFalloff = 2.2f;
            p.clarity = 1.6f; p.refractStrength = 0.02f;
            p.reflectStrength = 0.9f; p.fresnelPower = 3.2f;
            p.specPower = 320f; p.specStrength = 0.3f;
            p.foamDepth = 0.08f; p.foamAmount = 0.35f; p.foamScale = 0.4f;
            // Zero streakAmount removes streaks entirely for the pond, while the other two looks
            // keep some.
            p.streakAmount = 0f;
            p.causticStrength = 0.5f; p.causticScale = 0.25f; p.causticSpeed = 0.05f;
        }

        return p;
    }

    public string name = "River";

    // --- Flow ---
    public float flowSpeed = 0.5f;

    // --- Ripples: two scales so it never reads as a single tiled tile ---
    public float rippleScale = 0.35f;
    public float rippleStrength = 0.4f;
    public float rippleScale2 = 1.9f;
    public float rippleSpeed2 = 1.4f;

    // --- Swell, independent of flow ---
    public float waveHeight = 0.02f;
    public float waveScale = 1.6f;
    public float waveSpeed = 1.2f;

    // --- Colour ---
    public string shallowColor = "#5fb8b0";
    public string deepColor = "#143f52";
    public float depthFalloff = 1.6f;
    public float clarity = 0.9f;
    public float refractStrength = 0.03f;

    // --- Highlights ---
    public string skyColor = "#8fc3e8";
    public string horizonColor = "#c3d5e2";
    public float fresnelPower = 4f;
    public float reflectStrength = 0.75f;
    public string sunColor = "#fff2d6";
    public float specPower = 220f;
    public float specStrength = 0.35f;

    // --- Foam ---
    public string foamColor = "#eef6f6";
    public float foamDepth = 0.22f;
    public float foamAmount = 0.9f;
    public float foamScale = 0.5f;
    public float streakAmount = 0.4f;

    // --- Caustics ---
    public float causticStrength = 0.9f;
    public float causticScale = 0.35f;
    public float causticSpeed = 0.12f;

    /// <summary>
    /// Make never sets these two, so they stay at 0 unless a caller assigns them before Apply.
    /// </summary>
    public float envReflect;
    public float debugView;

    /// <summary>
    /// A null material is ignored. Calling Apply again overwrites every property it sets, so it can
    /// be re-run after any field edit.
    /// </summary>
    public void Apply(Material m)
    {
        if (m == null) return;
        // How fast the ripples travel downstream.
        m.SetFloat("_FlowSpeed", flowSpeed);

        m.SetFloat("_RippleScale", rippleScale);
        m.SetFloat("_RippleStrength", rippleStrength);
        m.SetFloat("_RippleScale2", rippleScale2);
        m.SetFloat("_RippleSpeed2", rippleSpeed2);

        m.SetFloat("_WaveHeight", waveHeight);
        m.SetFloat("_WaveScale", waveScale);
        m.SetFloat("_WaveSpeed", waveSpeed);

        m.SetColor("_ShallowColor", Hex(shallowColor));
        m.SetColor("_DeepColor", Hex(deepColor));
        m.SetFloat("_DepthFalloff", depthFalloff);
        m.SetFloat("_Clarity", clarity);
        m.SetFloat("_RefractStrength", refractStrength);

        m.SetColor("_SkyColor", Hex(skyColor));
        m.SetColor("_HorizonColor", Hex(horizonColor));
        m.SetFloat("_FresnelPower", fresnelPower);
        m.SetFloat("_ReflectStrength", reflectStrength);
        m.SetFloat("_EnvReflect", envReflect);
        m.SetColor("_SunColor", Hex(sunColor));
        m.SetFloat("_SpecPower", specPower);
        m.SetFloat("_SpecStrength", specStrength);

        m.SetColor("_FoamColor", Hex(foamColor));
        m.SetFloat("_FoamDepth", foamDepth);
        m.SetFloat("_FoamAmount", foamAmount);
        m.SetFloat("_FoamScale", foamScale);
        m.SetFloat("_StreakAmount", streakAmount);

        m.SetFloat("_CausticStrength", causticStrength);
        m.SetFloat("_CausticScale", causticScale);
        m.SetFloat("_CausticSpeed", causticSpeed);

        m.SetFloat("_DebugView", debugView);

        // Base colour: midway between the shallow and deep colours.
        m.SetColor("_BaseColor", Color.Lerp(Hex(shallowColor), Hex(deepColor), 0.5f));
    }

    /// <summary>
    /// Null, empty or unparseable strings give gray instead of throwing, so a typo in a colour
    /// field shows up as gray water rather than an error.
    /// </summary>
    public static Color Hex(string hex)
    {
        return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.gray;
    }
}
