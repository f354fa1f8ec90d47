/*
 * Builds and drives a settings bar for the sharpen brush. Initialize loads Amount and Falloff from
 * UserPreferences, using the brush's current fields as defaults, writes them to the brush and
 * builds the bar hidden. Update watches sharpenActive and, on each change, shows or hides the bar
 * and refreshes or closes the chip popup. Every chip edit goes through SetAmount or SetFalloff,
 * which clamp to 0..1, save the value and push both values to the brush, keeping the brush, the
 * preferences and the chip display in step. Nothing is built until Initialize supplies a document
 * with a root.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Top-strip settings bar for the sharpen tool: a centered "sharpen-options" row with a "Sharpen"
/// title and two chips, sitting in the central-tool-settings slot.
///
/// Chips: Amount (how hard it sharpens) and Falloff (how centre-weighted it is). Both persist across
/// sessions via UserPreferences.
/// </summary>
public class SharpenSettingsPanel : MonoBehaviour
{
    public SharpenBrushController sharpenBrush;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement uiRoot;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    /// <summary>
    /// Starts false, so the first frame with the tool active counts as a change and shows the bar.
    /// </summary>
    private bool lastActive;

    // Working values mirrored to UserPreferences and pushed to the brush component.
    private float amount = 0.5f;
    /// <summary>
    /// These defaults are replaced in Initialize by the stored preferences.
    /// </summary>
    private float falloff = 0.5f;

    private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);
    private static readonly Color TitleCol = new Color(1f, 1f, 1f, 0.90f);

    public void Initialize(UIDocument doc, SharpenBrushController brush)
    {
        uiDocument = doc;
        sharpenBrush = brush;
        // Returning here leaves uiRoot null, so EnsureBar returns false and no bar is ever built.
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        // The brush's own value is the default when nothing is saved, and 0.5 is used when there
        // is no brush.
        amount = UserPreferences.GetSharpenAmount(sharpenBrush != null ? sharpenBrush.sharpenAmount : 0.5f);
        falloff = UserPreferences.GetSharpenFalloff(sharpenBrush != null ? sharpenBrush.sharpenFalloff : 0.5f);
        // Pushing before the bar exists lets the brush use the stored values even before the tool
        // is opened.
        PushToBrush();
        EnsureBar();
    }

    private void Update()
    {
        bool active = sharpenBrush != null && sharpenBrush.sharpenActive;
        if (active != lastActive)
        {
            lastActive = active;
            // Retries building on activation in case Initialize's attempt did not produce a bar.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null) barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            // Re-theme and refresh the chips whenever the tool is selected; close the popup when it is left.
            if (active && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!active && chipBar != null) chipBar.ClosePopup();
        }
        // The chip bar is ticked every frame while the tool stays active, not only on changes.
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    private bool EnsureBar()
    {
        if (barRoot != null) return true;
        if (uiRoot == null) return false;

        // Falls back through named containers and finally to the document root itself, so the bar
        // always has a parent.
        var viewportOverlay = uiRoot.Q("central-tool-settings")
            ?? uiRoot.Q("viewport-overlay") ?? uiRoot.Q("app") ?? uiRoot;

        barRoot = new VisualElement();
        barRoot.name = "sharpen-options";
        // The full-width row lets clicks through its empty sides, while the inner menu and chips
        // keep default picking and stay interactive.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var settingsMenu = new VisualElement();
        settingsMenu.style.flexDirection = FlexDirection.Row;
        settingsMenu.style.alignItems = Align.Center;
        settingsMenu.style.height = 48f;
        settingsMenu.style.paddingLeft = 8f;
        settingsMenu.style.paddingRight = 8f;
        settingsMenu.style.paddingTop = 5f;
        settingsMenu.style.paddingBottom = 5f;
        settingsMenu.style.backgroundColor = PanelBg;
        settingsMenu.style.borderTopLeftRadius = 10f;
        settingsMenu.style.borderTopRightRadius = 10f;
        settingsMenu.style.borderBottomLeftRadius = 10f;
        settingsMenu.style.borderBottomRightRadius = 10f;
        settingsMenu.style.borderTopWidth = 1f;
        settingsMenu.style.borderBottomWidth = 1f;
        settingsMenu.style.borderLeftWidth = 1f;
        settingsMenu.style.borderRightWidth = 1f;
        settingsMenu.style.borderTopColor = EdgeCol;
        settingsMenu.style.borderBottomColor = EdgeCol;
        settingsMenu.style.borderLeftColor = EdgeCol;
        settingsMenu.style.borderRightColor = EdgeCol;

        AddTitle(settingsMenu, "Sharpen");
        chipBar = new PopupChipBar(uiDocument, theme);
        // The chip reads the field through the getter and writes through SetAmount over 0..1,
        // formatting 0.5 as "0.50".
        settingsMenu.Add(chipBar.BuildChip("Amount", 0f, 1f, () => amount,
            v => SetAmount(v), v => v.ToString("0.00"),
            "How hard to sharpen (unsharp strength)."));
        settingsMenu.Add(chipBar.BuildChip("Falloff", 0f, 1f, () => falloff,
            v => SetFalloff(v), v => v.ToString("0.00"),
            "How softly the effect fades from the brush center to its edge."));
        chipBar.EnsurePopup();
        barRoot.Add(settingsMenu);

        viewportOverlay.Add(barRoot);
        // Stays hidden until Update sees the tool become active.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    private void AddTitle(VisualElement parent, string text)
    {
        var label = new Label(text);
        label.pickingMode = PickingMode.Ignore;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.fontSize = 11f;
        label.style.color = TitleCol;
        label.style.marginRight = 6f;
        parent.Add(label);
    }

    private void SetAmount(float v)
    {
        // Out-of-range input is clamped, for example 1.2 becomes 1, before it is saved.
        amount = Mathf.Clamp01(v);
        UserPreferences.SaveSharpenAmount(amount);
        PushToBrush();
    }

    private void SetFalloff(float v)
    {
        falloff = Mathf.Clamp01(v);
        UserPreferences.SaveSharpenFalloff(falloff);
        PushToBrush();
    }

    private void PushToBrush()
    {
        if (sharpenBrush == null) return;
        sharpenBrush.sharpenAmount = amount;
        // Both fields are written on every change, so the brush always matches the panel's pair.
        sharpenBrush.sharpenFalloff = falloff;
    }
}
