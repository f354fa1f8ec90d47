/*
 * Keeps the brush gradient's settings and keeps the GradientRamp and GradientPresetLibrary
 * components on the same object in step with them. The setters change the ramp or the fields, then
 * run Commit, which copies the end-stop RGB back into startColor/endColor, publishes the ramp
 * texture and on-flag as shader globals, saves to prefs when asked and raises OnGradientChanged.
 * Some setters (on/off, fill mode, brush length) save their own pref and raise the event directly.
 * The start and end alphas live only in startColor.a and endColor.a and are laid over the ramp's
 * RGB. LoadFromPrefs runs from Awake and reads prefs only on its first call. ReleaseLive and
 * FindLive find the non-draft instance from static code.
 */
using System;
using UnityEngine;

/// <summary>
/// Brush gradient settings: a multi-stop colour ramp with start/end alphas, fill mode
/// and brush length. Draft instances never save to prefs and never push the global
/// shader state.
/// </summary>
public class GradientManager : MonoBehaviour
{
    /// <summary>
    /// Saved to prefs as 1 for Radial and 0 for Drag.
    /// </summary>
    public enum FillMode { Drag = 0, Radial = 1 }

    /// <summary>Which stop the color/alpha controls edit. Start and End alias stops 0
    /// and Count-1.</summary>
    public enum EditTarget { Start = 0, End = 1, Stop = 2 }

    public bool gradientOn = false;

    public Color startColor = Color.white;
    public Color endColor = Color.black;

    public FillMode fillMode = FillMode.Drag;
    public EditTarget editTarget = EditTarget.Start;
    /// <summary>
    /// ClampSelection keeps this within 0..StopCount-1 and sets editTarget from it.
    /// </summary>
    public int selectedStop = 0;

    // Stop 0 mirrors startColor, stop Count-1 mirrors endColor; SyncEndsFromRamp() keeps
    // them in step. startColor.a / endColor.a hold the two end alphas.
    public GradientRamp ramp;
    public GradientPresetLibrary presets;
    /// <summary>
    /// -1 means "Custom"; any edit that changes a stop's RGB or its layout sets it back to -1.
    /// </summary>
    public int presetIndex = -1;

    // Stroke length in px; one ramp pass per this many px of stroke distance.
    public float brushLengthPx = 600f;
    public const float MinBrushLengthPx = 50f;
    public const float MaxBrushLengthPx = 4000f;

    // Draft instances: never persisted to prefs and never publish shader globals.
    public bool isDraft = false;

    // True while the ramp is published to the shader globals.
    public bool rampPublished = false;

    /// <summary>
    /// This makes LoadFromPrefs read prefs only once; later calls only make sure the parts exist.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Cache for ReleaseLive; it is looked up again when it is null or points at a draft.
    /// </summary>
    private static GradientManager cachedLive;

    /// <summary>
    /// Raised by the setters and by Commit; LoadFromPrefs does not raise it.
    /// </summary>
    public event Action OnGradientChanged;

    public static readonly int RampTexId = Shader.PropertyToID("_MP_GradRamp");
    public static readonly int RampOnId = Shader.PropertyToID("_MP_GradRampOn");

    void Awake()
    {
        LoadFromPrefs();
    }

    public bool UseRamp
    {
        // Only three or more stops count as a ramp, so a plain two-colour gradient never turns the
        // shader's ramp flag on, even with gradientOn set.
        get { return ramp != null && ramp.Count > 2; }
    }

    public int StopCount
    {
        // Without a ramp this reports 2, matching the plain start/end pair.
        get { return ramp != null ? ramp.Count : 2; }
    }

    public string PresetName
    {
        get
        {
            if (presets == null || presetIndex < 0 || presetIndex >= presets.Count) return "Custom";
            return presets.NameOf(presetIndex);
        }
    }

    // ------------------------------------------------------------------
    // Persistence
    // ------------------------------------------------------------------

    public void LoadFromPrefs()
    {
        // EnsureParts runs before the loaded check, so the components exist even on repeat calls.
        EnsureParts();

        if (loaded) return;
        loaded = true;

        gradientOn = UserPreferences.GetGradientOn(false);
        startColor = UserPreferences.GetGradientStart(Color.white);
        endColor = UserPreferences.GetGradientEnd(Color.black);
        // A saved 1 means Radial; any other value falls back to Drag.
        fillMode = UserPreferences.GetGradientFillMode(0) == 1 ? FillMode.Radial : FillMode.Drag;

        // Without saved stops, the ramp is built from the two saved colors.
        if (!ramp.SetFromText(UserPreferences.GetGradientStops("")))
        {
            ramp.SetTwoColor(startColor, endColor);
        }
        presetIndex = UserPreferences.GetGradientPreset(-1);

        // A saved value out of range is clamped, so 10 becomes 50 and 9000 becomes 4000.
        brushLengthPx = Mathf.Clamp(
            UserPreferences.GetGradientBrushLength(brushLengthPx),
            MinBrushLengthPx, MaxBrushLengthPx);

        // The start and end RGB come from the loaded ramp, while their alphas keep the saved
        // colours' values.
        SyncEndsFromRamp();
        selectedStop = 0;
        editTarget = EditTarget.Start;

        PushShaderGlobals();
    }

    private void EnsureParts()
    {
        if (ramp == null) ramp = GetComponent<GradientRamp>();
        if (ramp == null) ramp = gameObject.AddComponent<GradientRamp>();
        if (presets == null) presets = GetComponent<GradientPresetLibrary>();
        if (presets == null) presets = gameObject.AddComponent<GradientPresetLibrary>();
        // The ramp is baked when it has no texture yet, so PushShaderGlobals never publishes a
        // null texture because of a missing bake.
        if (ramp.texture == null) ramp.Bake();
    }

    // ------------------------------------------------------------------
    // Brush length
    // ------------------------------------------------------------------

    public void SetBrushLength(float px)
    {
        // For example, 6000 is clamped to 4000 before it is saved and used.
        brushLengthPx = Mathf.Clamp(px, MinBrushLengthPx, MaxBrushLengthPx);
        if (!isDraft) UserPreferences.SaveGradientBrushLength(brushLengthPx);
        Raise();
    }

    /// <summary>Stroke distance in px to the ping-pong coordinate 0 -> 1 -> 0,
    /// one leg per brushLengthPx.</summary>
    public float BrushStrokeT(float distancePx)
    {
        // Worked example with 600 px: 300 px gives 0.5, 600 gives 1, 900 gives 1.5, which
        // ping-pongs to 0.5 on the way back, and 1200 gives 0. Negative distances give 0, and the
        // floor of 1 prevents a divide by zero.
        float L = Mathf.Max(1f, brushLengthPx);
        return Mathf.PingPong(Mathf.Max(0f, distancePx) / L, 1f);
    }

    public void SetGradientOn(bool on)
    {
        gradientOn = on;
        if (!isDraft)
        {
            UserPreferences.SaveGradientOn(on);
        }
        PushShaderGlobals();
        Raise();
    }

    // --- Endpoint colors: stops 0 and Count-1. ---

    public void SetStartColor(Color c)
    {
        EnsureParts();
        // The preset is dropped only when some RGB channel moves by 0.002 or more, so alpha-only
        // changes made through SetStartAlpha keep the preset.
        if (!SameRGB(ramp.stopColors[0], c)) presetIndex = -1;
        startColor = c;
        ramp.SetStopColor(0, c);
        Commit(true);
    }

    public void SetEndColor(Color c)
    {
        EnsureParts();
        int last = ramp.Count - 1;
        if (!SameRGB(ramp.stopColors[last], c)) presetIndex = -1;
        endColor = c;
        ramp.SetStopColor(last, c);
        Commit(true);
    }

    public void SetStartAlpha(float a)
    {
        // The RGB is kept and only the alpha changes, clamped to 0..1.
        SetStartColor(new Color(startColor.r, startColor.g, startColor.b, Mathf.Clamp01(a)));
    }

    public void SetEndAlpha(float a)
    {
        SetEndColor(new Color(endColor.r, endColor.g, endColor.b, Mathf.Clamp01(a)));
    }

    // ------------------------------------------------------------------
    // Stops
    // ------------------------------------------------------------------

    public void SetGradient(Color start, Color end, string stopsText)
    {
        EnsureParts();
        // Text that cannot be parsed falls back to a two-stop ramp; the ramp supplies the RGB and
        // the arguments supply only the end alphas.
        if (!ramp.SetFromText(stopsText)) ramp.SetTwoColor(start, end);
        startColor = new Color(ramp.stopColors[0].r, ramp.stopColors[0].g, ramp.stopColors[0].b, start.a);
        Color lastColor = ramp.stopColors[ramp.Count - 1];
        endColor = new Color(lastColor.r, lastColor.g, lastColor.b, end.a);
        presetIndex = -1;
        ClampSelection();
        Commit(true);
    }

    public void SetFillMode(FillMode mode)
    {
        fillMode = mode;
        if (!isDraft)
        {
            UserPreferences.SaveGradientFillMode(mode == FillMode.Radial ? 1 : 0);
        }
        Raise();
    }

    public void SetEditTarget(EditTarget target)
    {
        // The Stop target leaves selectedStop as it is; ClampSelection then sets editTarget from
        // the index.
        if (target == EditTarget.Start) selectedStop = 0;
        else if (target == EditTarget.End) selectedStop = StopCount - 1;
        ClampSelection();
        Raise();
    }

    public void SelectStop(int i)
    {
        selectedStop = i;
        ClampSelection();
        Raise();
    }

    public Color ActiveEditColor()
    {
        EnsureParts();
        // The end stops return the manager's colours, which carry the end alphas; middle stops
        // return the ramp's own colour.
        if (selectedStop <= 0) return startColor;
        if (selectedStop >= ramp.Count - 1) return endColor;
        return ramp.stopColors[selectedStop];
    }

    public void SetActiveEditColor(Color c)
    {
        EnsureParts();
        // Only the RGB of c is used at the ends, and the current end alpha is kept.
        if (selectedStop <= 0) { SetStartColor(new Color(c.r, c.g, c.b, startColor.a)); return; }
        if (selectedStop >= ramp.Count - 1) { SetEndColor(new Color(c.r, c.g, c.b, endColor.a)); return; }
        if (!SameRGB(ramp.stopColors[selectedStop], c)) presetIndex = -1;
        ramp.SetStopColor(selectedStop, c);
        Commit(true);
    }

    public int AddStop(float t)
    {
        EnsureParts();
        int i = ramp.AddStop(t);
        // A negative index from the ramp means the stop was not added, and nothing else changes.
        if (i < 0) return -1;
        presetIndex = -1;
        selectedStop = i;
        ClampSelection();
        Commit(true);
        return i;
    }

    public bool RemoveStop(int i)
    {
        EnsureParts();
        if (!ramp.RemoveStop(i)) return false;
        presetIndex = -1;
        // The selection stays on the same stop when an earlier one is removed; for example, with
        // stop 2 selected, removing stop 1 selects 1. Removing the selected stop moves the
        // selection one step down, but never below 0.
        if (selectedStop >= i) selectedStop = Mathf.Max(0, selectedStop - 1);
        ClampSelection();
        Commit(true);
        return true;
    }

    public int MoveStop(int i, float t, bool persist)
    {
        EnsureParts();
        // The ramp returns the stop's index after the move, and the selection follows the moved
        // stop. With persist false the change is still published and raised but not saved.
        int now = ramp.MoveStop(i, t);
        if (selectedStop == i) selectedStop = now;
        ClampSelection();
        Commit(persist);
        return now;
    }

    public bool ApplyPreset(int i)
    {
        EnsureParts();
        Color[] stops;
        float[] t;
        if (!presets.GetPreset(i, out stops, out t)) return false;
        ramp.SetStops(stops, t);
        presetIndex = i;
        selectedStop = 0;
        ClampSelection();
        Commit(true);
        return true;
    }

    public void Reverse()
    {
        EnsureParts();
        ramp.Reverse();
        // The end alphas are swapped along with the ramp, and the selection is mirrored; with 4
        // stops, stop 1 becomes stop 2.
        float a0 = startColor.a;
        startColor.a = endColor.a;
        endColor.a = a0;
        selectedStop = ramp.Count - 1 - selectedStop;
        ClampSelection();
        Commit(true);
    }

    /// <summary>Whole-setting copy. Prefs are written once, at the end.</summary>
    public void CopyFrom(GradientManager src)
    {
        if (src == null || src == this) return;

        EnsureParts();
        Color start = src.startColor;
        Color end = src.endColor;
        // The ramp is rebuilt from the source's stop text, so the two instances never share one
        // ramp object.
        if (!ramp.SetFromText(src.StopsText())) ramp.SetTwoColor(start, end);
        startColor = new Color(ramp.stopColors[0].r, ramp.stopColors[0].g, ramp.stopColors[0].b, start.a);
        Color lastColor = ramp.stopColors[ramp.Count - 1];
        endColor = new Color(lastColor.r, lastColor.g, lastColor.b, end.a);
        presetIndex = src.presetIndex;
        fillMode = src.fillMode;
        gradientOn = src.gradientOn;
        brushLengthPx = src.brushLengthPx;
        ClampSelection();
        editTarget = selectedStop <= 0 ? EditTarget.Start
            : (selectedStop >= ramp.Count - 1 ? EditTarget.End : EditTarget.Stop);

        // Only the fields that Commit does not save are written here; Commit(true) then saves the
        // colours, stops and preset.
        if (!isDraft)
        {
            UserPreferences.SaveGradientOn(gradientOn);
            UserPreferences.SaveGradientFillMode(fillMode == FillMode.Radial ? 1 : 0);
            UserPreferences.SaveGradientBrushLength(brushLengthPx);
        }
        Commit(true);
    }

    public bool SameAs(GradientManager o)
    {
        if (o == null) return false;
        if (gradientOn != o.gradientOn || fillMode != o.fillMode) return false;
        // The brush lengths must match within 0.5 px and the alphas within 0.002, while the stops
        // must match exactly as text.
        if (Mathf.Abs(brushLengthPx - o.brushLengthPx) > 0.5f) return false;
        if (Mathf.Abs(startColor.a - o.startColor.a) > 0.002f) return false;
        if (Mathf.Abs(endColor.a - o.endColor.a) > 0.002f) return false;
        return StopsText() == o.StopsText();
    }

    /// <summary>Force the live gradient off and repush the shared shader state.</summary>
    public static void ReleaseLive(string why)
    {
        // Only the non-draft instance is turned off, through SetGradientOn, which also saves the
        // pref and repushes the globals.
        if (cachedLive == null || cachedLive.isDraft) cachedLive = FindLive();
        if (cachedLive != null && cachedLive.gradientOn) cachedLive.SetGradientOn(false);
    }

    public static GradientManager FindLive()
    {
        // The true argument makes the search include inactive objects; the first non-draft
        // instance found is returned.
        GradientManager[] all = FindObjectsOfType<GradientManager>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && !all[i].isDraft) return all[i];
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Shader feed. Global pair: _MP_GradRamp + _MP_GradRampOn.
    // Draft instances don't publish.
    // ------------------------------------------------------------------

    public string StopsText()
    {
        EnsureParts();
        return ramp.ToText();
    }

    /// <summary>Ramp color at t with startColor.a / endColor.a interpolated between the
    /// ends. At 2 stops this matches Color.Lerp(startColor, endColor, t).</summary>
    public Color Evaluate(float t)
    {
        t = Mathf.Clamp01(t);
        // Without a ramp this is a plain lerp between the two end colours.
        Color c = ramp != null ? ramp.EvaluateRGB(t) : Color.Lerp(startColor, endColor, t);
        // The alpha is always a linear blend of the two end alphas, whatever the stop count; start
        // 1, end 0 and t 0.25 give 0.75.
        c.a = Mathf.Lerp(startColor.a, endColor.a, t);
        return c;
    }

    public void PushShaderGlobals()
    {
        EnsureParts();
        if (isDraft) return;

        bool on = gradientOn && UseRamp;
        // The texture is published even while the gradient is off; the float flag alone tells the
        // shader whether to use it.
        Shader.SetGlobalTexture(RampTexId, ramp.texture);
        Shader.SetGlobalFloat(RampOnId, on ? 1f : 0f);
        rampPublished = on;
    }

    // ------------------------------------------------------------------
    // Commit
    // ------------------------------------------------------------------

    private void Commit(bool persist)
    {
        // The ends are synced first, so the saved start and end colours match the ramp that is
        // published.
        SyncEndsFromRamp();
        PushShaderGlobals();
        if (persist && !isDraft)
        {
            UserPreferences.SaveGradientStart(startColor);
            UserPreferences.SaveGradientEnd(endColor);
            UserPreferences.SaveGradientStops(ramp.ToText());
            UserPreferences.SaveGradientPreset(presetIndex);
        }
        Raise();
    }

    private void SyncEndsFromRamp()
    {
        Color first = ramp.stopColors[0];
        Color last = ramp.stopColors[ramp.Count - 1];
        // The RGB comes from the ramp's end stops, and the alphas are kept unchanged.
        startColor = new Color(first.r, first.g, first.b, startColor.a);
        endColor = new Color(last.r, last.g, last.b, endColor.a);
    }

    private void ClampSelection()
    {
        int n = StopCount;
        // With 2 stops the index can only be 0 (Start) or 1 (End); a middle index maps to Stop.
        selectedStop = Mathf.Clamp(selectedStop, 0, n - 1);
        if (selectedStop == 0) editTarget = EditTarget.Start;
        else if (selectedStop == n - 1) editTarget = EditTarget.End;
        else editTarget = EditTarget.Stop;
    }

    private static bool SameRGB(Color a, Color b)
    {
        // Alpha is ignored, so changing only the alpha never counts as a colour change.
        return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f;
    }

    private void Raise()
    {
        if (OnGradientChanged != null) OnGradientChanged();
    }
}
