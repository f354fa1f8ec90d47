using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings > User Interface: the size of the whole interface (the document's panel scale,
/// kept in UserPreferences, first set to fit the screen) and the accent colour's hue,
/// saturation and brightness, which the theme paints everywhere.
/// </summary>
public class UIScaleSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;
    public float minPercent = 50f;
    public float maxPercent = 200f;
    public float stepPercent = 5f;
    /// <summary>The layout size at which a scale of 1 fills the screen.</summary>
    public Vector2 referenceSize = new Vector2(1920f, 1080f);

    /// <summary>Bumped when the auto-fit rule changes, so stored sizes from an older rule are refitted once.</summary>
    const int AutoFitGeneration = 1;

    UIDocument uiDocument;
    float scale = 1f;
    SidebarSliderRow.Handle sizeRow;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        bool fresh = !UserPreferences.HasUIScale() || UserPreferences.GetUIScaleAutoFitGen() < AutoFitGeneration;
        scale = ClampScale(fresh ? AutoFitScale() : UserPreferences.GetUIScale(AutoFitScale()));
        if (fresh) UserPreferences.SaveUIScaleAutoFitGen(AutoFitGeneration);
        Apply();
        Build();
    }

    void Build()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement section = uiDocument.rootVisualElement.Q("section-ui-scale");
        if (section == null) return;
        VisualElement body = section is CollapsibleSection c ? c.Content : section;
        sizeRow = SidebarSliderRow.Build(body, "Size", minPercent, maxPercent,
            () => scale * 100f, v => Set(v / 100f), v => Mathf.RoundToInt(v) + "%",
            "How big the whole interface is drawn. Fit sets the size that suits this screen.");
        var fit = new Button(() => Set(AutoFitScale())) { text = "Fit to Screen" };
        fit.AddToClassList("tbtn");
        body.Add(fit);
        if (theme == null) return;
        body.Add(SidebarSliderRow.Heading("ACCENT"));
        SidebarSliderRow.Build(body, "Hue", 0f, 360f, () => theme.hue * 360f,
            v => theme.SetAccentHSV(v / 360f, theme.saturation, theme.brightness), v => Mathf.RoundToInt(v) + "°",
            "The colour of highlights, active buttons and selections.");
        SidebarSliderRow.Build(body, "Saturation", 0f, 100f, () => theme.saturation * 100f,
            v => theme.SetAccentHSV(theme.hue, v / 100f, theme.brightness), v => Mathf.RoundToInt(v) + "%",
            "How strong the accent colour is; 0 is grey.");
        SidebarSliderRow.Build(body, "Brightness", 20f, 100f, () => theme.brightness * 100f,
            v => theme.SetAccentHSV(theme.hue, theme.saturation, v / 100f), v => Mathf.RoundToInt(v) + "%",
            "How light the accent colour is.");
    }

    /// <summary>The scale at which the reference layout fills this screen, on the step grid.</summary>
    public float AutoFitScale()
    {
        float fit = Mathf.Min(Screen.width / Mathf.Max(1f, referenceSize.x), Screen.height / Mathf.Max(1f, referenceSize.y));
        if (fit <= 0f) fit = 1f;
        float step = stepPercent / 100f;
        if (step > 0f) fit = Mathf.Round(fit / step) * step;
        return ClampScale(fit);
    }

    public float ClampScale(float s)
    {
        return Mathf.Clamp(s, minPercent / 100f, maxPercent / 100f);
    }

    public float CurrentScale()
    {
        return scale;
    }

    /// <summary>Sets, applies and saves the interface scale.</summary>
    public void Set(float s)
    {
        scale = ClampScale(s);
        UserPreferences.SaveUIScale(scale);
        Apply();
        if (sizeRow != null) sizeRow.Refresh();
    }

    void Apply()
    {
        if (uiDocument != null && uiDocument.panelSettings != null) uiDocument.panelSettings.scale = scale;
    }
}
