using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;


/// <summary>
/// The Screenshot options panel, shown in the tool-options sidebar.
///
/// It adds no modal, no window and no assets. It is one VisualElement owned by ModeController and shown
/// through ModeController.UIMode.ScreenshotOptions. It holds model stepping, a background choice, the
/// turntable sliders, the output size and hint lines, and a Facebook 3D button.
///
/// The header reads Screenshot, with the camera icon.
/// </summary>
public class ScreenshotOptionsPanel : MonoBehaviour
{
    [Tooltip("The UIDocument that hosts the sidebar. ModeController builds the screenshot UI from the same " +
             "document. Auto-found if left empty.")]
    public UIDocument uiDocument;
    [Tooltip("Assigned automatically")] public UIThemeController theme;
    [Tooltip("Assigned automatically")] public ScreenshotWindowController controller;
    [Tooltip("Assigned automatically")] public ModeController modeController;

    private VisualElement body;
    private VisualElement bgRow;
    private Button prevBtn;
    private Button nextBtn;
    private Label modelLabel;
    private Label sizeLabel;
    private Label hintLabel;

    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    // Last values pushed into the change-driven labels, so Refresh only touches what moved.
    private string lastSize = "";
    private string lastModel = "";
    private string lastHint = "";

    /// <summary>Finds the ModeController once and caches it.</summary>
    private ModeController MC()
    {
        if (modeController == null)
            modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    /// <summary>True while this panel owns the tool-options sidebar.</summary>
    public bool IsOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.ScreenshotOptions);
    }

    /// <summary>Show this panel in the sidebar, or close it if it is already showing.</summary>
    public void Toggle()
    {
        EnsureBuilt();
        ModeController mc = MC();
        if (mc != null)
            mc.OnTabClicked(ModeController.UIMode.ScreenshotOptions);
        Refresh(true);
    }

    /// <summary>Close the sidebar; the eye returns to the canvas.</summary>
    public void Close()
    {
        ModeController mc = MC();
        if (mc != null)
            mc.CloseScreenshotOptions();
    }

    private void Update()
    {
        if (body == null || !IsOpen())
            return;
        Refresh(false);
    }

    /// <summary>
    /// Sync every control with its stored value. force re-pulls everything (opening the panel, loading a
    /// model); without it the segments are left alone and the labels only change when their text moved.
    /// </summary>
    public void Refresh(bool force)
    {
        // Refresh can run before the panel is built or before the controller is wired; both cases
        // are a silent no-op, so Toggle may call it unconditionally.
        if (body == null || controller == null)
            return;

        // Segments are re-pulled only on force, so a per-frame refresh never overwrites a segment
        // choice while it is being made; sliders are re-pulled every frame because the bar's Spin
        // slider can move them from outside.
        if (force)
        {
            SidebarSliderRow.RefreshAll(sliders);
            SidebarSegmentRow.RefreshAll(segments);
        }
        else
            SidebarSliderRow.RefreshAll(sliders);

        // Depth mode writes pure black everywhere the subject is not: a background's values would have no
        // effect on the picture, only in the menu. Greyed, not hidden, so the mode unlocks it again.
        if (bgRow != null)
            bgRow.SetEnabled(!controller.IsDepth());

        // Folder navigation needs a model: nothing loaded means the buttons have nothing to act on.
        bool canStep = controller.CanStep();
        // Checking enabledSelf first skips SetEnabled when nothing changed, since this runs every
        // frame while the panel is open.
        if (prevBtn != null && prevBtn.enabledSelf != canStep)
            prevBtn.SetEnabled(canStep);
        if (nextBtn != null && nextBtn.enabledSelf != canStep)
            nextBtn.SetEnabled(canStep);

        string model = controller.ModelText();
        // The tooltip is refreshed only together with the name, so a folder change with an
        // unchanged model text keeps the old tooltip until a forced refresh.
        if (modelLabel != null && (force || model != lastModel))
        {
            lastModel = model;
            modelLabel.text = model;
            // Hovering over the name shows the folder: how far Prev and Next reach, without opening
            // the file browser just to look.
            modelLabel.tooltip = controller.AlsoFolderTip();
        }

        string size = controller.SizeText();
        if (sizeLabel != null && (force || size != lastSize))
        {
            lastSize = size;
            sizeLabel.text = size;
        }

        string hint = controller.HintText();
        if (hintLabel != null && (force || hint != lastHint))
        {
            lastHint = hint;
            hintLabel.text = hint;
        }
    }

    private void EnsureBuilt()
    {
        // Building is idempotent: once body exists every later call returns at once, so the rows,
        // handlers and lists are never added twice.
        if (body != null) return;
        // With no document or root yet, body stays null and the next Toggle tries again; Update
        // and Refresh stay inert until then.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        body = ToolOptionsSidebarPage.Build(root, "screenshot-options-sidebar", "screenshot-options-column");
        // If the sidebar page cannot be built nothing else is added, and body stays null so a
        // later call retries the whole build.
        if (body == null) return;

        FillHeader(root);

        // ---- MODEL: Prev / Next within the loaded model's folder, at the current rotation ----
        body.Add(SidebarSliderRow.Heading("MODEL"));
        Note(body, "Step through the models in this model's folder. The camera, the lights, the turntable " +
                   "angle and every setting stay exactly as they are - only the model changes.");

        VisualElement stepRow = new VisualElement();
        stepRow.style.flexDirection = FlexDirection.Row;
        stepRow.style.alignItems = Align.Center;
        stepRow.style.marginTop = 4;

        prevBtn = MakeButton("<", "Load the PREVIOUS model in this model's folder, at the current rotation.");
        prevBtn.style.width = 34;
        prevBtn.style.marginRight = 6;
        // Refresh(true) after the step re-pulls the segments and the labels for the newly loaded
        // model in the same click.
        prevBtn.clicked += () => { if (controller != null) controller.PrevModel(); Refresh(true); };
        stepRow.Add(prevBtn);

        nextBtn = MakeButton(">", "Load the NEXT model in this model's folder, at the current rotation.");
        nextBtn.style.width = 34;
        nextBtn.style.marginRight = 8;
        nextBtn.clicked += () => { if (controller != null) controller.NextModel(); Refresh(true); };
        stepRow.Add(nextBtn);

        modelLabel = new Label("");
        modelLabel.AddToClassList("tint-note");
        modelLabel.style.flexGrow = 1;
        modelLabel.style.flexShrink = 1;
        modelLabel.style.whiteSpace = WhiteSpace.Normal;
        // Position picking lets the label receive hover, which its folder tooltip needs; the size
        // and hint labels ignore picking.
        modelLabel.pickingMode = PickingMode.Position;
        stepRow.Add(modelLabel);
        body.Add(stepRow);

        // ---- BACKGROUND: what is behind the model ----
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("BACKGROUND"));

        List<SegmentedControl.Option> bgOptions = new List<SegmentedControl.Option>();
        bgOptions.Add(new SegmentedControl.Option {
            value = "bg", label = "Background", tooltip = "Keep whatever is behind the model" });
        bgOptions.Add(new SegmentedControl.Option {
            value = "color", label = "Color", tooltip = "Flat fill of the background color" });
        bgOptions.Add(new SegmentedControl.Option {
            value = "alpha", label = "Transparent", tooltip = "Alpha 0 - the subject only, for icons and labels" });

        // The getter falls back to "bg" when there is no controller, so the segment always shows
        // one of its three option values.
        SidebarSegmentRow.Handle bgSeg = SidebarSegmentRow.Build(body, theme,
            "Behind the model", bgOptions,
            () => controller != null ? controller.BackgroundValue() : "bg",
            (v) => { if (controller != null) controller.SetBackground(v); },
            "Ignored in Depth mode, which is always black behind the model.");
        segments.Add(bgSeg);
        // Kept so Refresh can grey the whole row in Depth mode.
        bgRow = bgSeg.root;

        // ---- TURNTABLE: spin the model in place; the lights and the camera stay put ----
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("TURNTABLE"));

        // The slider works in percent (-100 to 100) while Describe expects -1 to 1, hence v /
        // 100f; for example 25 reads as CW 25%.
        sliders.Add(SidebarSliderRow.Build(body, "Spin", -100f, 100f,
            () => controller != null ? controller.SpinPercent() : 0f,
            (v) => { if (controller != null) controller.SetSpinPercent(v); },
            (v) => ScreenshotTurntable.Describe(v / 100f),
            "Left of the middle turns the model counter-clockwise (seen from above), right turns it " +
            "clockwise, the middle is paused. The same slider as Spin on the bar."));

        // These bounds match the turntable's default minTopSpeed and maxTopSpeed; the fallback of
        // 90 matches its default topSpeed.
        sliders.Add(SidebarSliderRow.Build(body, "Top Speed", 10f, 360f,
            () => controller != null ? controller.TopSpeed() : 90f,
            (v) => { if (controller != null) controller.SetTopSpeed(v); },
            (v) => Mathf.RoundToInt(v) + " deg/s",
            "How fast the ends of the Spin slider turn. 360 = one full turn a second. Remembered."));

        Button stopBtn = MakeButton("Stop", "Pause the turntable. The model keeps the angle it reached.");
        stopBtn.style.marginTop = 6;
        // Forced, so the Spin slider snaps to the middle at once instead of waiting for the next
        // frame.
        stopBtn.clicked += () => { if (controller != null) controller.StopSpin(); Refresh(true); };
        body.Add(stopBtn);

        Note(body, "The model turns under the lights, about its own middle; the camera does not move. It " +
                   "pauses while a shot is being taken, and stops when Screenshot closes.");

        // ---- OUTPUT: the size, and the shoot buttons ----
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("OUTPUT"));

        sizeLabel = new Label("");
        sizeLabel.AddToClassList("slider-label");
        sizeLabel.style.marginTop = 2;
        sizeLabel.pickingMode = PickingMode.Ignore;
        body.Add(sizeLabel);

        hintLabel = new Label("");
        hintLabel.AddToClassList("tint-note");
        hintLabel.style.whiteSpace = WhiteSpace.Normal;
        hintLabel.pickingMode = PickingMode.Ignore;
        body.Add(hintLabel);

        // ---- FACEBOOK 3D: the photo plus a matching depth map, one button ----
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("FACEBOOK 3D"));

        Button fbBtn = MakeButton("Facebook 3D (image + depth)",
            "Save a Facebook 3D pair: the photo plus a matching \"_depth\" depth map (nearest white, " +
            "farthest black). Upload both to Facebook (or any depth-photo viewer) together.");
        fbBtn.style.marginTop = 2;
        fbBtn.clicked += () => { if (controller != null) controller.Facebook(); };
        body.Add(fbBtn);

        Note(body, "Writes Name.png and Name_depth.png through one Save dialog. Square is bumped to 4:3, " +
                   "which Facebook requires.");
    }

    private void FillHeader(VisualElement root)
    {
        // The shared ToolHeaderController builds the standard icon + title + subtitle header.
        VisualElement panel = root.Q("screenshot-options-sidebar");
        if (panel == null) return;
        // The header is cleared before the controller is looked up, so with no
        // ToolHeaderController the header is left empty rather than stale.
        VisualElement header = panel.Q(null, "panel-header");
        if (header == null) return;
        header.Clear();
        ToolHeaderController headerController = FindObjectOfType<ToolHeaderController>(true);
        if (headerController == null) return;
        Texture2D icon = Resources.Load<Texture2D>("Icons/camera");
        headerController.BuildHeader(header, icon, "Screenshot",
            "Shoot the view as a PNG, to the clipboard, or as a Facebook 3D pair");
    }

    private Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.style.height = 28;
        // MakeButton uses theme, so EnsureBuilt must have looked up theme before the first button
        // is made.
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }

    private static void Note(VisualElement into, string text)
    {
        Label note = new Label(text);
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        into.Add(note);
    }
}
