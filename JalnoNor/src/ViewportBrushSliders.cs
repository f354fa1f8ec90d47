/*
 * Builds, once on Start, a translucent vertical bar with two 0..1 sliders over the viewport.
 * Moving the size slider maps its position to a radius on a squared curve and sends it to
 * DecalSettings, PaintEngine and preferences; the opacity slider sends its value unchanged.
 * SyncFromBrush does the reverse mapping with SetValueWithoutNotify, so pulling values in never
 * writes them back out. Every half second Update rereads the saved side and moves the bar if it
 * changed.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The two floating sliders on the viewport edge: brush size (top) and opacity (bottom). They write
/// to DecalSettings, PaintEngine and the saved preferences, and SyncFromBrush pulls the values back
/// when another control changed the brush. The side (0 left, 1 right) is the one
/// BrushSlidersSidePanel saves.
/// </summary>
public class ViewportBrushSliders : MonoBehaviour
{
    public UIDocument uiDocument;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    public float minRadius = 0.0001f;
    public float maxRadius = 1f;
    public int side;

    public VisualElement barRoot;
    public Slider sizeSlider;
    public Slider opacitySlider;

    private float nextSideCheck;

    private void Start()
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>();
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Build();
        SyncFromBrush();
    }

    private void Update()
    {
        // Throttled to two preference reads per second; unscaled time keeps this working when the
        // time scale is zero.
        if (barRoot == null || Time.unscaledTime < nextSideCheck) return;
        nextSideCheck = Time.unscaledTime + 0.5f;
        // Clamped so any stored value other than 0 or 1 turns into the nearer side.
        int s = Mathf.Clamp(UserPreferences.GetBrushSlidersSide(0), 0, 1);
        if (s != side) PlaceOnSide(s);
    }

    private void Build()
    {
        // Builds only once; if barRoot was already assigned, nothing new is created.
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back from the overlay element to the app element, then to the document root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement { name = "viewport-brush-sliders" };
        barRoot.style.position = Position.Absolute;
        // Top at 25% with a height of 50% centres the bar vertically in its host.
        barRoot.style.top = Length.Percent(25);
        barRoot.style.height = Length.Percent(50);
        barRoot.style.width = 28;
        barRoot.style.flexDirection = FlexDirection.Column;
        barRoot.style.alignItems = Align.Center;
        barRoot.style.backgroundColor = new Color(0.1f, 0.11f, 0.13f, 0.75f);
        barRoot.style.borderTopLeftRadius = 6;
        barRoot.style.borderTopRightRadius = 6;
        barRoot.style.borderBottomLeftRadius = 6;
        barRoot.style.borderBottomRightRadius = 6;

        // The size slider's 0..1 position is turned into a radius before it reaches SetSize.
        sizeSlider = MakeSlider("Brush size", v => SetSize(RadiusOf(v)));
        opacitySlider = MakeSlider("Brush opacity", SetOpacity);
        barRoot.Add(sizeSlider);
        barRoot.Add(opacitySlider);
        host.Add(barRoot);
        PlaceOnSide(Mathf.Clamp(UserPreferences.GetBrushSlidersSide(0), 0, 1));
    }

    private Slider MakeSlider(string tip, System.Action<float> changed)
    {
        Slider s = new Slider(0f, 1f, SliderDirection.Vertical);
        s.tooltip = tip;
        s.style.flexGrow = 1;
        s.style.marginTop = 6;
        s.style.marginBottom = 6;
        if (theme != null)
        {
            s.style.color = theme.GetAccent();
        }
        // Fires on user drags; SyncFromBrush uses SetValueWithoutNotify so its updates do not come
        // through here and save again.
        s.RegisterValueChangedCallback(evt => changed(evt.newValue));
        return s;
    }

    private void PlaceOnSide(int s)
    {
        side = s;
        if (barRoot == null) return;
        // One side gets an 8-pixel inset and the other Auto, so the bar hugs either the left or
        // the right edge.
        barRoot.style.left = s == 0 ? new StyleLength(8f) : new StyleLength(StyleKeyword.Auto);
        barRoot.style.right = s == 1 ? new StyleLength(8f) : new StyleLength(StyleKeyword.Auto);
    }

    /// <summary>Moves both sliders to the brush's current size and opacity without raising changes.</summary>
    public void SyncFromBrush()
    {
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>();
        // Without DecalSettings the radius comes from saved preferences; opacity tries PaintEngine
        // first, then preferences.
        float radius = decalSettings != null ? decalSettings.radius : UserPreferences.GetBrushRadius(0.032f);
        float opacity = decalSettings != null ? decalSettings.opacity
            : paintEngine != null ? paintEngine.brushOpacity : UserPreferences.GetBrushOpacity(1f);
        if (sizeSlider != null) sizeSlider.SetValueWithoutNotify(SliderOf(radius));
        // Opacity is clamped to the slider's 0..1 range.
        if (opacitySlider != null) opacitySlider.SetValueWithoutNotify(Mathf.Clamp01(opacity));
    }

    // The size slider is squared so the small radii most strokes use get most of its travel.
    private float RadiusOf(float t)
    {
        // Example with the defaults 0.0001 and 1: t = 0.5 gives 0.0001 + 0.9999 × 0.25 ≈ 0.25, so
        // the lower half of the travel covers radii up to about a quarter of the maximum.
        return Mathf.Lerp(minRadius, maxRadius, t * t);
    }

    private float SliderOf(float radius)
    {
        // Reverse of RadiusOf; InverseLerp clamps to 0..1, so a radius outside min..max pins the
        // slider to an end. A radius of 0.25 gives sqrt(≈0.25) ≈ 0.5.
        return Mathf.Sqrt(Mathf.InverseLerp(minRadius, maxRadius, radius));
    }

    private void SetSize(float radius)
    {
        // Each target is written only if it exists, and the radius is saved in every case.
        if (decalSettings != null) decalSettings.radius = radius;
        if (paintEngine != null) paintEngine.SetBrushSize(radius);
        UserPreferences.SaveBrushRadius(radius);
    }

    private void SetOpacity(float opacity)
    {
        if (decalSettings != null) decalSettings.opacity = opacity;
        if (paintEngine != null) paintEngine.SetBrushOpacity(opacity);
        UserPreferences.SaveBrushOpacity(opacity);
    }
}
