// The project's Poly Line option bar: Chain, the snap reach and Drop First, shown while the Poly Line tool is active.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The bar is built lazily on the first show and then only hidden or shown. Each show copies the
/// tool's current Chain state back onto the toggle.
/// </summary>
public class PolyLineOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PolyLineTool tool;

    /// <summary>
    /// This stays null until the first show; its display style is what hides or shows the bar.
    /// </summary>
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    private Toggle chainToggle;
    /// <summary>
    /// The drawn icon is static, so it is made once and shared by every instance.
    /// </summary>
    private static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding the bar also closes any open chip popup, so the popup does not stay on screen
            // alone.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // Chain can change elsewhere through the tool, so it is resynced quietly on every show.
        if (chainToggle != null && tool != null) chainToggle.SetValueWithoutNotify(tool.chain);
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void Update()
    {
        // The chip bar is ticked only while the bar is displayed.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex) chipBar.Tick(barRoot);
    }

    private void EnsureBar()
    {
        // The bar is built once, and only after the UI document has a root.
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // The first host that exists is used, falling back to the document root itself.
        VisualElement host = root.Q<VisualElement>("central-tool-settings") ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "poly-line-options";
        // Only the panel and its controls take pointer events; the centring row around them does
        // not.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = panel.style.paddingRight = 8f;
        panel.style.height = 40f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;

        chainToggle = new Toggle("Chain") { tooltip = "Each new edge starts where the last one ended." };
        chainToggle.SetValueWithoutNotify(tool != null && tool.chain);
        chainToggle.RegisterValueChangedCallback(e => { if (tool != null) tool.SetChain(e.newValue); });
        panel.Add(chainToggle);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 130f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The Snap chip runs from 4 to 60, and reads 22 when there is no tool. Its label rounds
        // the value; for example, 17.6 shows "18 px".
        VisualElement snap = chipBar.BuildChip("Snap", 4f, 60f,
            () => tool != null ? tool.snapPx : 22f,
            v => { if (tool != null) tool.snapPx = v; },
            v => Mathf.RoundToInt(v) + " px",
            "How close (in screen pixels) the pointer must come to a point of the model to pick it.");
        // With a step of 1, the reach moves in whole pixels.
        chipBar.SetChipSnapStep(snap, 1f);
        snap.style.marginLeft = 8f;
        panel.Add(snap);

        Button drop = new Button(() => { if (tool != null) tool.DropFirst(); }) { text = "Drop First" };
        drop.tooltip = "Forget the first point (Esc does the same).";
        drop.style.marginLeft = 8f;
        panel.Add(drop);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar starts hidden; SetVisible reveals it once EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>The Poly Line tool icon: a saved one from Resources, else two points joined by a line, drawn once.</summary>
    public static Texture2D LineIcon()
    {
        // The saved icon is looked up in Resources on every call, and only the drawn fallback is
        // cached.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/polyline");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        Color32[] pixels = new Color32[4096];
        SculptIconPainter.Line(pixels, 12f, 14f, 52f, 50f, 2f);
        SculptIconPainter.Disc(pixels, 12f, 14f, 5f);
        SculptIconPainter.Disc(pixels, 52f, 50f, 5f);
        iconFallback = SculptIconPainter.Finish(pixels);
        return iconFallback;
    }

    private void OnDestroy()
    {
        // Removing the bar from its host keeps a destroyed component from leaving its UI behind.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
