using UnityEngine;
using UnityEngine.UIElements;

// The viewport-anchored Gradient button. Clicking it toggles the Gradient Settings window
// (GradientWindowController.Toggle). The glyph is a thin dark-to-light ramp bar drawn as a
// child element of the button.
//
// Look states: open draws the glyph at full opacity with an accent border and gives the
// button the accent-vivid border; closed is the calm pair (dimmed glyph, default border).
public class GradientWindowFab : MonoBehaviour
{
    public GradientWindowController gradientWindow;
    public UIThemeController theme;

    public UnityEngine.UIElements.Button fab;
    public UnityEngine.UIElements.VisualElement glyph;

    public bool shownOpen;

    public int glyphWidth = 18;
    public int glyphHeight = 10;
    const int RampTexels = 32;
    Texture2D rampTex;

    /// <summary>
    /// Stays false until SetLook runs, so the first Update repaints even when the window's state
    /// already matches the default of shownOpen.
    /// </summary>
    bool looked;                        // False until the first SetLook - forces one repaint on Initialize

    public void Initialize(UIDocument doc, GradientWindowController window)
    {
        gradientWindow = window;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // With no document there is no button to bind, and the ramp texture is never created,
        // which leaves OnDestroy nothing to free.
        if (doc == null || doc.rootVisualElement == null)
            return;

        fab = doc.rootVisualElement.Q<UnityEngine.UIElements.Button>("gradient-fab");
        if (fab == null)
        {
            Debug.LogWarning("[GradientWindowFab] #gradient-fab not found in the UI document - the viewport Gradient button will not work.");
            return;
        }

        fab.clicked += OnClicked;

        // Center the glyph inside the button's content box.
        fab.style.alignItems = Align.Center;
        fab.style.justifyContent = Justify.Center;

        // A one-row gray ramp, stretched across the glyph.
        rampTex = new Texture2D(RampTexels, 1, TextureFormat.RGBA32, false);
        rampTex.wrapMode = TextureWrapMode.Clamp;
        rampTex.name = "Gradient Fab Ramp";

        Color[] ramp = new Color[RampTexels];
        for (int i = 0; i < RampTexels; i++)
        {
            // Values run from 0.12 at texel 0 to 1.0 at texel 31, so the darkest end stays off
            // pure black against a dark button.
            float v = Mathf.Lerp(0.12f, 1f, i / (float)(RampTexels - 1));
            ramp[i] = new Color(v, v, v, 1f);
        }
        rampTex.SetPixels(ramp);
        rampTex.Apply(false);

        glyph = new VisualElement();
        glyph.name = "gradient-fab-glyph";
        // The glyph ignores the pointer, so clicks over it still reach the button and fire
        // OnClicked.
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.width = glyphWidth;
        glyph.style.height = glyphHeight;
        glyph.style.backgroundImage = new StyleBackground(rampTex);
        glyph.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;

        // A hair of rounding on the glyph's corners.
        glyph.style.borderTopLeftRadius = 2f;
        glyph.style.borderTopRightRadius = 2f;
        glyph.style.borderBottomLeftRadius = 2f;
        glyph.style.borderBottomRightRadius = 2f;

        fab.Add(glyph);

        // Paints the closed look right away, before any Update, so the button never shows
        // unstyled.
        SetLook(false);
    }

    public void OnClicked()
    {
        if (gradientWindow == null)
            gradientWindow = FindObjectOfType<GradientWindowController>(true);
        if (gradientWindow == null)
            return;

        gradientWindow.Toggle();
        // The look follows the window's isOpen after Toggle rather than a flipped local flag, so
        // both stay in step even if Toggle refuses to open.
        SetLook(gradientWindow.isOpen);
    }

    void Update()
    {
        if (fab == null || gradientWindow == null)
            return;

        // Close paths that bypass OnClicked would otherwise leave the look stale until the next click.
        if (gradientWindow.isOpen != shownOpen || !looked)
            SetLook(gradientWindow.isOpen);
    }

    public void SetLook(bool open)
    {
        looked = true;
        shownOpen = open;
        if (fab == null || glyph == null)
            return;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // The theme's vivid accent, with a warm fallback when no theme is around.
        Color accent =
            theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        // Half-transparent white is the glyph border while the window is closed.
        Color idleBorder = new Color(1f, 1f, 1f, 0.50f);

        Color borderColor = open ? accent : idleBorder;

        SetBorder(glyph, 1f, borderColor);
        glyph.style.opacity = open ? 1f : 0.75f;

        if (open)
        {
            fab.AddToClassList("accent-vivid-border");
            SetBorder(fab, 1f, accent);
        }
        else
        {
            fab.RemoveFromClassList("accent-vivid-border");
            // Resetting the inline border to StyleKeyword.Null hands the button back to its
            // stylesheet border, which a plain color value would override.
            fab.style.borderTopWidth = StyleKeyword.Null;
            fab.style.borderRightWidth = StyleKeyword.Null;
            fab.style.borderBottomWidth = StyleKeyword.Null;
            fab.style.borderLeftWidth = StyleKeyword.Null;
            fab.style.borderTopColor = StyleKeyword.Null;
            fab.style.borderRightColor = StyleKeyword.Null;
            fab.style.borderBottomColor = StyleKeyword.Null;
            fab.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    static void SetBorder(VisualElement v, float width, Color c)
    {
        v.style.borderTopWidth = width;
        v.style.borderRightWidth = width;
        v.style.borderBottomWidth = width;
        v.style.borderLeftWidth = width;
        v.style.borderTopColor = c;
        v.style.borderRightColor = c;
        v.style.borderBottomColor = c;
        v.style.borderLeftColor = c;
    }

    void OnDestroy()
    {
        // The ramp texture is created at runtime, so nothing else frees it.
        if (rampTex != null)
            Destroy(rampTex);
    }
}
