/*
 * Runs the "quiver", a pop-up picker over the viewport. It shows the recently used tools, colors
 * and brush sizes, a button for the ink swatch, and a row of paint-channel chips. Space toggles
 * it. In flat 2D mode only a short, still tap of Space counts. Opening builds the view into the UI
 * document once, freezes the history, and lays the picker out around the pointer. While it is
 * open, Update keeps the highlights in sync every frame. Pointer events are hit-tested through the
 * layout and sent to the Pick methods, which apply the choice, record it in the history, refresh
 * the view and report to the status bar.
 */
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class QuiverController : MonoBehaviour
{
    /// <summary>
    /// Kind codes returned by layout.HitTest and stored in view.hoverKind. Divider is hit-testable
    /// but never acts and never highlights.
    /// </summary>
    private const int KindNone = 0;
    private const int KindTool = 1;
    private const int KindColor = 2;
    private const int KindSize = 3;
    private const int KindDivider = 4;
    private const int KindSwatch = 5;
    private const int KindChip = 6;

    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;
    public OrbitCamera orbitCamera;
    public StatusBarController statusBar;
    public UIDocument uiDocument;
    public DecalSettings decalSettings;
    public ViewportBrushSliders viewportBrushSliders;
    public QuiverHistory history;
    public QuiverLayout layout;
    public InkSwatchController inkSwatch;
    public ChannelWriteMask channelMask;
    public PbrPaintMode pbrMode;

    public bool isOpen;
    public bool leftHanded;
    public QuiverView view;
    /// <summary>
    /// Longest Space hold, in unscaled seconds, that still counts as a tap in flat 2D mode.
    /// </summary>
    public float tapSeconds = 0.3f;

    /// <summary>
    /// Set to Time.frameCount on every Close, and stays -1 until the first close.
    /// </summary>
    public int closedFrame = -1;

    private VisualElement overlay;
    /// <summary>
    /// Tap-tracking state for flat 2D mode: whether the current Space press can still become a
    /// toggle, plus when and where it started.
    /// </summary>
    private bool spaceTapArmed;
    private float spaceDownTime;
    private Vector2 spaceDownPointer;

    private void Start()
    {
        EnsureParts();
        if (history != null)
        {
            history.Initialize();
        }
    }

    private void Update()
    {
        ReadKeys();
        if (isOpen && view != null)
        {
            RefreshCurrent();
        }
    }

    private void ReadKeys()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        // Disarming here means a Space press that began in a text field can't toggle the quiver
        // when it is released later.
        if (IsTyping())
        {
            spaceTapArmed = false;
            return;
        }
        // Returns so the same frame can't also run the Space handling and reopen the quiver.
        if (isOpen && keyboard.escapeKey.wasPressedThisFrame)
        {
            Close();
            return;
        }
        bool modified = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed
            || keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed;
        bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
        // Space counts only with no Ctrl or Command held, and with Shift held exactly when
        // DebugHooks.enabled is true. With debug hooks on, Shift+Space is needed; otherwise plain
        // Space works.
        bool expected = DebugHooks.enabled;
        bool shiftOk = !modified && shift == expected;
        // In flat 2D mode, Space held with a drag or a button is not a toggle. The press arms a
        // tap, and holding a pointer button or moving the pointer more than 6 pixels disarms it
        // (36 is 6 squared). For example, a 5 px by 4 px move gives 41 > 36 and disarms. The early
        // return keeps the plain-press branch below from also firing.
        if (orbitCamera != null && orbitCamera.flat2DMode)
        {
            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                spaceTapArmed = shiftOk;
                spaceDownTime = Time.unscaledTime;
                spaceDownPointer = PointerScreenPos();
            }
            if (spaceTapArmed && keyboard.spaceKey.isPressed
                && (AnyPointerButtonHeld() || (PointerScreenPos() - spaceDownPointer).sqrMagnitude > 36f))
            {
                spaceTapArmed = false;
            }
            if (keyboard.spaceKey.wasReleasedThisFrame)
            {
                // A release within tapSeconds (0.3 s by default) of an armed press toggles. A
                // slower release only clears the armed flag.
                if (spaceTapArmed && Time.unscaledTime - spaceDownTime <= tapSeconds)
                {
                    Toggle();
                }
                spaceTapArmed = false;
            }
            return;
        }
        if (keyboard.spaceKey.wasPressedThisFrame && shiftOk)
        {
            Toggle();
        }
    }

    public void Toggle()
    {
        if (isOpen)
        {
            Close();
            return;
        }
        Open();
    }

    /// <summary>
    /// Does nothing if no UIDocument can be found. The handedness preference is reread on every
    /// open, defaulting to right-handed.
    /// </summary>
    public void Open()
    {
        if (!EnsureBuilt())
        {
            return;
        }
        // The history is initialized again and then frozen for as long as the quiver stays open.
        // Close undoes the freeze.
        history.Initialize();
        history.Freeze();
        leftHanded = UserPreferences.GetQuiverLeftHanded(false);
        isOpen = true;
        view.style.display = DisplayStyle.Flex;
        view.BringToFront();
        Rect size = overlay.contentRect;
        // The layout is centred on the pointer, converted into overlay-local coordinates, and
        // bounded by the overlay's content size.
        layout.Compute(PointerLocal(size), new Rect(0f, 0f, size.width, size.height), leftHanded);
        // Icons are rebuilt on every open because the tool list in the history may have changed
        // since the last one.
        FillIcons();
        // Clears any hover left over from the previous session, so no stale highlight or status
        // text shows.
        view.hoverKind = KindNone;
        view.hoverIndex = -1;
        RefreshCurrent();
        view.Refresh();
        Say("Quiver: your last tools, colors and brush sizes. Click one to use it. Space or Esc closes.");
    }

    /// <summary>
    /// Also works when the view was never built; the null checks cover that case. Esc, a Space tap,
    /// OpenInkSwatch and Toggle all end here.
    /// </summary>
    public void Close()
    {
        isOpen = false;
        closedFrame = Time.frameCount;
        if (view != null)
        {
            view.style.display = DisplayStyle.None;
        }
        if (history != null)
        {
            history.Unfreeze();
        }
    }

    /// <summary>
    /// Saves the preference even while the quiver is closed. An open quiver is laid out again at
    /// layout.cursor rather than at the current pointer, so it keeps its anchor.
    /// </summary>
    public void SetLeftHanded(bool on)
    {
        leftHanded = on;
        UserPreferences.SaveQuiverLeftHanded(on);
        if (isOpen && view != null && overlay != null)
        {
            Rect size = overlay.contentRect;
            layout.Compute(layout.cursor, new Rect(0f, 0f, size.width, size.height), leftHanded);
            view.Refresh();
        }
    }

    /// <summary>
    /// Finds or adds QuiverHistory and QuiverLayout on this GameObject. It fills the history's
    /// references only where they are still unset, so values assigned in the inspector are kept.
    /// Start and EnsureBuilt both call it.
    /// </summary>
    private void EnsureParts()
    {
        if (history == null)
        {
            history = GetComponent<QuiverHistory>();
        }
        if (history == null)
        {
            history = gameObject.AddComponent<QuiverHistory>();
        }
        if (layout == null)
        {
            layout = GetComponent<QuiverLayout>();
        }
        if (layout == null)
        {
            layout = gameObject.AddComponent<QuiverLayout>();
        }
        if (history.paintEngine == null)
        {
            history.paintEngine = paintEngine;
        }
        if (history.toolsPanel == null)
        {
            history.toolsPanel = toolsPanel;
        }
        if (history.decalSettings == null)
        {
            history.decalSettings = decalSettings;
        }
    }

    /// <summary>
    /// Looks up missing scene references on every call, but builds the view only once. It returns
    /// false only when no UIDocument with a root element exists.
    /// </summary>
    private bool EnsureBuilt()
    {
        EnsureParts();
        if (decalSettings == null)
        {
            decalSettings = FindObjectOfType<DecalSettings>();
        }
        if (viewportBrushSliders == null)
        {
            viewportBrushSliders = FindObjectOfType<ViewportBrushSliders>();
        }
        if (view != null && overlay != null)
        {
            return true;
        }
        if (uiDocument == null)
        {
            uiDocument = FindObjectOfType<UIDocument>();
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        VisualElement root = uiDocument.rootVisualElement;
        // The overlay falls back in order: the element named "viewport-overlay", then the first
        // element with class "app", then the root itself.
        overlay = root.Q("viewport-overlay");
        if (overlay == null)
        {
            overlay = root.Q(null, "app");
        }
        if (overlay == null)
        {
            overlay = root;
        }
        view = new QuiverView();
        view.layout = layout;
        view.history = history;
        // The view starts hidden; Open shows it.
        view.style.display = DisplayStyle.None;
        overlay.Add(view);
        view.RegisterCallback<PointerDownEvent>(OnPointerDown);
        view.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        // Leaving the view clears the hover, so the last slot isn't left highlighted.
        view.RegisterCallback<PointerLeaveEvent>(_ => SetHover(KindNone, -1));
        return true;
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        int index;
        int kind = layout.HitTest(evt.localPosition, out index);
        if (kind == KindNone)
        {
            return;
        }
        // Any hit, including a divider or a non-left button, stops propagation, so clicks on the
        // quiver don't reach the viewport below. Only the left button (0) goes on to act.
        evt.StopPropagation();
        if (evt.button != 0)
        {
            return;
        }
        if (kind == KindTool)
        {
            PickTool(index);
            return;
        }
        if (kind == KindColor)
        {
            PickColor(index);
            return;
        }
        if (kind == KindSize)
        {
            PickSize(index);
            return;
        }
        if (kind == KindSwatch)
        {
            OpenInkSwatch();
            return;
        }
        if (kind == KindChip)
        {
            // Ctrl or Command with the click solos the channel instead of toggling it.
            PickChip(index, evt.ctrlKey || evt.commandKey);
        }
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        int index;
        int kind = layout.HitTest(evt.localPosition, out index);
        if (kind == KindDivider)
        {
            kind = KindNone;
        }
        SetHover(kind, index);
    }

    /// <summary>
    /// Empty slots are treated as no hover. When nothing has changed it returns before repainting,
    /// so the status bar isn't rewritten on every move over the same slot.
    /// </summary>
    private void SetHover(int kind, int index)
    {
        if (view == null)
        {
            return;
        }
        if (!SlotFilled(kind, index))
        {
            kind = KindNone;
            index = -1;
        }
        if (view.hoverKind == kind && view.hoverIndex == index)
        {
            return;
        }
        view.hoverKind = kind;
        view.hoverIndex = index;
        view.MarkDirtyRepaint();
        if (kind == KindTool)
        {
            Say("Quiver: " + ToolName(history.tools[index]));
            return;
        }
        if (kind == KindColor)
        {
            Say("Quiver: color #" + ColorUtility.ToHtmlStringRGB(history.colors[index]));
            return;
        }
        if (kind == KindSize)
        {
            Say("Quiver: brush size " + history.sizes[index].ToString("0.000"));
            return;
        }
        if (kind == KindSwatch)
        {
            Say("Quiver: Ink Swatch - the wet-ink mixing disk.");
            return;
        }
        if (kind == KindChip)
        {
            SayChip(index, "");
        }
    }

    /// <summary>
    /// The swatch always counts as filled. Chips are bounded by the channel count, and None and
    /// Divider are never filled.
    /// </summary>
    private bool SlotFilled(int kind, int index)
    {
        if (history == null || index < 0)
        {
            return false;
        }
        if (kind == KindTool)
        {
            return index < history.tools.Count;
        }
        if (kind == KindColor)
        {
            return index < history.colors.Count;
        }
        if (kind == KindSize)
        {
            return index < history.sizes.Count;
        }
        if (kind == KindSwatch)
        {
            return true;
        }
        return kind == KindChip
            && index < ChannelWriteMask.AllChannels.Length;
    }

    /// <summary>
    /// The quiver closes first; the swatch opens only if one exists and it is not already open.
    /// </summary>
    public void OpenInkSwatch()
    {
        if (inkSwatch == null)
        {
            inkSwatch = FindObjectOfType<InkSwatchController>();
        }
        Close();
        if (inkSwatch != null && !inkSwatch.isOpen)
        {
            inkSwatch.Open();
        }
    }

    public void PickChip(int index, bool solo)
    {
        if (index < 0 || index >= ChannelWriteMask.AllChannels.Length)
        {
            return;
        }
        if (channelMask == null)
        {
            channelMask = FindObjectOfType<ChannelWriteMask>();
        }
        if (channelMask == null)
        {
            return;
        }
        PaintChannel ch = ChannelWriteMask.AllChannels[index];
        // A shut chip refuses the click with an explanation and leaves the write mask unchanged.
        if (ChipShut(ch))
        {
            Say("Quiver: PBR is off, so " + ChannelWriteMask.ShortNameOf(ch)
                + " is shut down. Turn PBR on (the P/B/R tab on the channel bar) to use it.");
            return;
        }
        if (solo)
        {
            channelMask.Solo(ch);
        }
        else
        {
            channelMask.Toggle(ch);
        }
        // Refreshes right away so the chip reflects the new mask without waiting for the next
        // Update.
        RefreshCurrent();
        SayChip(index, solo ? " (solo)" : "");
    }

    private void SayChip(int index, string extra)
    {
        if (index < 0 || index >= ChannelWriteMask.AllChannels.Length)
        {
            return;
        }
        PaintChannel ch = ChannelWriteMask.AllChannels[index];
        string name = ChannelWriteMask.ShortNameOf(ch);
        if (ChipShut(ch))
        {
            Say("Quiver: " + name + " - shut down while PBR is off.");
            return;
        }
        bool on = channelMask != null && channelMask.IsWriting(ch);
        Say("Quiver: " + name + " channel " + (on ? "ON" : "off") + extra
            + ". Click toggles, Ctrl+click = only this one.");
    }

    /// <summary>
    /// Finds PbrPaintMode lazily. If none exists, nothing is shut. When PBR is off, every channel
    /// except Albedo and Opacity is shut.
    /// </summary>
    public bool ChipShut(PaintChannel ch)
    {
        if (pbrMode == null)
        {
            pbrMode = FindObjectOfType<PbrPaintMode>();
        }
        return pbrMode != null && !pbrMode.on
            && ch != PaintChannel.Albedo && ch != PaintChannel.Opacity;
    }

    /// <summary>
    /// Maps each channel to a one-letter chip label; any channel not listed here gets "H".
    /// </summary>
    public static string ChipLetter(PaintChannel ch)
    {
        if (ch == PaintChannel.Albedo)
        {
            return "C";
        }
        if (ch == PaintChannel.Normal)
        {
            return "N";
        }
        if (ch == PaintChannel.Metallic)
        {
            return "M";
        }
        if (ch == PaintChannel.Rough)
        {
            return "R";
        }
        if (ch == PaintChannel.AO)
        {
            return "A";
        }
        if (ch == PaintChannel.Opacity)
        {
            return "O";
        }
        if (ch == PaintChannel.Emissive)
        {
            return "E";
        }
        return "H";
    }

    /// <summary>
    /// Does nothing without a tools panel. When the tool is applied, the pick is then recorded with
    /// TouchTool.
    /// </summary>
    public void PickTool(int index)
    {
        if (history == null || index < 0 || index >= history.tools.Count)
        {
            return;
        }
        string tool = history.tools[index];
        if (toolsPanel == null)
        {
            return;
        }
        toolsPanel.SelectTool(tool);
        history.TouchTool(tool);
        RefreshCurrent();
        Say("Quiver: " + ToolName(tool) + ".");
    }

    public void PickColor(int index)
    {
        if (history == null || index < 0 || index >= history.colors.Count)
        {
            return;
        }
        Color c = history.colors[index];
        // The alpha is forced to 1, so the brush always gets an opaque color even if the stored
        // one had transparency. The history is touched with that opaque color too.
        c.a = 1f;
        if (paintEngine != null)
        {
            paintEngine.SetBrushColorFromTool(c);
        }
        history.TouchColor(c);
        RefreshCurrent();
        Say("Quiver: brush color set to #" + ColorUtility.ToHtmlStringRGB(c) + ".");
    }

    /// <summary>
    /// One size pick reaches every place the radius lives: the decal settings, the paint engine,
    /// the saved preferences and the viewport sliders. It is recorded in the history last.
    /// </summary>
    public void PickSize(int index)
    {
        if (history == null || index < 0 || index >= history.sizes.Count)
        {
            return;
        }
        float value = history.sizes[index];
        if (decalSettings == null)
        {
            decalSettings = FindObjectOfType<DecalSettings>();
        }
        if (decalSettings != null)
        {
            decalSettings.radius = value;
        }
        if (paintEngine != null)
        {
            paintEngine.SetBrushSize(value);
        }
        UserPreferences.SaveBrushRadius(value);
        if (viewportBrushSliders == null)
        {
            viewportBrushSliders = FindObjectOfType<ViewportBrushSliders>();
        }
        if (viewportBrushSliders != null)
        {
            viewportBrushSliders.SyncFromBrush();
        }
        history.TouchSize(value);
        RefreshCurrent();
        Say("Quiver: brush size " + value.ToString("0.000") + ".");
    }

    /// <summary>
    /// Runs every frame while the quiver is open. Each index is -1 when its source object is
    /// missing or its value isn't in the history. The view is refreshed only when the chips or one
    /// of those indices changed.
    /// </summary>
    public void RefreshCurrent()
    {
        if (view == null || history == null)
        {
            return;
        }
        int tool = toolsPanel != null ? history.tools.IndexOf(toolsPanel.CurrentTool) : -1;
        int color = paintEngine != null ? history.IndexOfColor(paintEngine.brushColor) : -1;
        int size = decalSettings != null ? history.IndexOfSize(decalSettings.radius) : -1;
        // RefreshChips runs before the comparison because it updates the view's chip arrays in
        // place, even when this method then returns early.
        bool chipsChanged = RefreshChips();
        if (!chipsChanged && tool == view.currentTool && color == view.currentColor && size == view.currentSize)
        {
            return;
        }
        view.currentTool = tool;
        view.currentColor = color;
        view.currentSize = size;
        view.Refresh();
    }

    /// <summary>
    /// Returns true when the chip arrays were resized or any lit or shut state changed. The letter
    /// array is rebuilt only when the channel count differs from the current array length.
    /// </summary>
    private bool RefreshChips()
    {
        if (channelMask == null)
        {
            channelMask = FindObjectOfType<ChannelWriteMask>();
        }
        PaintChannel[] all = ChannelWriteMask.AllChannels;
        int count = all.Length;
        bool changed = false;
        if (view.chipLetters.Length != count)
        {
            view.chipLetters = new string[count];
            view.chipLit = new bool[count];
            view.chipShut = new bool[count];
            for (int i = 0; i < count; i++)
            {
                view.chipLetters[i] = ChipLetter(all[i]);
            }
            changed = true;
        }
        for (int i = 0; i < count; i++)
        {
            bool on = channelMask != null && channelMask.IsWriting(all[i]);
            bool shut = ChipShut(all[i]);
            if (view.chipLit[i] != on || view.chipShut[i] != shut)
            {
                changed = true;
            }
            view.chipLit[i] = on;
            view.chipShut[i] = shut;
        }
        return changed;
    }

    /// <summary>
    /// Builds one icon and one two-letter fallback per history tool, both in the same order as
    /// history.tools. With no tools panel the icons are null.
    /// </summary>
    private void FillIcons()
    {
        int count = history.tools.Count;
        view.toolIcons = new Texture2D[count];
        view.toolInitials = new string[count];
        for (int i = 0; i < count; i++)
        {
            string value = history.tools[i];
            view.toolIcons[i] = toolsPanel != null
                ? toolsPanel.GetToolIconTexture(ToolsPanel.DockValueFor(value))
                : null;
            string name = ToolName(value);
            view.toolInitials[i] = name.Length >= 2 ? name.Substring(0, 2) : name;
        }
    }

    /// <summary>
    /// Prefers the option's tooltip over its label and cuts at the first " (", so "Brush (B)"
    /// becomes "Brush". The check cut &gt; 0 keeps text that starts with " (". Without a matching
    /// option, "smudge" becomes "Smudge", and an empty value gives "?".
    /// </summary>
    public string ToolName(string value)
    {
        if (toolsPanel != null)
        {
            SegmentedControl.Option option = toolsPanel.GetToolOption(ToolsPanel.DockValueFor(value));
            string text = option != null ? (string.IsNullOrEmpty(option.tooltip) ? option.label : option.tooltip) : null;
            if (!string.IsNullOrEmpty(text))
            {
                int cut = text.IndexOf(" (");
                return cut > 0 ? text.Substring(0, cut) : text;
            }
        }
        return string.IsNullOrEmpty(value) ? "?" : (char.ToUpperInvariant(value[0]) + value.Substring(1));
    }

    /// <summary>
    /// Falls back to the centre of the area when there is no pointer or the overlay has no panel
    /// yet.
    /// </summary>
    private Vector2 PointerLocal(Rect area)
    {
        Vector2 local = new Vector2(area.width * 0.5f, area.height * 0.5f);
        Pointer pointer = Pointer.current;
        if (pointer != null && overlay.panel != null)
        {
            Vector2 screen = pointer.position.ReadValue();
            // Screen space has y going up while the panel has y going down, hence the flip. On a
            // 1080-pixel screen, a pointer at y 1000 becomes 80.
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(
                overlay.panel, new Vector2(screen.x, Screen.height - screen.y));
            local = overlay.WorldToLocal(panel);
        }
        return local;
    }

    /// <summary>
    /// When the camera has a keyboard navigator, its answer is used alone. Otherwise this walks up
    /// from the focused element, since focus usually lands on an inner child of a TextField rather
    /// than the field itself.
    /// </summary>
    private bool IsTyping()
    {
        if (orbitCamera != null && orbitCamera.keyboardNav != null)
        {
            return orbitCamera.keyboardNav.IsTextInputFocused();
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.focusController == null)
        {
            return false;
        }
        VisualElement focus = panel.focusController.focusedElement as VisualElement;
        while (focus != null)
        {
            if (focus is TextField)
            {
                return true;
            }
            focus = focus.parent;
        }
        return false;
    }

    private static Vector2 PointerScreenPos()
    {
        Pointer pointer = Pointer.current;
        return pointer == null ? Vector2.zero : pointer.position.ReadValue();
    }

    /// <summary>
    /// Left, right or middle mouse buttons, or a pressed pen tip, all count as a held button.
    /// </summary>
    private static bool AnyPointerButtonHeld()
    {
        Mouse mouse = Mouse.current;
        if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed))
        {
            return true;
        }
        Pen pen = Pen.current;
        return pen != null && pen.tip.isPressed;
    }

    /// <summary>
    /// Messages are dropped when no status bar is assigned.
    /// </summary>
    private void Say(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
