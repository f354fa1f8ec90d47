/*
 * Builds and shows a UI Toolkit option bar for the level tool, plus a tool-strip icon. The bar is
 * built lazily on the first SetVisible(true) and mounted under the first host element that exists.
 * Each checkbox forwards its new value straight to a setter on the tool. SyncFromTool goes the
 * other way, copying the tool's current flags into the checkboxes. The icon comes from Resources
 * when present, otherwise from a drawn fallback built once and cached.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// LEVEL MODEL tool option bar (AppState.Painting). "Level" label + checkboxes: Plane On Floor (remembered
/// - default ON), Center (remembered - default ON), Edge 1-2 On X (remembered - default OFF) + Flip button.
/// Reuses SculptBarPanel + CheckboxToggle - no new design.
/// </summary>
public class LevelModelOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    /// <summary>
    /// May be left unset; every toggle and button callback checks it for null and then does
    /// nothing.
    /// </summary>
    public LevelModelTool tool;

    private VisualElement barRoot, panel;
    private Toggle planeToggle, centerToggle, edgeToggle;
    private Button flipBtn;
    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    public void SetVisible(bool on)
    {
        // EnsureBar must run first because barRoot stays null until it is built. If the document
        // has no root yet, barRoot stays null and the bar is not shown.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Syncing after showing makes the checkboxes match the flags the tool loaded from
        // PlayerPrefs, not just their defaults.
        if (on) SyncFromTool();
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        CheckboxToggle.Set(planeToggle, tool.planeOnFloor, theme);
        CheckboxToggle.Set(centerToggle, tool.centerModel, theme);
        CheckboxToggle.Set(edgeToggle, tool.edgeOnX, theme);
    }

    /// <summary>
    /// Appends to panel, so EnsureBar must have built panel first. Toggles appear in the bar in the
    /// order this is called.
    /// </summary>
    Toggle MakeToggle(string text, string tip, System.Action<bool> set)
    {
        var t = new Toggle();
        t.text = text;
        t.tooltip = tip;
        t.style.marginLeft = 14;
        t.style.color = BarText;
        CheckboxToggle.Attach(t, theme);
        t.RegisterValueChangedCallback(evt => set(evt.newValue));
        panel.Add(t);
        return t;
    }

    void EnsureBar()
    {
        // Builds only once; every later call returns here.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument lets the search also find an inactive theme controller.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        var host = root.Q("central-tool-settings");
        // Falls back from "central-tool-settings" to "viewport-overlay", then "app", then the
        // document root itself.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "levelmodel-options";
        // Only the row container ignores the pointer, so its toggles and button can still be
        // clicked.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.FlexEnd;

        panel = SculptBarPanel.Build();
        var title = new Label("Level");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.style.marginLeft = 2;
        title.style.marginRight = 4;
        panel.Add(title);

        planeToggle = MakeToggle("Plane On Floor",
            "Plane On Floor: the plane through your 3 points becomes the floor (y = 0), so bumps or scan noise below it stay below. Untick to sit the model on its lowest point instead. Remembered.",
            v => { if (tool != null) tool.SetPlaneOnFloor(v); });

        centerToggle = MakeToggle("Center",
            "Center: after levelling, move the model back over the middle of the grid (X / Z). Untick to turn it in place about the 3 points. Remembered.",
            v => { if (tool != null) tool.SetCenterModel(v); });

        edgeToggle = MakeToggle("Edge 1-2 On X",
            "Edge 1-2 On X: also turn the model about the up axis so the line from your 1st to your 2nd point runs along the world X axis - a scanned room or a base plate comes out square to the grid. Remembered.",
            v => { if (tool != null) tool.SetEdgeOnX(v); });

        flipBtn = new Button();
        flipBtn.text = "Flip";
        flipBtn.tooltip = "Flip: turn the model upside down (180 degrees) and set it back on the floor. One undo step.";
        flipBtn.AddToClassList("tbtn");
        flipBtn.AddToClassList("tbtn-edged");
        flipBtn.style.height = 28;
        flipBtn.style.marginLeft = 14;
        flipBtn.style.marginRight = 0;
        flipBtn.clicked += () => { if (tool != null) tool.Flip(); };
        panel.Add(flipBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; SetVisible sets the real display state right after building.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnDestroy()
    {
        // Detaches the bar from its host so it does not outlive this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // ---------------- icon ----------------

    static Texture2D iconFallback;

    /// <summary>Level icon for the tool strip: Resources 'Icons/levelmodel' if present, else a drawn
    /// placeholder: a level line over three picked points and a down arrow.</summary>
    public static Texture2D LevelIcon()
    {
        // A Resources texture, when present, wins on every call, and the cached fallback is then
        // never built.
        var tex = Resources.Load<Texture2D>("Icons/levelmodel");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[4096];
        SculptIconPainter.Line(px, 4, 9, 60, 9, 1.6f);               // the level line on top
        SculptIconPainter.Line(px, 8, 22, 42, 40, 1.0f);             // a leaning line through the 3 points
        SculptIconPainter.Disc(px, 8, 22, 3.2f);
        SculptIconPainter.Disc(px, 25, 31, 3.2f);
        SculptIconPainter.Disc(px, 42, 40, 3.2f);
        SculptIconPainter.Line(px, 54, 16, 54, 56, 1.3f);            // a down arrow
        SculptIconPainter.Line(px, 48, 49, 54, 56, 1.3f);
        SculptIconPainter.Line(px, 60, 49, 54, 56, 1.3f);
        // Finish turns the pixel buffer into the texture that is cached for later calls.
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
