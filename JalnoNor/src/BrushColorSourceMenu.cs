using System;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

// The dropdown for the Paint tool's brush-colour button. It offers the three
// ways a brush can get its colour, side by side:
//   Color Picker, a flat colour chosen in the overlay colour picker;
//   PBR Materials, a material from the library, painted as its whole channel set;
//   Gradient, a blend of colours set up in the Gradient window.
// It works as a picker: clicking a row DISMISSES the menu and opens the matching
// window, so the artist moves on to choosing. The source in use is highlighted on its
// row. It floats above the panel layer and dismisses on an outside press or Escape.
public class BrushColorSourceMenu : MonoBehaviour
{
    [Header("Wiring")]
    public PaintEngine paintEngine;
    public ColorSwatchController colorSwatch;
    public OnlineMaterialWindowController materialsWindow;
    public MaterialBrushController materialBrush;
    public GradientWindowController gradientWindow;
    public GradientManager gradientManager;
    public UIThemeController theme;
    public StatusBarController statusBar;

    [Header("Layout")]
    public float menuWidth = 200f;
    public float iconSize = 22f;
    // How many strips the gradient preview icon is split into. Each strip shows the
    // gradient sampled at its position between 0 and 1.
    public int gradientIconStrips = 12;

    [Header("Look")]
    public Color offTextColor = new Color(0.78f, 0.80f, 0.84f, 1f);
    public Color hoverColor = new Color(1f, 1f, 1f, 0.08f);
    public Color fallbackAccent = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);

    // Whether the popover is showing. Other controllers read this to close their
    // popovers when it shows, and its own rows close it once a source is picked.
    public bool open;

    private VisualElement root;
    private VisualElement popover;
    private VisualElement anchor;

    private Button colorRow;
    private VisualElement colorIcon;
    private Label colorLabel;
    private bool colorHover;

    private Button materialRow;
    private VisualElement materialIcon;
    private Label materialLabel;
    private bool materialHover;

    private Button gradientRow;
    private VisualElement gradientIcon;
    private Label gradientLabel;
    private bool gradientHover;

    private Texture2D globeIcon;

    // Builds the popover once and hooks the outside-press and Escape dismissal on the
    // document root. Later calls do nothing.
    public void Initialize(UIDocument doc)
    {
        // A second call returns here because popover is already built, so callbacks are never
        // registered twice and the popover is never duplicated.
        if (doc == null || doc.rootVisualElement == null || popover != null)
        {
            return;
        }

        root = doc.rootVisualElement;
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        if (statusBar == null)
        {
            statusBar = FindObjectOfType<StatusBarController>(true);
        }

        globeIcon = Resources.Load<Texture2D>("Icons/globe");
        BuildPopover();

        // Registered in the trickle-down phase so the root sees every press and Escape before the
        // target handles it, even where a child stops propagation on bubble.
        root.RegisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.RegisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
        // Starts hidden and resets the open flag and hover state, so the first Toggle opens the
        // popover.
        Close();
    }

    private void OnDestroy()
    {
        if (root != null)
        {
            // The same phase flag as at registration is needed; otherwise the unregister does not
            // match and the handlers stay on the root.
            root.UnregisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
            root.UnregisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
        }

        if (popover != null)
        {
            popover.RemoveFromHierarchy();
        }
    }

    // Builds the popover with the Color Picker, PBR Materials and Gradient rows.
    private void BuildPopover()
    {
        popover = new VisualElement();
        popover.name = "brush-color-source-popover";
        popover.AddToClassList("view-menu-popover");
        popover.style.position = Position.Absolute;
        popover.style.left = 0f;
        popover.style.top = 0f;
        popover.style.width = menuWidth;
        popover.style.flexDirection = FlexDirection.Column;
        popover.style.paddingTop = 4f;
        popover.style.paddingBottom = 4f;
        popover.style.paddingLeft = 4f;
        popover.style.paddingRight = 4f;
        popover.style.backgroundColor = new Color(0.08627451f, 0.101960786f, 0.12941177f, 0.97f);
        Color border = new Color(1f, 1f, 1f, 0.16f);
        popover.style.borderTopWidth = 1f;
        popover.style.borderBottomWidth = 1f;
        popover.style.borderLeftWidth = 1f;
        popover.style.borderRightWidth = 1f;
        popover.style.borderTopColor = border;
        popover.style.borderBottomColor = border;
        popover.style.borderLeftColor = border;
        popover.style.borderRightColor = border;
        popover.style.borderTopLeftRadius = 8f;
        popover.style.borderTopRightRadius = 8f;
        popover.style.borderBottomLeftRadius = 8f;
        popover.style.borderBottomRightRadius = 8f;
        popover.style.display = DisplayStyle.None;
        popover.pickingMode = PickingMode.Position;
        // Stops the press from bubbling out of the popover, so other root-level handlers do not
        // see a click on a row.
        popover.RegisterCallback<PointerDownEvent>((e) => e.StopPropagation());

        colorRow = MakeRow("Color Picker...", "Open the color picker. The brush paints this color.",
            out colorIcon, out colorLabel, OnColorPicked);
        colorRow.RegisterCallback<PointerEnterEvent>((a) => { colorHover = true; Refresh(); });
        colorRow.RegisterCallback<PointerLeaveEvent>((a) => { colorHover = false; Refresh(); });
        popover.Add(colorRow);

        materialRow = MakeRow("PBR Materials...", "Open PBR Materials. Pick a material and the brush paints its color, bumps, roughness, metal and occlusion together.",
            out materialIcon, out materialLabel, OnMaterialPicked);
        materialRow.RegisterCallback<PointerEnterEvent>((a) => { materialHover = true; Refresh(); });
        materialRow.RegisterCallback<PointerLeaveEvent>((a) => { materialHover = false; Refresh(); });
        popover.Add(materialRow);

        gradientRow = MakeRow("Gradient...", "Open the Gradient window. Paint a Radial or Linear blend of colors instead of one flat color.",
            out gradientIcon, out gradientLabel, OnGradientPicked);
        // The live gradient is drawn as a horizontal bar across its strips. The filled row then
        // previews it at a glance.
        gradientIcon.style.flexDirection = FlexDirection.Row;
        // At least two strips, so a zero or negative setting still draws a ramp and the t division
        // in Refresh never divides by zero.
        for (int i = 0; i < Mathf.Max(2, gradientIconStrips); i++)
        {
            VisualElement strip = new VisualElement();
            strip.pickingMode = PickingMode.Ignore;
            strip.style.flexGrow = 1f;
            gradientIcon.Add(strip);
        }

        gradientRow.RegisterCallback<PointerEnterEvent>((a) => { gradientHover = true; Refresh(); });
        gradientRow.RegisterCallback<PointerLeaveEvent>((a) => { gradientHover = false; Refresh(); });
        popover.Add(gradientRow);

        root.Add(popover);
    }

    // Builds one icon row. The caller registers the hover and leave callbacks.
    private Button MakeRow(string text, string tooltip,
        out VisualElement icon, out Label label, Action onClick)
    {
        Button row = new Button();
        row.text = "";
        row.tooltip = tooltip;
        row.AddToClassList("view-menu-item");
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = 32f;
        row.style.marginLeft = 0f;
        row.style.marginRight = 0f;
        row.style.marginTop = 0f;
        row.style.marginBottom = 1f;
        row.style.paddingLeft = 6f;
        row.style.paddingRight = 6f;
        row.style.paddingTop = 0f;
        row.style.paddingBottom = 0f;
        row.style.borderTopWidth = 0f;
        row.style.borderBottomWidth = 0f;
        row.style.borderLeftWidth = 0f;
        row.style.borderRightWidth = 0f;
        row.style.borderTopLeftRadius = 5f;
        row.style.borderTopRightRadius = 5f;
        row.style.borderBottomLeftRadius = 5f;
        row.style.borderBottomRightRadius = 5f;
        row.style.backgroundColor = new Color(0f, 0f, 0f, 0f);

        icon = new VisualElement();
        icon.pickingMode = PickingMode.Ignore;
        icon.style.width = iconSize;
        icon.style.height = iconSize;
        icon.style.flexShrink = 0f;
        icon.style.minWidth = iconSize;
        icon.style.minHeight = iconSize;
        icon.style.marginRight = 10f;
        Color iconOutline = new Color(1f, 1f, 1f, 0.22f);
        icon.style.borderTopWidth = 1f;
        icon.style.borderBottomWidth = 1f;
        icon.style.borderLeftWidth = 1f;
        icon.style.borderRightWidth = 1f;
        icon.style.borderTopColor = iconOutline;
        icon.style.borderBottomColor = iconOutline;
        icon.style.borderLeftColor = iconOutline;
        icon.style.borderRightColor = iconOutline;
        icon.style.borderTopLeftRadius = 4f;
        icon.style.borderTopRightRadius = 4f;
        icon.style.borderBottomLeftRadius = 4f;
        icon.style.borderBottomRightRadius = 4f;
        icon.style.overflow = Overflow.Hidden;
        row.Add(icon);

        label = new Label(text);
        label.pickingMode = PickingMode.Ignore;
        label.style.flexGrow = 1f;
        label.style.fontSize = 12f;
        label.style.color = offTextColor;
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        label.style.paddingLeft = 0f;
        label.style.marginLeft = 0f;
        row.Add(label);

        // Wrapped in a lambda so the Action is called when clicked, not bound at build time.
        row.clicked += () => onClick();
        return row;
    }

    private void OnColorPicked()
    {
        // Closing first means the menu is gone whether or not the window can be found.
        Close();
        if (colorSwatch == null)
        {
            // A late lookup including inactive objects, cached so later picks skip the search.
            colorSwatch = FindObjectOfType<ColorSwatchController>(true);
        }

        if (colorSwatch != null)
        {
            colorSwatch.Open();
            return;
        }

        // With no window found, the only feedback is the status bar, and nothing at all when that
        // is missing too.
        if (statusBar != null)
        {
            statusBar.SetStatus("The color picker is not wired, so it could not be opened.");
        }
    }

    private void OnMaterialPicked()
    {
        Close();
        if (materialsWindow == null)
        {
            materialsWindow = FindObjectOfType<OnlineMaterialWindowController>(true);
        }

        if (materialsWindow != null)
        {
            materialsWindow.SetOpen(true);
            return;
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("PBR Materials is not wired, so it could not be opened.");
        }
    }

    private void OnGradientPicked()
    {
        Close();
        if (gradientWindow == null)
        {
            gradientWindow = FindObjectOfType<GradientWindowController>(true);
        }

        if (gradientWindow != null)
        {
            gradientWindow.SetOpen(true);
            return;
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("The Gradient window is not wired, so it could not be opened.");
        }
    }

    // Toggles the popover beneath its icon.
    public void Toggle(VisualElement anchorElement)
    {
        if (open)
        {
            Close();
        }
        else
        {
            Open(anchorElement);
        }
    }

    // Shows the popover anchored beneath the given icon.
    public void Open(VisualElement anchorElement)
    {
        if (popover == null)
        {
            return;
        }

        // The anchor is stored so Place can measure it and the outside-press check can ignore
        // presses on the button that opened the menu.
        anchor = anchorElement;
        open = true;
        popover.style.display = DisplayStyle.Flex;
        // Placed after the display change so the popover is visible at its new spot on the same
        // frame.
        Place();
        // Brought to front so it draws above elements added to the root later.
        popover.BringToFront();
        Refresh();
    }

    public void Close()
    {
        open = false;
        colorHover = false;
        materialHover = false;
        gradientHover = false;
        if (popover != null)
        {
            popover.style.display = DisplayStyle.None;
        }
    }

    // Places the popover beneath the anchoring icon, aligned to its left edge.
    private void Place()
    {
        if (anchor == null || root == null)
        {
            return;
        }

        Rect iconBound = anchor.worldBound;
        // 6 panel pixels below the anchor's bottom edge, converted from world space into
        // root-local coordinates because the popover is absolutely positioned in the root.
        Vector2 topLeft = root.WorldToLocal(new Vector2(iconBound.xMin, iconBound.yMax + 6f));
        // The furthest left edge that still leaves the full menuWidth plus a 6px margin, floored
        // at 0 for a root narrower than the menu.
        float maxLeft = Mathf.Max(0f, root.layout.width - menuWidth - 6f);
        // Clamped so the popover stays inside the panel.
        popover.style.left = Mathf.Clamp(topLeft.x, 6f, Mathf.Max(6f, maxLeft));
        popover.style.top = topLeft.y;
    }

    // Keeps the rows current while open.
    private void Update()
    {
        if (open)
        {
            // Refreshed every frame while open because brush colour, material and gradient can
            // change elsewhere without notifying this menu.
            Refresh();
        }
    }

    // True while a material is the active brush source.
    public bool MaterialInUse()
    {
        return materialBrush != null && materialBrush.IsActive;
    }

    // Repaints the rows. A source lights only while it is the one actually in use, so the menu
    // doubles as a readout.
    public void Refresh()
    {
        if (popover == null)
        {
            return;
        }

        // Read on each refresh so a theme change shows up while the menu is open.
        Color accent = theme != null ? theme.GetAccentVivid() : fallbackAccent;

        bool materialActive = MaterialInUse();

        // An active material takes precedence over the gradient; with neither the brush
        // takes its colour straight from the picker.
        bool gradientActive;
        if (colorIcon != null)
        {
            // Shows the current brush colour.
            Color paintColor = paintEngine != null ? paintEngine.brushColor : Color.white;
            // Alpha is forced to 1 so a transparent brush colour still shows as a solid swatch.
            colorIcon.style.backgroundColor = new Color(paintColor.r, paintColor.g, paintColor.b, 1f);
        }

        if (materialIcon != null)
        {
            // The material swatch previews the brush's own Albedo map when a material is active,
            // and the globe otherwise.
            Texture2D albedo = null;
            if (materialBrush != null && materialBrush.activeSet != null)
            {
                albedo = materialBrush.activeSet.Map(PaintChannel.Albedo);
            }

            if (albedo != null)
            {
                materialIcon.style.backgroundImage = new StyleBackground(albedo);
                materialIcon.style.unityBackgroundImageTintColor = Color.white;
                // The dark backing shows behind transparent parts of the albedo texture.
                materialIcon.style.backgroundColor = new Color(0.1f, 0.11f, 0.13f, 1f);
            }
            else
            {
                // Without a globe icon the background image is cleared, leaving only the black
                // fill.
                materialIcon.style.backgroundImage = globeIcon != null ? new StyleBackground(globeIcon) : default;
                materialIcon.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, 0.7f);
                materialIcon.style.backgroundColor = Color.black;
            }
        }

        if (gradientManager == null)
        {
            // Looked up again on each refresh while unset, so a gradient manager created later is
            // still found.
            gradientManager = GradientManager.FindLive();
        }

        // Only one source is active at a time: material first, then gradient, and the colour row
        // lights when neither is.
        gradientActive = !materialActive && gradientManager != null && gradientManager.gradientOn;

        // Previews the live gradient across the strips, or a black-to-white ramp without one.
        if (gradientIcon != null)
        {
            int stripCount = gradientIcon.childCount;
            for (int i = 0; i < stripCount; i++)
            {
                // Strip i of n samples t = i/(n−1), so with 12 strips the first sits at 0, the
                // last at 1 and strip 6 at 6/11 ≈ 0.545.
                float t = stripCount > 1 ? (float)i / (stripCount - 1) : 0f;
                Color stripColor = gradientManager != null ? gradientManager.Evaluate(t) : Color.Lerp(Color.black, Color.white, t);
                gradientIcon[i].style.backgroundColor = new Color(stripColor.r, stripColor.g, stripColor.b, 1f);
            }
        }

        // Exactly one row is marked active, following the precedence above.
        PaintRow(colorRow, colorLabel, !materialActive && !gradientActive, colorHover, accent);
        PaintRow(materialRow, materialLabel, materialActive, materialHover, accent);
        PaintRow(gradientRow, gradientLabel, gradientActive, gradientHover, accent);
    }

    // Applies the row highlight. The active state tints the label rather than the
    // row, so the hover wash still explains which row the pointer is on.
    private void PaintRow(Button row, Label label, bool active, bool hovered, Color accent)
    {
        if (row == null || label == null)
        {
            return;
        }

        label.style.color = active ? accent : offTextColor;
        row.style.backgroundColor = hovered ? hoverColor : new Color(0f, 0f, 0f, 0f);
    }

    // Dismisses the popover on a press outside it and outside its anchor.
    private void HandleRootPointerDown(PointerDownEvent evt)
    {
        if (!open)
        {
            return;
        }

        VisualElement target = evt.target as VisualElement;
        // Walks up from the pressed element, so presses on a row's child or on the anchor's
        // children count as inside.
        for (VisualElement walker = target; walker != null; walker = walker.parent)
        {
            if (walker == popover || walker == anchor)
            {
                return; // Pressed inside the popover or its button.
            }
        }

        // Only presses outside both close the menu, so a press on the anchor leaves Toggle to
        // close it and it does not reopen at once.
        Close();
    }

    private void HandleRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            Close();
            // Stopped so Escape does not also reach other handlers when it was used to close this
            // menu.
            evt.StopPropagation();
        }
    }
}
