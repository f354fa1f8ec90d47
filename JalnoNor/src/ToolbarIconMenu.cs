/*
 * Adds a dropdown popover to a toolbar pill that holds an icon button. Initialize inserts a caret
 * button after the icon, builds a hidden, absolutely positioned popover on the document root, and
 * hooks pointer and key handlers. Callers then fill the popover with toggle rows, headers,
 * dividers and sliders; rows read their state through the isOn and isEnabled delegates and repaint
 * when those results change or a sync is forced. The popover opens from the caret, from a right
 * press on the icon, or from a held left press on the icon, and it closes on Escape, on a press
 * outside both popover and pill, or through Close. Initialize must run first, because the Add
 * methods do nothing and return null while the popover is unbuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ToolbarIconMenu : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    public string menuName = "toolbar-icon-menu";
    public float menuWidth = 210f;

    /// <summary>
    /// A held left press on the icon opens the menu once it lasts this many unscaled seconds
    /// without the pointer moving more than longPressMovePixels; Update compares squared distances,
    /// so 8 pixels becomes a limit of 64.
    /// </summary>
    public float longPressSeconds = 0.45f;
    public float longPressMovePixels = 8f;

    public Color offTextColor = new Color(0.78f, 0.80f, 0.84f, 1f);
    public Color disabledTextColor = new Color(0.36f, 0.39f, 0.45f, 1f);
    public Color headerTextColor = new Color(0.50f, 0.54f, 0.60f, 1f);
    public Color hoverColor = new Color(1f, 1f, 1f, 0.08f);
    public Color fallbackAccent = new Color(46f / 255f, 230f / 255f, 201f / 255f, 1f);

    public bool open;
    // Why the popover last went from open to closed.
    public string lastCloseReason;
    public VisualElement pill;
    public Button iconButton;
    public Button caretButton;

    public Action onTap;

    private readonly List<ToolbarIconMenuRow> rows = new List<ToolbarIconMenuRow>();
    private readonly List<ToolbarIconMenuSlider> sliders = new List<ToolbarIconMenuSlider>();

    private VisualElement root;
    private VisualElement popover;
    /// <summary>
    /// Starts fully transparent, so the first Update while open treats any opaque accent as a
    /// change and reapplies slider colors and the caret border.
    /// </summary>
    private Color appliedAccent = new Color(0f, 0f, 0f, 0f);

    /// <summary>
    /// Armed by a left press on the icon and cleared by Update on release, on drift past the move
    /// limit, or once the hold time is reached.
    /// </summary>
    private bool pressArmed;
    private float pressStartTime;
    private Vector2 pressStartScreen;
    /// <summary>
    /// Set when a long press opens the menu, so the icon's click that follows the release is
    /// swallowed instead of also running onTap.
    /// </summary>
    private bool suppressNextClick;

    /// <summary>
    /// References are stored before the null check, so if the document, its root, the pill or the
    /// icon is missing the method returns with the popover unbuilt and every Add method becomes a
    /// no-op.
    /// </summary>
    public void Initialize(UIDocument doc, VisualElement pillElement, Button icon, Action tap)
    {
        uiDocument = doc;
        pill = pillElement;
        iconButton = icon;
        onTap = tap;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        if (doc == null || doc.rootVisualElement == null || pill == null || icon == null)
            return;

        root = doc.rootVisualElement;
        pill.AddToClassList("toolbar-icon-menu-pill");

        icon.clicked += HandleIconClicked;
        // Registered in the trickle-down phase, so the pill sees the press before the icon button
        // handles it.
        pill.RegisterCallback<PointerDownEvent>(HandlePillPointerDown, TrickleDown.TrickleDown);

        caretButton = ToolbarCaretButton.Create(menuName + "-caret", "Options");
        caretButton.style.height = 30f;
        caretButton.style.minHeight = 30f;
        caretButton.style.marginLeft = 2f;
        caretButton.style.marginRight = 0f;
        caretButton.clicked += Toggle;

        // IndexOf returns -1 when the icon is not a direct child of the pill, and the caret is
        // then appended at the end.
        int iconIndex = pill.IndexOf(icon);
        if (iconIndex >= 0)
            pill.Insert(iconIndex + 1, caretButton);
        else
            pill.Add(caretButton);

        BuildPopover();

        // Trickle-down on the root lets outside presses be seen before any target below can stop
        // them.
        root.RegisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.RegisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);

        // Hides the popover and clears the caret border; open is still false here, so
        // lastCloseReason is left unset.
        SetOpen(false);
    }

    /// <summary>
    /// Each handler is removed in the same phase it was registered with, since an unregister only
    /// matches that phase; the popover is removed because it lives under the document root rather
    /// than under this component.
    /// </summary>
    private void OnDestroy()
    {
        if (iconButton != null)
            iconButton.clicked -= HandleIconClicked;
        if (caretButton != null)
            caretButton.clicked -= Toggle;
        if (pill != null)
            pill.UnregisterCallback<PointerDownEvent>(HandlePillPointerDown, TrickleDown.TrickleDown);
        if (root != null)
        {
            root.UnregisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
            root.UnregisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
        }
        if (popover != null)
            popover.RemoveFromHierarchy();
    }

    public void SetTooltip(string iconTip, string caretTip)
    {
        if (iconButton != null)
            iconButton.tooltip = iconTip;
        if (caretButton != null)
            caretButton.tooltip = caretTip;
    }

    /// <summary>
    /// The popover starts hidden at the root's top-left corner, and Place sets left and top when it
    /// opens. Position picking lets it receive presses, which the root handler then recognizes as
    /// inside.
    /// </summary>
    private void BuildPopover()
    {
        popover = new VisualElement();
        popover.name = menuName + "-popover";
        popover.AddToClassList("view-menu-popover");
        popover.style.position = Position.Absolute;
        popover.style.left = 0f;
        popover.style.top = 0f;
        popover.style.right = StyleKeyword.Auto;
        popover.style.width = menuWidth;
        popover.style.flexDirection = FlexDirection.Column;
        popover.style.paddingTop = 4f;
        popover.style.paddingBottom = 4f;
        popover.style.paddingLeft = 4f;
        popover.style.paddingRight = 4f;
        popover.style.backgroundColor = new Color(22f / 255f, 26f / 255f, 33f / 255f, 0.97f);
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

        root.Add(popover);
    }

    /// <summary>
    /// Rows are appended after whatever the popover already holds, in call order. A new row is not
    /// painted until the next SyncAll, which sees synced as false and paints it.
    /// </summary>
    public ToolbarIconMenuRow AddToggleRow(string label, string tooltip, Func<bool> isOn, Func<bool> isEnabled, Action action)
    {
        if (popover == null)
            return null;

        ToolbarIconMenuRow row = new ToolbarIconMenuRow();
        row.label = label;
        row.tooltip = tooltip;
        row.isOn = isOn;
        row.isEnabled = isEnabled;
        row.action = action;

        row.button = new Button();
        // The button's own text stays empty; the visible label is a child Label that ignores
        // picking, so presses on it land on the button.
        row.button.text = "";
        row.button.tooltip = tooltip;
        row.button.AddToClassList("view-menu-item");
        row.button.style.flexDirection = FlexDirection.Row;
        row.button.style.alignItems = Align.Center;
        row.button.style.height = 28f;
        row.button.style.marginLeft = 0f;
        row.button.style.marginRight = 0f;
        row.button.style.marginTop = 0f;
        row.button.style.marginBottom = 1f;
        row.button.style.paddingLeft = 10f;
        row.button.style.borderTopWidth = 0f;
        row.button.style.borderBottomWidth = 0f;
        row.button.style.borderLeftWidth = 0f;
        row.button.style.borderRightWidth = 0f;
        row.button.style.borderTopLeftRadius = 5f;
        row.button.style.borderTopRightRadius = 5f;
        row.button.style.borderBottomLeftRadius = 5f;
        row.button.style.borderBottomRightRadius = 5f;
        row.button.style.backgroundColor = new Color(0f, 0f, 0f, 0f);

        row.text = new Label(label);
        row.text.pickingMode = PickingMode.Ignore;
        row.text.style.flexGrow = 1f;
        row.text.style.fontSize = 12f;
        row.text.style.color = offTextColor;
        row.text.style.unityTextAlign = TextAnchor.MiddleLeft;
        row.text.style.paddingLeft = 0f;
        row.text.style.marginLeft = 0f;
        row.button.Add(row.text);

        // Each closure captures this row, so hover and click act on the row they were built for.
        ToolbarIconMenuRow captured = row;
        row.button.RegisterCallback<PointerEnterEvent>(delegate { captured.hovered = true; PaintRow(captured); });
        row.button.RegisterCallback<PointerLeaveEvent>(delegate { captured.hovered = false; PaintRow(captured); });
        // Clicks go through ActivateRow, which ignores them while isEnabled returns false.
        row.button.clicked += delegate { ActivateRow(captured); };

        popover.Add(row.button);
        rows.Add(row);
        return row;
    }

    public void AddHeader(string label)
    {
        if (popover == null)
            return;

        // Header text is upper-cased with the invariant culture, so label must not be null.
        Label header = new Label(label.ToUpperInvariant());
        header.pickingMode = PickingMode.Ignore;
        header.style.fontSize = 10f;
        header.style.color = headerTextColor;
        header.style.unityFontStyleAndWeight = FontStyle.Bold;
        header.style.paddingLeft = 10f;
        header.style.marginTop = 4f;
        header.style.marginBottom = 2f;
        header.style.height = 16f;
        header.style.unityTextAlign = TextAnchor.MiddleLeft;
        popover.Add(header);
    }

    public void AddDivider()
    {
        if (popover == null)
            return;

        VisualElement divider = new VisualElement();
        divider.pickingMode = PickingMode.Ignore;
        divider.style.height = 1f;
        divider.style.marginTop = 4f;
        divider.style.marginBottom = 4f;
        divider.style.marginLeft = 8f;
        divider.style.marginRight = 8f;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.10f);
        popover.Add(divider);
    }

    public ToolbarIconMenuSlider AddSlider(string label, float min, float max, float step, Func<float> get, Action<float> set, Func<float, string> format, float[] presets)
    {
        if (popover == null)
            return null;

        ToolbarIconMenuSlider slider = new ToolbarIconMenuSlider();
        slider.label = label;
        slider.min = min;
        slider.max = max;
        slider.step = step;
        slider.get = get;
        slider.set = set;
        slider.format = format;
        slider.presets = presets;

        // With the default menuWidth of 210 this passes 184; colors are applied before the slider
        // joins the list used by later accent updates.
        popover.Add(slider.Build(menuWidth - 10f - 16f, offTextColor));
        slider.ApplyColors(theme);

        sliders.Add(slider);
        return slider;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void Open()
    {
        SetOpen(true);
    }

    public void Close()
    {
        SetOpen(false);
    }

    public bool IsOpen()
    {
        return open;
    }

    /// <summary>
    /// Opening forces a full sync before Place, so rows hold current content when measured, and a
    /// second Place runs on a later scheduler tick. SyncCaret runs on every call, so the caret
    /// border follows open in both directions.
    /// </summary>
    private void SetOpen(bool on)
    {
        if (!on && open)
            lastCloseReason = "closed";

        open = on;

        if (popover != null)
        {
            popover.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

            if (on)
            {
                popover.BringToFront();
                // One-frame-late re-place: resolvedStyle height is not reliable on the same
                // frame the popover becomes visible, so re-place once the layout has settled.
                SyncAll(true);
                Place();
                popover.schedule.Execute((System.Action)delegate { Place(); SyncAll(true); });
            }
        }

        SyncCaret();
    }

    /// <summary>
    /// Puts the popover 4 pixels below the pill, aligned to its left edge, then clamps it inside
    /// the root with a 4 pixel margin. Example: root 0 to 800 wide, pill xMin 700, width 210 gives
    /// 910, past 796, so x becomes 800 minus 210 minus 4, which is 586.
    /// </summary>
    private void Place()
    {
        if (popover == null || pill == null || root == null)
            return;

        Rect rootBound = root.worldBound;
        Rect pillBound = pill.worldBound;
        // A pill narrower than a pixel has not been laid out yet, so placement waits for a later
        // call.
        if (pillBound.width <= 1f)
            return;

        float width = popover.resolvedStyle.width;
        if (width <= 1f)
            width = menuWidth;

        float height = popover.resolvedStyle.height;

        float x = pillBound.xMin;
        float y = pillBound.yMax + 4f;

        if (x + width > rootBound.xMax - 4f)
            x = rootBound.xMax - width - 4f;
        if (x < rootBound.xMin + 4f)
            x = rootBound.xMin + 4f;

        // The height check is skipped while height is unresolved, which happens on the first,
        // same-frame call; the top is clamped to the root edge with no margin.
        if (height > 1f && y + height > rootBound.yMax - 4f)
            y = rootBound.yMax - height - 4f;
        if (y < rootBound.yMin)
            y = rootBound.yMin;

        // worldBound is in panel space, but left and top are relative to the root, so the corner
        // is converted first.
        Vector2 local = root.WorldToLocal(new Vector2(x, y));
        popover.style.left = local.x;
        popover.style.top = local.y;
    }

    private void HandleIconClicked()
    {
        if (suppressNextClick)
        {
            suppressNextClick = false;
            return;
        }

        // The tap may change what the rows display, so an open menu is force-synced afterward.
        if (onTap != null)
            onTap();

        if (open)
            SyncAll(true);
    }

    private void HandlePillPointerDown(PointerDownEvent evt)
    {
        if (iconButton == null)
            return;
        // Only presses on the icon or its descendants count; presses on the caret or elsewhere in
        // the pill fall through.
        if (!IsInside(evt.target as VisualElement, iconButton))
            return;

        // Button 1 is the right button; it toggles the menu and stops propagation so the press
        // goes no further.
        if (evt.button == 1)
        {
            Toggle();
            evt.StopPropagation();
            return;
        }

        if (evt.button != 0)
            return;

        suppressNextClick = false;
        pressArmed = true;
        pressStartTime = Time.unscaledTime;
        // Reads the position from PointerInput, the same source Update compares against, so the
        // drift test uses one coordinate space.
        pressStartScreen = PointerInput.Position();
    }

    private void HandleRootPointerDown(PointerDownEvent evt)
    {
        if (!open)
            return;

        VisualElement target = evt.target as VisualElement;
        if (target != null)
        {
            // Presses inside the popover or the pill are left alone so rows and the caret keep
            // working while open.
            if (IsInside(target, popover) || IsInside(target, pill))
                return;
        }

        SetOpen(false);
    }

    private void HandleRootKeyDown(KeyDownEvent evt)
    {
        if (!open)
            return;

        if (evt.keyCode != KeyCode.Escape)
            return;

        SetOpen(false);
        evt.StopPropagation();
    }

    /// <summary>
    /// Each frame, checks device input for a left, right or middle press and closes when its point
    /// lies outside both popover and pill.
    /// </summary>
    private void CloseOnOutsidePress()
    {
        if (!open)
            return;
        if (root == null || root.panel == null)
            return;
        if (!(PointerInput.WasPressedThisFrame() || PointerInput.RightWasPressedThisFrame() || PointerInput.MiddleWasPressedThisFrame()))
            return;

        Vector2 screen = PointerInput.Position();
        // The screen y is flipped from a bottom-left origin before conversion to panel
        // coordinates.
        Vector2 uiPoint = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
        if (popover != null && popover.worldBound.Contains(uiPoint))
            return;
        if (pill != null && pill.worldBound.Contains(uiPoint))
            return;

        SetOpen(false);
    }

    /// <summary>
    /// Long press runs first so a menu it opens is synced in the same frame. While open, accent
    /// changes are checked every frame.
    /// </summary>
    private void Update()
    {
        if (pressArmed)
        {
            if (!PointerInput.IsPressed())
            {
                pressArmed = false;
            }
            else if ((PointerInput.Position() - pressStartScreen).sqrMagnitude > longPressMovePixels * longPressMovePixels)
            {
                pressArmed = false;
            }
            else if (Time.unscaledTime - pressStartTime >= longPressSeconds)
            {
                pressArmed = false;
                suppressNextClick = true;
                SetOpen(true);
            }
        }

        CloseOnOutsidePress();

        if (!open)
            return;

        Color accent = CurrentAccent();
        bool accentChanged = accent != appliedAccent;
        if (accentChanged)
        {
            appliedAccent = accent;
            for (int i = 0; i < sliders.Count; i++)
                sliders[i].ApplyColors(theme);
            SyncCaret();
        }

        // An accent change forces every row to repaint, since their colors derive from it;
        // otherwise only rows whose delegate results changed repaint.
        SyncAll(accentChanged);
    }

    private void ActivateRow(ToolbarIconMenuRow row)
    {
        if (row == null)
            return;

        // A null isEnabled counts as enabled, matching SyncAll.
        bool enabled = row.isEnabled == null || row.isEnabled();
        if (!enabled)
            return;

        if (row.action != null)
            row.action();

        // Forced because the action may change any row's state, not just this one.
        SyncAll(true);
    }

    /// <summary>
    /// Calls every row's delegates on each call; a null isOn counts as off and a null isEnabled as
    /// enabled. Sliders get the same force flag.
    /// </summary>
    public void SyncAll(bool force)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            ToolbarIconMenuRow row = rows[i];
            bool on = row.isOn != null && row.isOn();
            bool enabled = row.isEnabled == null || row.isEnabled();
            if (force || !row.synced || row.syncedOn != on || row.syncedEnabled != enabled)
            {
                row.synced = true;
                row.syncedOn = on;
                row.syncedEnabled = enabled;
                PaintRow(row);
            }
        }

        for (int i = 0; i < sliders.Count; i++)
            sliders[i].Refresh(force);
    }

    /// <summary>
    /// Paints from the last synced values rather than calling the delegates, so hover repaints do
    /// not query state.
    /// </summary>
    private void PaintRow(ToolbarIconMenuRow row)
    {
        if (row == null || row.button == null)
            return;

        bool on = row.syncedOn;
        bool enabled = row.syncedEnabled;
        Color accent = CurrentAccent();

        if (!enabled)
            row.text.style.color = disabledTextColor;
        else
            row.text.style.color = on ? accent : offTextColor;

        row.text.style.unityFontStyleAndWeight = (on && enabled) ? FontStyle.Bold : FontStyle.Normal;

        // Background order: transparent, then 0.13 accent alpha when on and enabled, then on hover
        // 0.20 accent if on or hoverColor if off. Disabled rows stay transparent even when
        // hovered.
        Color background = new Color(0f, 0f, 0f, 0f);
        if (on && enabled)
            background = new Color(accent.r, accent.g, accent.b, 0.13f);
        if (row.hovered && enabled)
            background = on ? new Color(accent.r, accent.g, accent.b, 0.20f) : hoverColor;

        row.button.style.backgroundColor = background;
    }

    /// <summary>
    /// While open, the caret gets a 1 pixel accent border, set through the theme when one exists.
    /// </summary>
    private void SyncCaret()
    {
        if (caretButton == null)
            return;

        if (open)
        {
            Color accent = CurrentAccent();
            caretButton.style.borderTopWidth = 1f;
            caretButton.style.borderBottomWidth = 1f;
            caretButton.style.borderLeftWidth = 1f;
            caretButton.style.borderRightWidth = 1f;
            if (theme != null)
                theme.SetBorderColor(caretButton, accent);
            else
            {
                caretButton.style.borderTopColor = accent;
                caretButton.style.borderBottomColor = accent;
                caretButton.style.borderLeftColor = accent;
                caretButton.style.borderRightColor = accent;
            }
        }
        else
        {
            // StyleKeyword.Null removes the inline values, so the stylesheet's own border applies
            // again.
            caretButton.style.borderTopWidth = StyleKeyword.Null;
            caretButton.style.borderBottomWidth = StyleKeyword.Null;
            caretButton.style.borderLeftWidth = StyleKeyword.Null;
            caretButton.style.borderRightWidth = StyleKeyword.Null;
            caretButton.style.borderTopColor = StyleKeyword.Null;
            caretButton.style.borderBottomColor = StyleKeyword.Null;
            caretButton.style.borderLeftColor = StyleKeyword.Null;
            caretButton.style.borderRightColor = StyleKeyword.Null;
        }
    }

    private Color CurrentAccent()
    {
        if (theme != null)
            return theme.GetAccentVivid();
        return fallbackAccent;
    }

    /// <summary>
    /// Walks up the parent chain; the container itself counts as inside, and a null container never
    /// contains anything.
    /// </summary>
    private static bool IsInside(VisualElement el, VisualElement container)
    {
        if (container == null)
            return false;
        while (el != null)
        {
            if (el == container)
                return true;
            el = el.parent;
        }
        return false;
    }
}

/// <summary>
/// Per-row state shared with ToolbarIconMenu: the caller's delegates, the created elements, and the
/// values last painted.
/// </summary>
public class ToolbarIconMenuRow
{
    public string label;
    public string tooltip;
    public Func<bool> isOn;
    public Func<bool> isEnabled;
    public Action action;
    public Button button;
    public Label text;
    /// <summary>
    /// False until the first SyncAll paints the row, which makes that first sync repaint it even
    /// when not forced.
    /// </summary>
    public bool synced;
    public bool syncedOn;
    public bool syncedEnabled;
    public bool hovered;
}
