using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The app's one interface accent. A hue, saturation and brightness (kept in UserPreferences)
/// give every themed colour: the accent itself, a vivid variant for text and edges, and
/// translucent fills. Elements carrying the accent-* classes are painted with inline styles by
/// Apply/Reapply, since the panels are built in code and no stylesheet paints them.
/// </summary>
public class UIThemeController : MonoBehaviour
{
    /// <summary>Accent hue, 0..1. The default is the project orange.</summary>
    [Range(0f, 1f)] public float hue = 0.0784f;
    [Range(0f, 1f)] public float saturation = 0.85f;
    [Range(0f, 1f)] public float brightness = 1f;

    /// <summary>Alphas of the translucent accent washes.</summary>
    public float softAlpha = 0.14f;
    public float fillAlpha = 0.28f;
    public float fillBrightAlpha = 0.5f;
    public float borderAlpha = 0.55f;

    static UIThemeController instance;

    /// <summary>The scene has no saved objects, so the theme makes itself after the scene loads.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        if (instance != null || FindObjectOfType<UIThemeController>(true) != null) return;
        var go = new GameObject("UITheme");
        DontDestroyOnLoad(go);
        go.AddComponent<UIThemeController>();
    }

    void Awake()
    {
        if (instance == null) instance = this;
        if (UserPreferences.HasInterfaceColor())
        {
            hue = Mathf.Repeat(UserPreferences.GetTintHue(hue), 1f);
            saturation = Mathf.Clamp01(UserPreferences.GetTintSaturation(saturation));
            brightness = Mathf.Clamp01(UserPreferences.GetTintValue(brightness));
        }
    }

    void Start()
    {
        Apply();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Color currentAccent => GetAccent();

    public Color GetAccent()
    {
        return Color.HSVToRGB(hue, saturation, brightness);
    }

    /// <summary>The accent pushed to full value and a little more saturation, for text, icons and edges.</summary>
    public Color GetAccentVivid()
    {
        return Color.HSVToRGB(hue, Mathf.Clamp01(saturation * 1.1f), Mathf.Max(brightness, 0.9f));
    }

    public Color GetAccentFill()
    {
        return WithAlpha(GetAccent(), fillAlpha);
    }

    public Color GetAccentFillBright()
    {
        return WithAlpha(GetAccent(), fillBrightAlpha);
    }

    public Color GetAccentSoft()
    {
        return WithAlpha(GetAccent(), softAlpha);
    }

    /// <summary>Changes the accent, saves it and repaints every document.</summary>
    public void SetAccentHSV(float h, float s, float v)
    {
        hue = Mathf.Repeat(h, 1f);
        saturation = Mathf.Clamp01(s);
        brightness = Mathf.Clamp01(v);
        UserPreferences.SaveInterfaceColor(hue, saturation, brightness);
        Apply();
    }

    /// <summary>Rec. 709 relative luminance above the mid point: dark text reads better on it.</summary>
    public bool AccentIsLight(Color c)
    {
        return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b > 0.55f;
    }

    /// <summary>Text colour that reads on a fill of colour c.</summary>
    public Color ContrastText(Color c)
    {
        return AccentIsLight(c) ? new Color(0.08f, 0.08f, 0.09f, 1f) : Color.white;
    }

    /// <summary>An edge for a fill of colour c: darker on light fills, lighter on dark ones.</summary>
    public Color ContrastEdge(Color c)
    {
        Color e = AccentIsLight(c) ? Color.Lerp(c, Color.black, 0.45f) : Color.Lerp(c, Color.white, 0.45f);
        e.a = 1f;
        return e;
    }

    /// <summary>Brand icon colour on the bright accent fill.</summary>
    public Color BrandIconColor()
    {
        return ContrastText(GetAccent());
    }

    public void SetBorderColor(VisualElement e, Color c)
    {
        if (e == null) return;
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    public void SetAccentBorder(VisualElement e, bool on)
    {
        if (e == null) return;
        e.EnableInClassList("accent-border", on);
        if (on) SetBorderColor(e, WithAlpha(GetAccent(), borderAlpha));
        else ClearBorderColor(e);
    }

    public void SetAccentText(VisualElement e, bool on = true)
    {
        if (e == null) return;
        e.EnableInClassList("accent-vivid-fg", on);
        if (on) e.style.color = GetAccentVivid();
        else e.style.color = StyleKeyword.Null;
    }

    public void SetAccentFill(VisualElement e, bool on)
    {
        if (e == null) return;
        e.EnableInClassList("accent-fill", on);
        if (on) e.style.backgroundColor = GetAccentFill();
        else e.style.backgroundColor = StyleKeyword.Null;
    }

    /// <summary>Repaints every UI document's tree.</summary>
    public void Apply()
    {
        foreach (var doc in FindObjectsOfType<UIDocument>(true))
        {
            if (doc != null && doc.rootVisualElement != null) Reapply(doc.rootVisualElement);
        }
    }

    /// <summary>Paints root and its descendants from the accent classes they carry.</summary>
    public void Reapply(VisualElement root)
    {
        if (root == null) return;
        Paint(root);
        for (int i = 0; i < root.childCount; i++) Reapply(root[i]);
    }

    void Paint(VisualElement e)
    {
        Color accent = GetAccent();
        Color vivid = GetAccentVivid();
        Color onFill = ContrastText(accent);

        if (e.ClassListContains("accent-bg")) e.style.backgroundColor = accent;
        else if (e.ClassListContains("accent-fill-bright")) e.style.backgroundColor = GetAccentFillBright();
        else if (e.ClassListContains("accent-fill")) e.style.backgroundColor = GetAccentFill();
        else if (e.ClassListContains("accent-soft-bg")) e.style.backgroundColor = GetAccentSoft();

        if (e.ClassListContains("accent-on-fill")) e.style.color = onFill;
        else if (e.ClassListContains("brand-fg")) e.style.color = BrandIconColor();
        else if (e.ClassListContains("accent-vivid-fg")) e.style.color = vivid;
        else if (e.ClassListContains("accent-fg")) e.style.color = accent;

        if (e.ClassListContains("accent-on-fill-border")) SetBorderColor(e, ContrastEdge(accent));
        else if (e.ClassListContains("accent-vivid-border")) SetBorderColor(e, vivid);
        else if (e.ClassListContains("accent-border")) SetBorderColor(e, WithAlpha(accent, borderAlpha));

        if (e.ClassListContains("accent-on-fill-image") || e.ClassListContains("brand-on-fill-image"))
            e.style.unityBackgroundImageTintColor = onFill;
        else if (e.ClassListContains("accent-vivid-image")) e.style.unityBackgroundImageTintColor = vivid;
        else if (e.ClassListContains("accent-tint-image")) e.style.unityBackgroundImageTintColor = accent;
    }

    static void ClearBorderColor(VisualElement e)
    {
        e.style.borderTopColor = StyleKeyword.Null;
        e.style.borderRightColor = StyleKeyword.Null;
        e.style.borderBottomColor = StyleKeyword.Null;
        e.style.borderLeftColor = StyleKeyword.Null;
    }

    static Color WithAlpha(Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }
}
