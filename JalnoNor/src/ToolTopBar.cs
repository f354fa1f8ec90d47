// A tool's top bar over the viewport: a dark panel with the tool's caption and its buttons, built when first shown.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Subclasses supply the bar's element name, caption and controls, and call ShowBar; the bar is
/// built the first time it is shown, never before.
/// </summary>
public abstract class ToolTopBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    /// <summary>
    /// Stays null until the first successful build; every method here treats null as not built yet.
    /// </summary>
    protected VisualElement barRoot;

    protected static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    protected abstract string BarName { get; }
    protected abstract string Caption { get; }
    protected virtual float CaptionGap { get { return 10f; } }

    /// <summary>Adds the tool's controls after the caption.</summary>
    protected abstract void BuildContent(VisualElement panel);

    protected void ShowBar(bool on)
    {
        // Hiding never builds the bar; if the document is not ready, the build is skipped and
        // tried again on the next show.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into the first host that exists: central tool settings, then the viewport
        // overlay, then the app element, then the root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = BarName;
        // Picking is ignored on the full-width row so clicks beside the centred panel reach what
        // lies beneath; the panel and its buttons still take clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = new VisualElement();
        panel.AddToClassList("tool-options-panel");
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 4f;
        panel.style.paddingBottom = 4f;
        panel.style.backgroundColor = new Color(0.12f, 0.125f, 0.14f, 0.95f);

        var caption = new Label(Caption);
        caption.pickingMode = PickingMode.Ignore;
        caption.style.color = BarText;
        caption.style.unityFontStyleAndWeight = FontStyle.Bold;
        caption.style.marginRight = CaptionGap;
        panel.Add(caption);

        // Subclass controls are added after the caption, so they sit to its right.
        BuildContent(panel);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is built hidden; ShowBar sets its display right after.
        barRoot.style.display = DisplayStyle.None;
    }

    protected Button AddButton(VisualElement panel, string text, string tip, System.Action onClick)
    {
        var b = new Button(onClick);
        b.text = text;
        b.tooltip = tip;
        b.AddToClassList("tbtn");
        b.style.marginLeft = 6f;
        AccentHoverButton.AttachAll(theme, b);
        panel.Add(b);
        return b;
    }

    protected void SetLit(Button b, bool on)
    {
        if (b == null) return;
        // The accent border is drawn only when a theme was found; the "selected" class is toggled
        // either way.
        if (theme != null) theme.SetAccentBorder(b, on);
        if (on) b.AddToClassList("selected");
        else b.RemoveFromClassList("selected");
    }

    protected virtual void OnDestroy()
    {
        // Removes the bar from its host so a destroyed tool leaves no panel behind in the
        // document.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
