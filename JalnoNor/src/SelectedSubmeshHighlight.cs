using UnityEngine;
using XDPaint;

// Flashes the currently selected layer's triangles on the painted object.
// Uses DrawMesh (per-frame) so the object's own materials stay untouched.
// A pulsing accent overlay makes the selection visible on the model itself.
public class SelectedSubmeshHighlight : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshSelectionController selection;
    // Optional theme: when set, the flash pulses with the *current* theme's accent-vivid
    // color instead of `fallbackColor`, so the whole app shares one accent and a theme swap
    // recolors the selection pulse live. Null keeps the old hardcoded default.
    public UIThemeController theme;

    public bool flashEnabled;
    /// <summary>
    /// Floored at 0.05 s when used, which prevents division by zero in Update.
    /// </summary>
    public float flashSeconds = 1.1f;
    public float peakAlpha = 0.38f;
    public Color fallbackColor = new Color(0.18f, 0.9f, 0.79f, 1f);

    // When true, the per-frame selection-flash tint stops drawing (and flash state stops
    // advancing) without tearing down the component's references or its wiring;
    // honoring UI-hidden capture mode.
    public bool captureHidden;

    /// <summary>
    /// -1 means no flash is running.
    /// </summary>
    int flashIndex = -1;
    float flashStart = -999f;
    // Standard flashes fire a single pulse; FlashPulses uses a multi-pulse variant.
    float pulseSeconds = 1f;
    int pulseCount;
    Material tintMaterial;
    MaterialPropertyBlock props;

    /// <summary>
    /// Calling this more than once subscribes the handler again, so each selection change would be
    /// handled several times.
    /// </summary>
    public void Initialize()
    {
        // Fall back to the scene's theme when none was assigned.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (selection != null) selection.OnSelectionChanged += OnSelectionChanged;
    }

    void OnDestroy()
    {
        if (selection != null) selection.OnSelectionChanged -= OnSelectionChanged;
        if (tintMaterial != null) Destroy(tintMaterial);
    }

    void OnSelectionChanged(int index)
    {
        Flash(index);
    }

    public void Flash(int index)
    {
        if (!flashEnabled) return;
        // Negative indices mean no selection and cancel nothing; any running flash keeps going.
        if (index < 0) return;
        pulseCount = 0; // standard flash: single pulse.
        flashIndex = index;
        flashStart = Time.time;
    }

    // Multi-pulse flash for emphasis: we pulse the tint a few times over
    // `seconds` and let it fade out at the end.
    public void FlashPulses(int index, int pulses, float seconds)
    {
        // Unlike Flash, this ignores flashEnabled, so emphasis pulses play even when normal
        // flashes are off.
        if (index < 0) return;
        pulseCount = Mathf.Max(1, pulses);
        // Example: 3 pulses over 1.2 s gives three 0.4 s sine humps.
        pulseSeconds = Mathf.Max(0.1f, seconds);
        flashIndex = index;
        flashStart = Time.time;
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    void Update()
    {
        // Capture-hidden mode: stop drawing the per-frame DrawMesh selection tint AND hold
        // off advancing/clearing flash state. Teardown of references and theme wiring
        // lives in OnDestroy and Initialize and is unaffected.
        if (captureHidden) return;

        // Flash time keeps advancing while painting is off, so a flash can expire unseen.
        if (flashIndex < 0 || paintEngine == null || !paintEngine.isPainting) return;
        float seconds = pulseCount > 0 ? pulseSeconds : Mathf.Max(0.05f, flashSeconds);

        float t = (Time.time - flashStart) / seconds;
        // Ends the flash and resets it to the single-pulse mode.
        if (t >= 1f)
        {
            flashIndex = -1;
            pulseCount = 0;
            return;
        }

        // Resolve the accent once per frame from the current theme so the flash tracks theme
        // swaps live.
        Material mat = GetTintMaterial();
        if (mat == null) return;
        if (props == null) props = new MaterialPropertyBlock();
        Color accent = theme != null ? theme.GetAccentVivid() : fallbackColor;

        float alpha;
        if (pulseCount > 0)
        {
            // Sine pulse train: each repeat ramps 0 -> peakAlpha -> 0.
            float repeat = Mathf.Repeat(t * pulseCount, 1f);
            // Sine over half a period, so each hump starts and ends at zero alpha.
            alpha = peakAlpha * Mathf.Sin(repeat * Mathf.PI);
        }
        else
        {
            // Single pulse: a linear fade from peakAlpha down to 0.
            alpha = peakAlpha * (1f - t);
        }
        DrawTint(flashIndex, new Color(accent.r, accent.g, accent.b, alpha), mat);
    }

    void DrawTint(int positional, Color color, Material mat)
    {
        PaintManager manager = paintEngine.GetPaintManagerByIndex(positional);
        if (manager == null || manager.ObjectForPainting == null) return;

        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(manager);
        if (mesh == null) return;

        // Clamping keeps an out-of-range SubMesh from indexing past the mesh's submeshes.
        int subMesh = Mathf.Clamp(manager.SubMesh, 0, mesh.subMeshCount - 1);

        Renderer render = manager.ObjectForPainting.GetComponent<Renderer>();
        if (render != null && !render.enabled) return;

        // Both names are set so the color reaches URP Unlit (_BaseColor) and the built-in
        // fallbacks (_Color).
        props.SetColor("_BaseColor", color);
        props.SetColor("_Color", color);

        // Uses the object's own layer so the same cameras render the tint as the object.
        Graphics.DrawMesh(
            mesh,
            manager.ObjectForPainting.transform.localToWorldMatrix,
            mat,
            manager.ObjectForPainting.layer,
            null,
            subMesh,
            props
        );
    }

    Material GetTintMaterial()
    {
        // Created lazily and kept; OnDestroy destroys it.
        if (tintMaterial != null) return tintMaterial;

        // Tried in order, with the first shader found winning; null is returned when none is
        // present, which disables the tint.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;

        tintMaterial = new Material(shader);
        // URP Unlit exposes _Surface, _SrcBlend and _DstBlend as floats:
        // transparent surface, standard alpha blend, Z write off so the tint
        // composites over the object's textures.
        if (tintMaterial.HasProperty("_Surface"))  tintMaterial.SetFloat("_Surface", 1f);
        if (tintMaterial.HasProperty("_Blend"))    tintMaterial.SetFloat("_Blend", 0f);
        if (tintMaterial.HasProperty("_SrcBlend")) tintMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (tintMaterial.HasProperty("_DstBlend")) tintMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (tintMaterial.HasProperty("_ZWrite"))   tintMaterial.SetFloat("_ZWrite", 0f);
        tintMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        tintMaterial.DisableKeyword("_ALPHATEST_ON");

        // Render in the standard transparent queue so the tint composes after
        // the object's opaque draws without altering its own materials.
        tintMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        return tintMaterial;
    }
}
