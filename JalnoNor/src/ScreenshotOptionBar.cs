/*
 * Builds a one-row Screenshot option bar inside a toolbar host and, while it is shown, hides the
 * host's other children so the bar has the row to itself. SetVisible drives everything: opening
 * builds the bar once through EnsureBar, parks the siblings and pulls current values from the
 * controller, and closing shuts the Spin popup and restores each parked sibling's saved position
 * and visibility. Widget changes go straight to controller setters. Each frame, Update keeps the
 * More... highlight and the Also enabled state matched to the options panel and controller, and
 * LateUpdate parks any child added to the host since the last pass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The tool-settings bar that takes over the single top-right row while
// Screenshot is open. It holds the Screenshot options in ONE line: the
// Color / Depth switch, the pixel widths, the four framings, Spin (which is
// a chip), and the output row (Copy / Also / Save... / More... / Done).
//
// The bar is a child of the existing toolbar host. While it is up, the
// host's other children are parked: taken out of the flow and hidden.
//
// Every value is read from the controller at open time instead of being
// cached.
public class ScreenshotOptionBar : MonoBehaviour
{
    /// <summary>
    /// Needed for EnsureBar to build anything; if it or its root is null, the bar stays unbuilt and
    /// SetVisible only records the flag.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// If unset, this is looked up in the scene, including inactive objects, both when building and
    /// when toggling the More... highlight.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// Every widget callback checks this for null, so without a controller the bar still builds but
    /// does nothing, and the width list falls back to a fixed set.
    /// </summary>
    public ScreenshotWindowController controller;
    public ScreenshotOptionsPanel optionsPanel;

    // How many sibling columns are parked.
    public int hiddenSiblingCount;

    /// <summary>
    /// The element the bar is added to; its other children are the ones that get parked.
    /// </summary>
    private VisualElement host;
    /// <summary>
    /// Stays null until the first successful EnsureBar, and guards syncing, Update and parking
    /// until then.
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;
    private PopupChipBar chipBar;
    private SegmentedControl modeSeg;
    private SegmentedControl widthSeg;
    private SegmentedControl aspectSeg;
    private Button alsoBtn;
    private Button moreBtn;
    /// <summary>
    /// The requested state, recorded even when the bar could not be built.
    /// </summary>
    private bool visible;

    /// <summary>
    /// A snapshot of a sibling's inline position and visibility, taken before it is hidden, so
    /// restoring puts back exactly the inline values it had, unset ones included.
    /// </summary>
    private class Parked
    {
        public VisualElement element;
        public StyleEnum<Position> position;
        public StyleEnum<Visibility> visibility;
    }

    /// <summary>
    /// Shared by parking, restoring and OnDestroy; it holds siblings in the order they were found.
    /// </summary>
    private readonly List<Parked> parked = new List<Parked>();

    // ------------------------------------------------------------------
    // Open / close
    // ------------------------------------------------------------------

    public void SetVisible(bool on)
    {
        visible = on;
        // The bar is built only on opening, so closing before any open has no bar to hide and no
        // siblings to restore.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            RestoreSiblings();
            return;
        }
        // Parking comes after EnsureBar so the bar is already in the host and is skipped by the
        // barRoot check instead of hiding itself.
        ParkSiblings();
        SyncFromController();
        if (chipBar != null) chipBar.RefreshTheme(); // dark-theme flip while open
    }

    public bool IsVisible() { return visible; }

    // Pull every widget's current value off the controller. Called on open.
    public void SyncFromController()
    {
        // The widgets exist only after a build, so without barRoot there is nothing to set.
        if (barRoot == null || controller == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        if (modeSeg != null) modeSeg.SetValue(controller.ModeValue());
        if (widthSeg != null) widthSeg.SetValue(controller.WidthValue());
        if (aspectSeg != null) aspectSeg.SetValue(controller.AspectValue());
        if (alsoBtn != null) alsoBtn.SetEnabled(controller.CanAlso());
        // This clears the More... highlight on every sync; if the panel is actually open, the next
        // Update sees the mismatch and turns it back on.
        SyncToggle(moreBtn, false);
    }

    void Update()
    {
        if (!visible || barRoot == null) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        // The settings panel's close button does not come through Toggle(),
        // so keep the More... highlight honest here.
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // SyncToggle runs only on a mismatch, so the class list and inline colours are not
        // rewritten every frame.
        if (moreBtn != null && moreBtn.ClassListContains("accent-fill") != open)
            SyncToggle(moreBtn, open);
        // The Also button's enabled state follows CanAlso() while open, not just at open time.
        if (alsoBtn != null && controller != null && alsoBtn.enabledSelf != controller.CanAlso())
            alsoBtn.SetEnabled(controller.CanAlso());
    }

    void LateUpdate()
    {
        // Runs every frame while open; because parked elements are skipped, this only catches
        // children added to the host since the last pass.
        if (visible) ParkSiblings();
    }

    // ------------------------------------------------------------------
    // Parking the tool columns
    // ------------------------------------------------------------------

    private void ParkSiblings()
    {
        if (host == null || barRoot == null) return;
        for (int i = 0; i < host.childCount; i++)
        {
            VisualElement ve = host[i];
            // Skipping parked elements keeps their first snapshot; recording one again would save
            // Absolute and Hidden as its original state, and restore would leave it hidden.
            if (ve == barRoot || IsParked(ve)) continue;
            parked.Add(new Parked
            {
                element = ve,
                position = ve.style.position,
                visibility = ve.style.visibility,
            });
            // Taken out of the flow and hidden, so the bar is the only
            // thing the row offers.
            ve.style.position = Position.Absolute;
            ve.style.visibility = Visibility.Hidden;
        }
        hiddenSiblingCount = parked.Count;
    }

    private bool IsParked(VisualElement e)
    {
        // Compares by reference, one entry at a time.
        for (int i = 0; i < parked.Count; i++) if (parked[i].element == e) return true;
        return false;
    }

    private void RestoreSiblings()
    {
        for (int i = 0; i < parked.Count; i++)
        {
            Parked p = parked[i];
            // Entries with a null element are skipped instead of restored.
            if (p.element == null) continue;
            p.element.style.position = p.position;
            p.element.style.visibility = p.visibility;
        }
        // Clearing lets the next open take fresh snapshots of whatever the siblings hold then.
        parked.Clear();
        hiddenSiblingCount = 0;
    }

    // ------------------------------------------------------------------
    // Building
    // ------------------------------------------------------------------

    private void EnsureBar()
    {
        // The bar is built once; later opens reuse it and only resync values.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Prefer the tool-settings row, then the viewport overlay, the app
        // element and finally the document root.
        host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay")
            ?? root.Q("app") ?? root;

        // barRoot lets clicks through; panel is the only hit target.
        barRoot = new VisualElement();
        barRoot.name = "screenshot-options";
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        // 0.92 is the background alpha passed to StylePanel.
        StylePanel(panel.style, 0.92f);
        // Pinned to a single row.
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48;

        // ---- left group
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        // The segment's string value goes straight to the controller, which owns the state.
        modeSeg.onChange = v => { if (controller != null) controller.SetMode(v); };
        panel.Add(Spaced(modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "color", label = "Color",
                tooltip = "Color: the normal painted view" },
            new SegmentedControl.Option { value = "depth", label = "Depth",
                tooltip = "Depth: a grayscale depth map, nearest surface white, farthest black" },
        }, controller != null ? controller.ModeValue() : "color")));
        panel.Add(MakeDivider());

        widthSeg = new SegmentedControl(theme);
        widthSeg.autoWidth = true;
        widthSeg.onChange = v => { if (controller != null) controller.SetWidth(v); };
        List<SegmentedControl.Option> widths = new List<SegmentedControl.Option>();
        // Option values are width strings, for example 1024 becomes "1024", the same form as the
        // "1024" default used below when there is no controller.
        foreach (int w in (controller != null ? controller.widths : new[] { 256, 512, 1024, 2048, 4096 }))
            widths.Add(new SegmentedControl.Option
            {
                value = w.ToString(),
                label = ScreenshotWindowController.WidthLabel(w),
                tooltip = "Image width: " + w + " px. Changes how many pixels the frame gets, not what is in it.",
            });
        panel.Add(Spaced(widthSeg.Build(widths, controller != null ? controller.WidthValue() : "1024")));
        panel.Add(MakeDivider());

        aspectSeg = new SegmentedControl(theme);
        aspectSeg.autoWidth = true;
        aspectSeg.onChange = v => { if (controller != null) controller.SetAspect(v); };
        panel.Add(Spaced(aspectSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "current", label = "Current",
                tooltip = "Current: the whole visible viewport, at its own ratio" },
            new SegmentedControl.Option { value = "square", label = "Square",
                tooltip = "Square: a centered square on the viewport's short edge" },
            new SegmentedControl.Option { value = "r4x3", label = "4:3",
                tooltip = "4:3: a centered landscape box (Facebook 3D-friendly)" },
            new SegmentedControl.Option { value = "r3x4", label = "3:4",
                tooltip = "3:4: a centered portrait box (Facebook 3D-friendly)" },
        }, controller != null ? controller.AspectValue() : "current")));
        panel.Add(MakeDivider());

        // ---- Spin chip
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 136;
        chipBar.useValueBar = true;
        // The chip runs from -100 to 100 percent; the label divides by 100 before describing it,
        // so 50 becomes 0.5, and the getter falls back to 0 without a controller.
        VisualElement spin = chipBar.BuildChip("Spin:", -100f, 100f,
            () => controller != null ? controller.SpinPercent() : 0f,
            v => { if (controller != null) controller.SetSpinPercent(v); },
            v => ScreenshotTurntable.Describe(v / 100f),
            "Turntable. Left of the middle spins the model counter-clockwise, "
            + "right spins it clockwise, the middle is paused. The ends are the "
            + "Top Speed in More.... The camera and lights stay put; the model "
            + "turns under them.");
        // Snap the chip's slider to whole percent steps.
        chipBar.SetChipSnapStep(spin, 1f);
        spin.style.marginRight = 8;
        panel.Add(spin);
        // The popup is prepared right after the chip is built, once chip width, value bar and snap
        // step are set.
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        // ---- Copy / Also / Save... / More... / Done

        Button copyBtn = MakeButton("Copy", "Copy the shot to the clipboard");
        copyBtn.clicked += () => { if (controller != null) controller.Copy(); };
        panel.Add(copyBtn);

        // Its enabled state comes from CanAlso() in SyncFromController and in Update, not from
        // this setup.
        alsoBtn = MakeButton("Also",
            "Save another shot into the SAME folder as the last Save..., named for the current model plus a timestamp. No dialog. Use Save... once, then Also for every model after it.");
        alsoBtn.clicked += () => { if (controller != null) controller.Also(); };
        panel.Add(alsoBtn);

        Button saveBtn = MakeButton("Save...",
            "Save the shot as a PNG, choosing the folder and name. The folder you pick is where Also writes from then on.");
        saveBtn.AddToClassList("save-opt-confirm");
        saveBtn.clicked += () => { if (controller != null) controller.SaveAs(); };
        panel.Add(saveBtn);

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...",
            "Model stepper, Background, turntable Top Speed, the output size and the Facebook 3D pair - in the right sidebar");
        // Toggling and then syncing clears the highlight, and the next Update sets it from
        // IsOpen(), so the button ends up matching the panel either way.
        moreBtn.clicked += () =>
        {
            if (optionsPanel != null) optionsPanel.Toggle();
            SyncFromController();
        };
        panel.Add(moreBtn);

        panel.Add(MakeDivider());

        Button doneBtn = MakeButton("Done",
            "Put Screenshot away and give the top bar back to the tool (or press Esc, or the camera in the dock)");
        // Done passes closing to the controller instead of hiding the bar here.
        doneBtn.clicked += () => { if (controller != null) controller.SetOpen(false); };
        panel.Add(doneBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar starts hidden; SetVisible sets the display to Flex right after this returns when
        // opening.
        barRoot.style.display = DisplayStyle.None;
    }

    private static VisualElement Spaced(VisualElement e)
    {
        e.style.marginRight = 8;
        return e;
    }

    /// <summary>
    /// A highlighted button gets both the accent classes and inline theme colours; turning it off
    /// sets the inline colours to StyleKeyword.Null so stylesheet values apply again.
    /// </summary>
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    // ------------------------------------------------------------------
    // Style helpers. Every colour is inline.
    // ------------------------------------------------------------------

    private static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8; ps.paddingRight = 8;
        ps.paddingTop = 5; ps.paddingBottom = 5;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = 10; ps.borderTopRightRadius = 10;
        ps.borderBottomLeftRadius = 10; ps.borderBottomRightRadius = 10;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1; ps.borderBottomWidth = 1;
        ps.borderLeftWidth = 1; ps.borderRightWidth = 1;
        ps.borderTopColor = edge; ps.borderBottomColor = edge;
        ps.borderLeftColor = edge; ps.borderRightColor = edge;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0;
        b.style.marginRight = 6;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
        return b;
    }

    private static VisualElement MakeDivider()
    {
        // Picking is ignored, so a divider never takes clicks meant for the buttons beside it.
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { width = 1, height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 8 }
        };
    }

    /// <summary>
    /// Teardown closes the popup, restores parked siblings and detaches the bar, leaving the host
    /// with the children and inline styles it had before the bar opened.
    /// </summary>
    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        RestoreSiblings();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
