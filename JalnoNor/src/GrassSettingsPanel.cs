/*
 * Builds, once, a chip bar inside the UI document and shows it only while the controller reports a
 * loaded grass card. Initialize must be called first: it stores the document, finds a theme if
 * none is set, reloads the controller's saved options so the controls start from them, and builds
 * the bar hidden. Update polls every frame, switches the bar's display only when visibility
 * changes, refreshes the values or closes popups at that moment, and ticks the chip bar while it
 * is shown. Each control writes through the setters on the controller or the wind, which clamp and
 * save; Rebuild reruns OpenGrass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Grass card settings, a Tools Settings chip row shown while a grass card is loaded: field
/// density, blade height and width variation (applied by Rebuild), wind strength and the atlas
/// layout of the card.
/// </summary>
public class GrassSettingsPanel : MonoBehaviour
{
    public GrassController grass;
    public GrassCardBuilder builder;
    public GrassWind wind;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement barRoot;
    PopupChipBar chipBar;
    DarkDropdown layoutDrop;
    bool lastShown;

    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);
    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Options are loaded before the bar is built so the chip getters and the layout dropdown
        // start from the saved preferences.
        if (grass != null) grass.LoadOptions();
        EnsureBar();
        // The bar starts hidden and lastShown starts false, so the first frame with a loaded card
        // switches it to Flex.
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    void Update()
    {
        // When barRoot is null, because EnsureBar found no document, shouldShow stays false and
        // barRoot.style is never touched.
        bool shouldShow = barRoot != null && grass != null && grass.IsGrassCardLoaded();
        // The code acts only on a change, so the refresh, popup closing and dropdown sync happen
        // once per transition, not on every frame.
        if (shouldShow != lastShown)
        {
            lastShown = shouldShow;
            barRoot.style.display = shouldShow ? DisplayStyle.Flex : DisplayStyle.None;
            if (chipBar != null)
            {
                // The chips re-read their getters on showing, which picks up values that changed
                // while the bar was hidden.
                if (shouldShow) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
                else chipBar.ClosePopup();
            }
            // The dropdown is resynced to the controller's clamped layout index each time the bar
            // appears.
            if (shouldShow && layoutDrop != null) layoutDrop.SetIndex(grass.layoutIndex);
            if (!shouldShow && layoutDrop != null) layoutDrop.ClosePopup();
        }
        if (shouldShow && chipBar != null) chipBar.Tick(barRoot);
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        // Without a document or root the bar is never built, and Update keeps shouldShow false.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into the first named container that exists, falling back to the document
        // root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "grass-settings";
        // The row spans its host but ignores the pointer, so clicks outside the card reach what
        // lies beneath while the card's children still take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement card = new VisualElement();
        {
            var s = card.style;
            s.flexDirection = FlexDirection.Row;
            s.alignItems = Align.Center;
            s.height = 48f;
            s.paddingLeft = 8f;
            s.paddingRight = 8f;
            s.paddingTop = 5f;
            s.paddingBottom = 5f;
            s.backgroundColor = PanelBg;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 10f;
            s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = EdgeCol;
        }

        Label cap = new Label("Grass");
        cap.pickingMode = PickingMode.Ignore;
        cap.style.color = BarText;
        cap.style.unityFontStyleAndWeight = FontStyle.Bold;
        cap.style.marginRight = 10f;
        card.Add(cap);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // When the controller is missing, the getter shows the controller's default 0.35 and the
        // setter does nothing. The label prints percent, so 0.35 shows "35%".
        card.Add(chipBar.BuildChip("Density", 0f, 1f,
            () => grass != null ? grass.density : 0.35f,
            v => { if (grass != null) grass.SetDensity(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How many of the field's clumps are shown. Changes at once, nothing is rebuilt."));
        // The height and width setters only store and save the value. The builder reads it when
        // Rebuild builds the next card.
        card.Add(chipBar.BuildChip("Height var", 0f, 1f,
            () => grass != null ? grass.heightVariation : 0.5f,
            v => { if (grass != null) grass.SetHeightVariation(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Spread of blade heights around the default. Applies when the card is rebuilt."));
        card.Add(chipBar.BuildChip("Width var", 0f, 1f,
            () => grass != null ? grass.widthVariation : 0.5f,
            v => { if (grass != null) grass.SetWidthVariation(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Spread of blade widths around the default. Applies when the card is rebuilt."));
        // With no wind component the chip reads 0, and moving it changes nothing.
        card.Add(chipBar.BuildChip("Wind", 0f, 1f,
            () => wind != null ? wind.strength : 0f,
            v => { if (wind != null) wind.SetStrength(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How strongly the field sways in the preview. Roots stay put; the tips move most."));

        layoutDrop = new DarkDropdown();
        layoutDrop.theme = theme;
        layoutDrop.valuePrefix = "Atlas: ";
        layoutDrop.SetChoices(new List<string>(GrassController.LayoutNames));
        layoutDrop.SetIndex(grass != null ? grass.layoutIndex : 0);
        layoutDrop.tooltip = "How many blade variants the card holds, as cells across x down. Each cell is painted as its own blade.";
        layoutDrop.style.width = 120f;
        layoutDrop.style.marginLeft = 8f;
        // SetLayout clamps the index, re-lays out the loaded card's atlas at once, and saves the
        // choice.
        layoutDrop.onIndexChanged += (i) => { if (grass != null) grass.SetLayout(i); };
        card.Add(layoutDrop);

        // OpenGrass builds a fresh card, which applies the current size variation and layout and
        // discards the painting.
        Button rebuild = new Button(() => { if (grass != null) grass.OpenGrass(); });
        rebuild.text = "Rebuild";
        rebuild.tooltip = "Build a fresh card with the current variation. The painting starts over.";
        rebuild.style.marginLeft = 8f;
        rebuild.style.color = BarText;
        rebuild.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        card.Add(rebuild);

        chipBar.EnsurePopup();
        barRoot.Add(card);
        host.Add(barRoot);
    }

    /// <summary>
    /// Closing both popups and detaching the bar leaves nothing of this panel in the document once
    /// the component is destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        if (layoutDrop != null) layoutDrop.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
