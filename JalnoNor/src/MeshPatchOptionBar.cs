using UnityEngine;
using UnityEngine.UIElements;

// The options bar shown while Patch (MeshPatchTool) is armed, in the sculpt-bar style of its
// siblings: Thickness (a sheet at 0%, a shell above), Bend to Fit (the patch follows the
// surface it is painted over) and Weld (closes hole rims the patch covers), plus the plane
// buttons (Focus plane, 3 Points, Facing).
// Layout: central-tool-settings, else viewport-overlay, else app, else the document root.
public class MeshPatchOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshPatchTool tool;

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    VisualElement barRoot;
    VisualElement panel;
    Toggle fitToggle, weldToggle;
    PopupChipBar chipBar;
    bool shown;
    static Texture2D iconFallback;

    // A hole in a surface with a patch laid over it.
    public static Texture2D PatchIcon()
    {
        var iconAsset = Resources.Load<Texture2D>("Icons/meshpatch");
        if (iconAsset != null) return iconAsset;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[64 * 64];
        float[] silX = { 4f, 60f, 60f, 4f };
        float[] silY = { 16f, 16f, 48f, 48f };
        SculptIconPainter.Poly(px, silX, silY, 1.6f);
        SculptIconPainter.Line(px, 22, 26, 42, 26, 1.2f);
        SculptIconPainter.Line(px, 42, 26, 42, 38, 1.2f);
        SculptIconPainter.Line(px, 42, 38, 22, 38, 1.2f);
        SculptIconPainter.Line(px, 22, 38, 22, 26, 1.2f);
        SculptIconPainter.Disc(px, 32, 32, 3f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on)
        {
            SyncFromTool();
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        }
        else if (chipBar != null) chipBar.ClosePopup();
    }

    void Update()
    {
        if (shown && chipBar != null) chipBar.Tick(barRoot);
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        CheckboxToggle.Set(fitToggle, tool.bendToFit, theme);
        CheckboxToggle.Set(weldToggle, tool.weld, theme);
        if (chipBar != null) chipBar.RefreshValues();
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var root = uiDocument.rootVisualElement;
        VisualElement parent = root.Q("central-tool-settings");
        if (parent == null) parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement();
        barRoot.name = "meshpatch-options";
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();
        var title = new Label("Patch");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.marginLeft = 2;
        title.style.marginRight = 8;
        panel.Add(title);

        panel.Add(PlaneButton("Focus", "Use the focus plane: the patch is painted on the plane the view is focused on.", () => tool.AdoptFocusPlane()));
        panel.Add(PlaneButton("3 Points", "Click three points on the model; the patch is painted on the plane through them.", () => tool.Start3Points()));
        panel.Add(PlaneButton("Facing", "The patch is painted on a plane facing you through the point you press.", () => tool.UseFacing()));

        chipBar = new PopupChipBar(uiDocument, theme); chipBar.compactChip = true; chipBar.useValueBar = true;
        var thickChip = chipBar.BuildChip("Thickness:", 0f, 100f,
            () => tool != null ? tool.thickPercent : 0f,
            v => { if (tool != null) tool.SetThick(Mathf.Round(v)); },
            v => Mathf.RoundToInt(v) + "%",
            "Thickness: 0% makes a single sheet; above it the patch is a closed shell that thick (as a share of the brush). Remembered.");
        chipBar.SetChipSnapStep(thickChip, 1f);
        thickChip.style.marginLeft = 12;
        panel.Add(thickChip);

        fitToggle = MakeToggle("Bend to Fit", "The patch bends to follow the surface it is painted over instead of staying flat on the plane. Remembered.",
            v => { if (tool != null) tool.SetBendToFit(v); });
        panel.Add(fitToggle);
        weldToggle = MakeToggle("Weld", "Holes in the model whose rims the paint covers are closed by the patch, joined to their rims. Remembered.",
            v => { if (tool != null) tool.SetWeld(v); });
        panel.Add(weldToggle);

        barRoot.Add(panel);
        parent.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    Button PlaneButton(string text, string tip, System.Action action)
    {
        var b = new Button(() => { if (tool != null) action(); }) { text = text, tooltip = tip };
        b.AddToClassList("focus-fly-btn");
        b.style.marginLeft = 4;
        return b;
    }

    Toggle MakeToggle(string text, string tip, System.Action<bool> onChange)
    {
        var t = new Toggle { text = text, tooltip = tip };
        t.style.marginLeft = 14;
        t.style.color = BarText;
        CheckboxToggle.Attach(t, theme);
        t.RegisterValueChangedCallback(evt => onChange(evt.newValue));
        return t;
    }
}
