using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The generation UI: one floating window with the mask generators listed on
// the left and everything else (resolution, bake, remove) on the right.
//
// Built the same way as TextureFlowWindow: 100%-of-app UIDocument child,
// Position.Absolute left/top/width/height in that coordinate space.
public class GeneratorWindow : MonoBehaviour
{
    // Optional: set by Initialize. When absent, the first UIDocument found in
    // the scene is used.
    public UIDocument uiDocument;

    public MaskGeneratorRunner runner;
    public MaskGenInputCache cache;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public UIThemeController theme;

    public GeneratorSelect generatorSelect;

    // Seconds of quiet after the amount slider moves before the live re-select
    // runs (see RunLiveReselect). 0.15s is long enough to collapse a slider
    // drag into one run (drags spam per-pixel change events) and short enough
    // to feel like "adjust, and it works".
    public float liveReselectDelay = 0.15f;

    public float startWidth = 320f;
    public float startHeight = 600f;
    public float bodyPadding = 12f;

    private static readonly int[] ResChoices = { 256, 512, 1024 };
    private static readonly Color RowSelected = new Color(1f, 1f, 1f, 0.10f);
    private static readonly Color RowHover = new Color(1f, 1f, 1f, 0.05f);
    private static readonly Color GroupText = new Color(0.55f, 0.58f, 0.64f, 1f);

    public bool isGenerating;
    public bool selectedIsMap = true;
    // Raw maps 0..4 (RawMapView.MapNames) or generator list index.
    public int selectedIndex;

    private bool builtUI;
    private bool visible;

    private VisualElement window;
    private VisualElement header;
    private VisualElement body;
    private ScrollView list;

    private Label legendLabel;
    private Label footerLabel;
    private Button generateButton;
    private Button selectButton;
    private Button invertButton;
    private Slider amountSlider;
    private Label amountValueLabel;
    private readonly List<Button> combineSegs = new List<Button>();
    // Select idles live: adjust the slider and the selection redoes itself on
    // the selected generator (#2t11). Armed only by a successful plain Select,
    // disarmed by Invert (the result is composite, nothing sensible to
    // re-threshold) and by a combine change.
    private VisualElement selectControls;
    private Label selectHintLabel;
    private VisualElement firstGeneratorRow;
    private bool liveSelectArmed;
    private int liveSelectIndex = -1;
    private float liveSelectAt = -1f;
    private readonly List<VisualElement> rows = new List<VisualElement>();
    private readonly List<bool> rowIsMap = new List<bool>();
    private readonly List<int> rowIndex = new List<int>();

    private readonly List<Button> previewSegs = new List<Button>();
    private readonly List<Button> resSegs = new List<Button>();
    private Button removeButton;
    private Button launcherButton;

    // Window drag (same shape as TextureFlowWindow.OnHeaderPointerDown).
    private bool moving;
    private Vector2 dragStartPointer;
    private Vector2 dragStartLeftTop;

    // Wire the "Generator" button the window opens from. When never called,
    // the window still builds on the first UIDocument found; programmatic
    // Show()/Hide() work either way. nullable: the launcher may not exist.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        launcherButton = doc.rootVisualElement.Q<Button>("generator-open-btn");
        if (launcherButton != null)
            launcherButton.clicked += Toggle;
    }

    private void Update()
    {
        if (!builtUI) TryBuildUI();

        // Deferred live re-select after the amount slider settles.
        if (liveSelectAt >= 0f && Time.unscaledTime >= liveSelectAt)
            RunLiveReselect();

        if (invertCheckFrame > 0 && Time.frameCount >= invertCheckFrame)
            LogInvertCheck();
    }

    // Whether the inverted selection still holds a few frames later is worth
    // one line in the console.
    private void LogInvertCheck()
    {
        // Reset first so Update cannot call this again on the next frame, even if the selection is
        // missing and the method returns early.
        invertCheckFrame = -1;
        var sel = generatorSelect != null ? generatorSelect.selectionMask : null;
        if (sel == null) return;
        Debug.Log("[SelectionInvert] " + sel.lastInvertReport
                  + " | 3 frames later: hasPicks=" + sel.hasPicks
                  + " outlines=" + (sel.store != null ? sel.store.items.Count : -1)
                  + " baked=" + sel.baked
                  + " enforcing=" + sel.Enforcing
                  + " pickVersion=" + sel.pickVersion
                  + " | report: " + generatorSelect.lastReport);
    }
    /// <summary>
    /// -1 means no check is pending; Update compares against Time.frameCount only when this is
    /// positive.
    /// </summary>
    private int invertCheckFrame = -1;
    // ---------- Public API ----------

    public void Toggle()
    {
        if (visible) Hide(); else Show();
    }

    public void Show()
    {
        if (!builtUI) TryBuildUI();
        if (window == null) return;
        visible = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // The list is rebuilt on every Show because the generators may have changed while the
        // window was hidden.
        RebuildList();
        RefreshOptions();
        RefreshFooter();
        window.Focus();
    }

    public void Hide()
    {
        visible = false;
        if (window != null) window.style.display = DisplayStyle.None;
    }

    public bool IsVisible() { return visible; }

    // ---------- Build ----------

    private void TryBuildUI()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(includeInactive: true);
        if (uiDocument == null) return;

        var root = uiDocument.rootVisualElement;
        // Without a panel the root is not attached yet, so building is retried from Update on
        // later frames until it succeeds.
        if (root == null || root.panel == null) return;

        // Floating surface: the tree's #app when present, else the root
        // (the panel itself is already screen-sized).
        var host = root.Q("app") ?? root;
        BuildWindow(host);
        builtUI = true;
    }

    private void BuildWindow(VisualElement host)
    {
        window = new VisualElement();
        window.name = "generator-window";
        window.focusable = true;
        var ws = window.style;
        ws.position = Position.Absolute;
        // The window starts centred horizontally and a little above centre vertically, but never
        // closer than 20 to the top-left edge; at 1920x1080 with 320x600 that is left 800, top
        // 192.
        ws.left = Mathf.Max(20f, (Screen.width - startWidth) * 0.5f);
        ws.top = Mathf.Max(20f, (Screen.height - startHeight) * 0.4f);
        ws.width = startWidth;
        ws.height = startHeight;
        ws.flexDirection = FlexDirection.Column;
        ws.display = DisplayStyle.None;
        ws.backgroundColor = WindowTitleBar.WindowBackground;
        ws.borderTopLeftRadius = 10;
        ws.borderTopRightRadius = 10;
        ws.borderBottomLeftRadius = 10;
        ws.borderBottomRightRadius = 10;
        var border = new Color(0f, 0f, 0f, 0.9f);
        ws.borderTopWidth = 1; ws.borderBottomWidth = 1; ws.borderLeftWidth = 1; ws.borderRightWidth = 1;
        ws.borderTopColor = border; ws.borderBottomColor = border; ws.borderLeftColor = border; ws.borderRightColor = border;
        ws.paddingLeft = bodyPadding;
        ws.paddingRight = bodyPadding;
        ws.paddingTop = bodyPadding;
        ws.paddingBottom = 0;

        // Escape only reaches this handler while focus is inside the window, which is why Show
        // focuses it.
        window.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                evt.StopPropagation();
            }
        });

        BuildHeader();
        BuildBody();
        BuildFooter();
        host.Add(window);
    }

    private void BuildHeader()
    {
        header = new VisualElement();
        header.name = "generator-window-header";
        WindowTitleBar.StyleHeaderFullBleed(header, bodyPadding, bodyPadding, 8f);

        var close = WindowTitleBar.CreateCloseButton(Hide, "Close the Generator window");
        header.Add(close);

        var title = WindowTitleBar.CreateTitle("Generator");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        window.Add(header);

        header.RegisterCallback<PointerDownEvent>(OnHeaderPointerDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderPointerMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderPointerUp);
    }

    private void BuildBody()
    {
        body = new VisualElement();
        body.style.flexDirection = FlexDirection.Column;
        body.style.flexGrow = 1;
        body.style.flexShrink = 1;
        body.style.minHeight = 0;
        window.Add(body);

        var intro = new Label("Pick a map or a generator and press Generate. The result lands on the model as its own preview layer; Undo removes it. The first run on a model traces rays and takes a moment; later runs are instant.");
        intro.AddToClassList("tint-note");
        intro.style.whiteSpace = WhiteSpace.Normal;
        intro.style.marginBottom = 6;
        body.Add(intro);

        list = new ScrollView(ScrollViewMode.Vertical);
        list.name = "generator-list";
        list.style.flexGrow = 1;
        list.style.flexShrink = 1;
        list.style.minHeight = 80;
        list.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
        list.style.borderTopLeftRadius = 6;
        list.style.borderTopRightRadius = 6;
        list.style.borderBottomLeftRadius = 6;
        list.style.borderBottomRightRadius = 6;
        list.style.paddingTop = 4;
        list.style.paddingBottom = 4;
        body.Add(list);

        legendLabel = new Label("");
        legendLabel.AddToClassList("tint-note");
        legendLabel.style.whiteSpace = WhiteSpace.Normal;
        legendLabel.style.marginTop = 6;
        legendLabel.style.minHeight = 26;
        body.Add(legendLabel);

        BuildOptionRow("Preview", previewSegs, new[] { "Opaque", "Overlay" }, new[]
        {
            "Generators as opaque grayscale: white = effect",
            "Generators as the preview color with the mask as alpha, over the paint"
        }, i => SetPreviewMode(i));

        BuildOptionRow("Res", resSegs, new[] { "256", "512", "1024" }, new[]
        {
            "Input maps at 256px (fast)",
            "Input maps at 512px",
            "Input maps at 1024px (slow first run, sharp)"
        }, i => SetResolution(ResChoices[i]));

        BuildSelectControls();

        removeButton = new Button(RemovePreviewLayers) { text = "Remove preview layers" };
        removeButton.AddToClassList("tool-btn");
        removeButton.tooltip = "Deletes every \"Map - \" and \"Gen - \" layer";
        removeButton.style.marginTop = 6;
        removeButton.style.marginRight = 0;
        removeButton.style.alignSelf = Align.FlexStart;
        removeButton.style.flexShrink = 0;
        body.Add(removeButton);
    }

    // Select controls: an amount slider for the selected generator's
    // mask, the New/Add/Remove combine of the Select button, and Invert. These
    // belong with Select, not the raw maps.
    private void BuildSelectControls()
    {
        selectControls = new VisualElement();
        selectControls.style.flexDirection = FlexDirection.Column;
        selectControls.style.flexShrink = 0;
        selectControls.style.marginTop = 8;
        selectControls.style.paddingTop = 6;
        selectControls.style.borderTopWidth = 1;
        selectControls.style.borderTopColor = new Color(1f, 1f, 1f, 0.08f);
        body.Add(selectControls);

        var strengthRow = new VisualElement();
        strengthRow.style.flexDirection = FlexDirection.Row;
        strengthRow.style.justifyContent = Justify.SpaceBetween;
        var strengthLabel = new Label("Select Amount");
        strengthLabel.style.fontSize = 11;
        strengthLabel.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        float startAmount = generatorSelect != null ? generatorSelect.amount : 0.5f;
        amountValueLabel = new Label(Mathf.RoundToInt(startAmount * 100f) + "%");
        amountValueLabel.style.fontSize = 11;
        amountValueLabel.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        strengthRow.Add(strengthLabel);
        strengthRow.Add(amountValueLabel);
        selectControls.Add(strengthRow);

        // The range stops short of 0 and 1; the label then reads 2% to 98%.
        amountSlider = new Slider(0.02f, 0.98f, SliderDirection.Horizontal, 0f);
        amountSlider.SetValueWithoutNotify(startAmount);
        amountSlider.tooltip = "How much of the generator's result Select takes: low = only the strongest spots, high = nearly everything it touches";
        amountSlider.RegisterValueChangedCallback(e => SetSelectAmount(e.newValue));
        selectControls.Add(amountSlider);

        var prevBody = body;
        // BuildOptionRow always appends to the current body, so body is swapped to selectControls
        // for this one call and must be restored right after, or every later row would land inside
        // the select card.
        body = selectControls; // build the combine row and the hint into the controls
        var combineControlRow = BuildOptionRow("", combineSegs, new[] { "New", "Add", "Remove" }, new[]
        {
            "Select replaces the current selection",
            "Select adds to the current selection",
            "Select takes the generator's area out of the current selection"
        }, i => SetCombine(i));
        // Restoring body here keeps the Remove button and anything added after BuildSelectControls
        // in the main body column.
        body = prevBody;

        // Invert lives in this card as half of the selection toolset. It
        // inverts whatever the selection is, so it sits on the combine row
        // rather than next to Generate in the footer, where it was read as
        // generating.
        invertButton = new Button(InvertSelection) { text = "Invert" };
        invertButton.AddToClassList("tool-btn");
        invertButton.tooltip = "Flips the current selection: what is selected is let go and everything else is selected. Nothing selected = the whole model.";
        invertButton.style.height = 22;
        invertButton.style.fontSize = 11;
        invertButton.style.marginLeft = 8;
        invertButton.style.marginRight = 0;
        invertButton.style.marginTop = 0;
        invertButton.style.marginBottom = 0;
        invertButton.style.flexShrink = 0;
        combineControlRow.Add(invertButton);

        selectHintLabel = new Label("Select works from a generator, not a map. Pick one under GENERATORS in the list (scroll down), then press Select.");
        selectHintLabel.AddToClassList("tint-note");
        selectHintLabel.style.whiteSpace = WhiteSpace.Normal;
        selectHintLabel.style.marginTop = 6;
        selectHintLabel.style.display = DisplayStyle.None;
        selectControls.Add(selectHintLabel);
    }

    // The slider value IS the engine's amount (0..1). While the armed
    // selection is alive the value redoes it as soon as the drag settles
    // (#2t11). Only the plain combine re-applies live: an Add/Remove amount
    // only ever means something on top of a plain selection.
    private void SetSelectAmount(float v)
    {
        if (generatorSelect != null) generatorSelect.amount = v;
        if (amountValueLabel != null)
            amountValueLabel.text = Mathf.RoundToInt(v * 100f) + "%";
        // Only a plain combine on the same generator that armed the loop schedules a re-apply;
        // each further change moves the deadline, so a whole drag ends in one run after
        // liveReselectDelay of quiet.
        if (liveSelectArmed && !selectedIsMap && selectedIndex == liveSelectIndex
            && generatorSelect != null && generatorSelect.combine == 0)
            liveSelectAt = Time.unscaledTime + liveReselectDelay;
    }

    private void SetCombine(int mode)
    {
        if (generatorSelect != null) generatorSelect.combine = mode;
        // Add/Remove mean "on top of what is already selected", so the live
        // loop steps aside until a plain Select lands.
        liveSelectArmed = false;
        RefreshOptions();
        RefreshFooter();
    }

    // The deferred half of the live selection: fires on the main thread a beat
    // after the last amount change. It re-applies while an applied selection
    // is alive; if the model or its maps moved on, the intent is silently
    // dropped rather than starting a mask bake.
    private void RunLiveReselect()
    {
        liveSelectAt = -1f;
        if (generatorSelect == null || runner == null || cache == null) return;
        // The retry only pushes the deadline forward, so a long Generate keeps the intent queued
        // and it runs once the engine is idle.
        if (isGenerating || runner.isRunning || generatorSelect.isRunning)
        {
            // A Generate (or another engine call) is in flight. Try again once
            // it is clear.
            liveSelectAt = Time.unscaledTime + liveReselectDelay;
            return;
        }
        // The armed intent is tied to one generator index; picking a map or another generator
        // since the Select drops the re-apply without disarming.
        if (!liveSelectArmed || selectedIsMap || selectedIndex != liveSelectIndex) return;
        if (selectedIndex < 0 || selectedIndex >= runner.generators.Count) return;
        // Stale inputs disarm instead of applying, because Apply here would otherwise have to
        // build the mesh maps, which takes a long, visible bake.
        if (!cache.IsFresh())
        {
            liveSelectArmed = false;
            return;
        }
        generatorSelect.Apply(runner.generators[selectedIndex], false);
        if (statusBar != null) statusBar.SetStatus(generatorSelect.lastReport);
    }

    private VisualElement BuildOptionRow(string label, List<Button> segs, string[] names, string[] tips, System.Action<int> onPick)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6;
        row.style.flexShrink = 0;

        if (!string.IsNullOrEmpty(label))
        {
            var l = new Label(label);
            l.style.fontSize = 11;
            l.style.width = 54;
            l.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
            row.Add(l);
        }

        var group = new VisualElement();
        group.AddToClassList("segmented");
        group.AddToClassList("segmented-auto");
        for (int i = 0; i < names.Length; i++)
        {
            // Copying the loop variable gives each button its own index; capturing i directly
            // would make every button report names.Length.
            int idx = i;
            var btn = new Button(() => onPick(idx)) { text = names[i] };
            btn.AddToClassList("seg-btn");
            btn.style.height = 22;
            btn.style.fontSize = 11;
            btn.tooltip = tips[i];
            group.Add(btn);
            segs.Add(btn);
        }
        row.Add(group);

        body.Add(row);
        return row;
    }

    private void BuildFooter()
    {
        var footer = new VisualElement();
        footer.name = "generator-window-footer";
        var fs = footer.style;
        fs.flexDirection = FlexDirection.Row;
        fs.alignItems = Align.Center;
        fs.justifyContent = Justify.SpaceBetween;
        fs.flexShrink = 0;
        fs.marginLeft = -bodyPadding;
        fs.marginRight = -bodyPadding;
        fs.marginTop = 8;
        fs.paddingLeft = bodyPadding;
        fs.paddingRight = bodyPadding;
        fs.paddingTop = 8;
        fs.paddingBottom = 8;
        fs.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
        fs.borderTopWidth = 1;
        fs.borderTopColor = new Color(1f, 1f, 1f, 0.08f);
        fs.borderBottomLeftRadius = 9;
        fs.borderBottomRightRadius = 9;

        footerLabel = new Label("");
        footerLabel.AddToClassList("tint-note");
        footerLabel.style.whiteSpace = WhiteSpace.Normal;
        footerLabel.style.flexGrow = 1;
        footerLabel.style.flexShrink = 1;
        footerLabel.style.marginTop = 0;
        footerLabel.style.marginRight = 8;
        footer.Add(footerLabel);

        selectButton = new Button(SelectFromSelected) { text = "Select" };
        selectButton.AddToClassList("tool-btn");
        selectButton.tooltip = "Turns the picked generator's result into the selection: paint then lands only there (Concave / Occlusion / Dirt = crevices). Esc drops it.";
        selectButton.style.marginRight = 6;
        selectButton.style.marginBottom = 0;
        selectButton.style.flexShrink = 0;
        footer.Add(selectButton);

        generateButton = new Button(GenerateSelected) { text = "Generate" };
        generateButton.AddToClassList("tool-btn");
        generateButton.AddToClassList("btn-green");
        generateButton.style.marginRight = 0;
        generateButton.style.marginBottom = 0;
        generateButton.style.flexShrink = 0;
        footer.Add(generateButton);

        window.Add(footer);
    }

    // ---------- List ----------

    private void RebuildList()
    {
        if (list == null) return;
        list.Clear();
        rows.Clear();
        rowIsMap.Clear();
        rowIndex.Clear();
        firstGeneratorRow = null;

        AddGroupLabel("MAPS");
        // The map rows are always indices 0 to 4, matching the raw map range noted on
        // selectedIndex.
        for (int i = 0; i < 5; i++) AddRow(RawMapView.MapNames[i], true, i);

        AddGroupLabel("GENERATORS");
        if (runner != null)
        {
            for (int i = 0; i < runner.generators.Count; i++)
            {
                var g = runner.generators[i];
                if (g == null) continue;
                AddRow(g.DisplayName, false, i);
                // Remembered so Select over a map can scroll the list to the generators section.
                if (firstGeneratorRow == null) firstGeneratorRow = rows[rows.Count - 1];
            }
        }

        // The selection can point at a generator that no longer exists; fall
        // back to the maps so Generate is never aimed at null.
        if (!selectedIsMap)
        {
            if (runner == null || selectedIndex >= runner.generators.Count)
            {
                selectedIsMap = true;
                selectedIndex = 0;
            }
        }
        RefreshRows();
    }

    private void AddGroupLabel(string text)
    {
        var l = new Label(text);
        l.style.fontSize = 10;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.color = GroupText;
        l.style.marginLeft = 8;
        l.style.marginTop = 6;
        l.style.marginBottom = 2;
        l.pickingMode = PickingMode.Ignore;
        list.Add(l);
    }

    private void AddRow(string text, bool isMap, int index)
    {
        var row = new VisualElement();
        var rs = row.style;
        rs.flexDirection = FlexDirection.Row;
        rs.alignItems = Align.Center;
        rs.height = 24;
        rs.paddingLeft = 12;
        rs.marginLeft = 4;
        rs.marginRight = 4;
        rs.borderTopLeftRadius = 4;
        rs.borderTopRightRadius = 4;
        rs.borderBottomLeftRadius = 4;
        rs.borderBottomRightRadius = 4;

        var label = new Label(text);
        label.style.fontSize = 11;
        label.style.color = WindowTitleBar.TitleText;
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);

        // The row id is its position in rows at creation time, so rows, rowIsMap and rowIndex must
        // stay the same length and be cleared together, as RebuildList does.
        int rowId = rows.Count;
        row.RegisterCallback<PointerEnterEvent>(e =>
        {
            if (!IsSelectedRow(rowId)) row.style.backgroundColor = RowHover;
        });
        row.RegisterCallback<PointerLeaveEvent>(e =>
        {
            if (!IsSelectedRow(rowId)) row.style.backgroundColor = Color.clear;
        });
        row.RegisterCallback<ClickEvent>(e =>
        {
            Select(isMap, index);
            if (e.clickCount >= 2) GenerateSelected();
        });

        list.Add(row);
        rows.Add(row);
        rowIsMap.Add(isMap);
        rowIndex.Add(index);
    }

    private bool IsSelectedRow(int rowId)
    {
        // The bounds check covers hover callbacks on rows from an earlier build that fire after
        // the lists were cleared and refilled with fewer rows.
        return rowId < rows.Count && rowIsMap[rowId] == selectedIsMap && rowIndex[rowId] == selectedIndex;
    }

    private void RefreshRows()
    {
        for (int i = 0; i < rows.Count; i++)
            rows[i].style.backgroundColor = IsSelectedRow(i) ? RowSelected : Color.clear;
    }

    public void Select(bool isMap, int index)
    {
        selectedIsMap = isMap;
        selectedIndex = index;
        RefreshRows();
        RefreshFooter();
    }

    // ---------- Options ----------

    private void SetPreviewMode(int mode)
    {
        if (runner != null) runner.previewMode = mode;
        UserPreferences.SaveGeneratorPreviewMode(mode);
        RefreshOptions();
        RefreshFooter();
    }

    private void SetResolution(int res)
    {
        if (cache != null) cache.resolution = res;
        UserPreferences.SaveGeneratorResolution(res);
        RefreshOptions();
        RefreshFooter();
    }

    // Restore the saved look once the panel is live; without this the segments
    // start on their defaults until the user happens to click one.
    public void ApplySavedPreferences()
    {
        if (runner != null) runner.previewMode = UserPreferences.GetGeneratorPreviewMode(runner.previewMode);
        if (cache != null) cache.resolution = UserPreferences.GetGeneratorResolution(cache.resolution);
    }

    private void RefreshOptions()
    {
        int mode = runner != null ? runner.previewMode : 0;
        for (int i = 0; i < previewSegs.Count; i++)
            ApplySegState(previewSegs[i], i == mode);

        // 512 matches the middle resolution choice when no cache is wired.
        int res = cache != null ? cache.resolution : 512;
        // A saved resolution not in ResChoices leaves every segment inactive.
        for (int i = 0; i < resSegs.Count; i++)
            ApplySegState(resSegs[i], ResChoices[i] == res);

        int combine = generatorSelect != null ? generatorSelect.combine : 0;
        for (int i = 0; i < combineSegs.Count; i++)
            ApplySegState(combineSegs[i], i == combine);
    }

    // Accent treatment for a single segmented button: tinted fill + border +
    // vivid text when active, back to the plain segmented look otherwise.
    //
    // Theme-dynamic: the active tint is a CLASS ("accent-fill" /
    // "accent-border" / "accent-vivid-fg"), plus a one-shot set from the theme
    // so it paints at once. Inactive strips the inline colors again.
    public void ApplySegState(Button b, bool active)
    {
        // The theme is looked up lazily because it may not be assigned in the inspector; without
        // one the active state falls back to the CSS classes alone.
        if (theme == null) theme = Object.FindFirstObjectByType<UIThemeController>();
        b.EnableInClassList("seg-btn-active", active);
        b.EnableInClassList("accent-fill", active);
        b.EnableInClassList("accent-border", active);
        b.EnableInClassList("accent-vivid-fg", active);
        // Inline colors paint the accent at once; the classes keep it following later theme
        // changes.
        if (active && theme != null)
        {
            var accent = theme.GetAccent();
            b.style.backgroundColor = theme.GetAccentFill();
            theme.SetBorderColor(b, new Color(accent.r, accent.g, accent.b, 0.55f));
            b.style.color = theme.GetAccentVivid();
        }
        else if (!active)
        {
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
            b.style.borderTopColor = StyleKeyword.Null;
            b.style.borderRightColor = StyleKeyword.Null;
            b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    // ---------- Generate ----------

    private void RefreshFooter()
    {
        string name = SelectedName();
        string layerName = (selectedIsMap ? (runner != null ? runner.mapPrefix : "Map - ")
                                          : (runner != null ? runner.layerPrefix : "Gen - ")) + name;

        bool noModel = layerManager == null || !layerManager.HasLayers();
        int res = cache != null ? cache.resolution : 512;
        bool fresh = cache != null && cache.IsFresh();

        if (footerLabel != null)
        {
            if (noModel)
                footerLabel.text = "Load a model first.";
            else
                footerLabel.text = "Writes \"" + layerName + "\" at " + res + "px"
                    + (fresh ? "." : " (builds the mesh maps first).");
        }

        if (legendLabel != null)
            legendLabel.text = selectedIsMap
                ? RawMapView.Legend(selectedIndex)
                : (runner != null && runner.previewMode == 1
                    ? "Generator mask as the preview color over the paint; stronger = more effect."
                    : "Generator mask as grayscale; white = the effect goes here.");

        if (generateButton != null)
        {
            generateButton.text = isGenerating ? "Generating..." : "Generate";
        }

        // Selection controls only make sense with a generator picked; over a
        // map they would act on whatever generator was last chosen, which is
        // the wrong answer in both directions.
        bool genSelected = generatorSelect != null && generatorSelect.Available();
        if (selectControls != null)
            selectControls.style.display = genSelected ? DisplayStyle.Flex : DisplayStyle.None;
        if (selectButton != null)
        {
            selectButton.style.display = genSelected ? DisplayStyle.Flex : DisplayStyle.None;
            // Select stays clickable over a map on purpose: SelectFromSelected answers that case
            // with a hint and scrolls to the generators.
            selectButton.SetEnabled(true);
        }
        // Slider + combine + Invert stay live while a Select runs.
        if (selectControls != null) selectControls.SetEnabled(true);
        if (selectHintLabel != null)
            selectHintLabel.style.display = (genSelected && selectedIsMap) ? DisplayStyle.Flex : DisplayStyle.None;

        if (removeButton != null)
        {
            int count = runner != null ? runner.CountPreviewLayers() : 0;
            // Same singular rule as the remove status, so 1 gives Remove 1 preview layer.
            removeButton.text = count > 0 ? "Remove " + count + " preview layer" + (count == 1 ? "" : "s") : "Remove preview layers";
        }
    }

    private string SelectedName()
    {
        if (selectedIsMap) return RawMapView.NameOf(selectedIndex);
        if (runner != null && selectedIndex >= 0 && selectedIndex < runner.generators.Count
            && runner.generators[selectedIndex] != null)
            return runner.generators[selectedIndex].DisplayName;
        return "";
    }

    // Generates the selected map or generator into its preview layer; also
    // reached by double-clicking a row.
    public void GenerateSelected()
    {
        if (isGenerating || runner == null || cache == null) return;
        // Returning before isGenerating is set keeps the footer from showing Generating for a run
        // the engine would refuse.
        if (runner.isRunning) return; // The engine guard would reject it anyway; do not flip the UI state for nothing.
        if (layerManager == null || !layerManager.HasLayers())
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before generating.");
            return;
        }

        string name = SelectedName();
        // An empty name means nothing valid is selected, so nothing starts and the UI state is
        // left alone.
        if (string.IsNullOrEmpty(name)) return;

        isGenerating = true;
        RefreshFooter();
        if (statusBar != null) statusBar.SetStatus("Generating " + name + "...");

        // Any input build the cache does here rides the shared bake dialog
        // with its cancel button: on a model that was never generated
        // for, the mesh maps take minutes and the first click felt dead.
        bool building = !cache.IsFresh();
        if (bakeProgress != null)
            bakeProgress.Show("Generating " + name,
                building ? "Building the mesh maps first (curvature, occlusion, thickness rays), then writing the preview layer. You can cancel any time."
                         : "Writing the preview layer from the cached mesh maps.",
                () => cache.RequestCancel());

        System.Action<float, string> progress = (p, detail) =>
        {
            if (bakeProgress != null) bakeProgress.SetProgress(p, detail);
        };
        System.Action<bool> done = ok =>
        {
            string report;
            if (ok)
                report = name + " written to its preview layer. " + (selectedIsMap ? RawMapView.Legend(selectedIndex) : "Undo removes it.");
            else if (cache.lastBuildCanceled)
                report = "Generate canceled.";
            else
                report = name + ": nothing written. " + (string.IsNullOrEmpty(runner.lastReport) ? "" : runner.lastReport);

            if (bakeProgress != null) bakeProgress.Finish(ok, report);
            if (statusBar != null) statusBar.SetStatus(report);
            // isGenerating is cleared only in done, so every run path must call done or the window
            // stays locked in Generating.
            isGenerating = false;
            RefreshFooter();
        };

        if (selectedIsMap)
            runner.StartMapIntoLayer(selectedIndex, progress, done);
        else
            runner.StartGenerateIntoLayer(runner.generators[selectedIndex], progress, done);
    }

    // The other half of the two-buttons idea: instead of a texture named after
    // the mask, the result becomes the selection that paint lands on.
    public void SelectFromSelected()
    {
        if (isGenerating || runner == null || cache == null || generatorSelect == null) return;
        if (runner.isRunning || generatorSelect.isRunning) return;
        if (selectedIsMap)
        {
            if (statusBar != null) statusBar.SetStatus("Select works from a generator. Pick one from GENERATORS (Concave, Occlusion, Dirt...).");
            if (list != null && firstGeneratorRow != null) list.ScrollTo(firstGeneratorRow);
            return;
        }
        if (layerManager == null || !layerManager.HasLayers())
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before selecting.");
            return;
        }
        if (selectedIndex < 0 || selectedIndex >= runner.generators.Count || runner.generators[selectedIndex] == null) return;

        var gen = runner.generators[selectedIndex];
        string name = gen.DisplayName;
        int genIndex = selectedIndex;

        isGenerating = true;
        // Clearing the deadline stops a queued re-apply from overwriting the new selection once it
        // finishes.
        liveSelectAt = -1f; // a fresh selection supersedes any queued live re-apply
        RefreshFooter();
        if (statusBar != null) statusBar.SetStatus("Selecting from " + name + "...");

        // Show the cancelable bar only when the generator inputs are missing.
        bool buildingInputs = !cache.IsFresh();
        if (buildingInputs && bakeProgress != null)
            bakeProgress.Show("Selecting from " + name, "Building the mesh maps first (curvature, occlusion, thickness rays), then selecting. You can cancel any time.", () => cache.RequestCancel());

        generatorSelect.StartSelect(gen, true,
            (p, detail) => { if (buildingInputs && bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                // A cancel during the input build gets its own message; every other outcome uses
                // the select engine's own report.
                string report = (!ok && cache.lastBuildCanceled) ? "Select canceled." : generatorSelect.lastReport;
                if (buildingInputs && bakeProgress != null) bakeProgress.Finish(ok, report);
                if (statusBar != null) statusBar.SetStatus(report);
                isGenerating = false;
                // Plain Select arms live tuning: the amount slider re-applies
                // the same generator (#2t11). A failed Select has nothing to
                // re-apply; do not arm then.
                liveSelectArmed = ok && generatorSelect.combine == 0;
                // The index is recorded even on failure; it has no effect while liveSelectArmed is
                // false.
                liveSelectIndex = genIndex;
                RefreshFooter();
            }
        );
    }

    // Inverts whatever the selection is. Disarms the live loop: the
    // inverted result is composite (nothing sensible to redo under it).
    public void InvertSelection()
    {
        if (generatorSelect == null) return;
        if (isGenerating || generatorSelect.isRunning) return;
        if (layerManager == null || !layerManager.HasLayers())
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before inverting the selection.");
            return;
        }
        // Both the armed flag and the pending deadline are cleared, so a re-apply queued just
        // before Invert cannot undo the inversion.
        liveSelectArmed = false;
        liveSelectAt = -1f;
        generatorSelect.Invert(true);
        // Diagnostic (#2t11): three frames later LogInvertCheck writes the
        // selection state as one console line.
        invertCheckFrame = Time.frameCount + 3;
        if (statusBar != null) statusBar.SetStatus(generatorSelect.lastReport);
        RefreshFooter();
    }

    private void RemovePreviewLayers()
    {
        if (runner == null) return;
        int removed = runner.RemovePreviewLayers();
        if (statusBar != null)
            statusBar.SetStatus(removed > 0 ? "Removed " + removed + " preview layer" + (removed == 1 ? "." : "s.") : "No preview layers to remove.");
        RefreshFooter();
    }

    // ---------- Drag (mirrors TextureFlowWindow) ----------

    private void OnHeaderPointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0 || window == null) return;
        var srcVe = evt.target as VisualElement;
        // Presses on the close button or its label are left to the button, so clicking close never
        // starts a drag.
        if (srcVe is Button || (srcVe != null && srcVe.parent is Button)) return;

        moving = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        var wb = window.worldBound;
        // worldBound is used as the style origin, which holds while the host sits at the panel
        // origin.
        dragStartLeftTop = new Vector2(wb.xMin, wb.yMin);
        // Capture keeps move and up events on the header even when the pointer leaves it during a
        // fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderPointerMove(PointerMoveEvent evt)
    {
        // Moves without capture are ignored, so a lost capture stops the drag instead of jumping
        // the window.
        if (!moving || !header.HasPointerCapture(evt.pointerId)) return;
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        window.style.left = dragStartLeftTop.x + delta.x;
        window.style.top = dragStartLeftTop.y + delta.y;
        evt.StopPropagation();
    }

    private void OnHeaderPointerUp(PointerUpEvent evt)
    {
        if (!moving) return;
        moving = false;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }
}
