using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>Ink Swatch — a small draggable color-mixing panel, opened and closed with Space.
///
/// Left-clicking the disk lays the current brush color as wet ink, which flows in the simulation; right-clicking picks a
/// color back out as the brush color. The color ring picks a color directly. The hue dial rotates the displayed colors,
/// the contrast dial applies a tone curve and the mouse wheel scales brightness. Picks read the color as displayed, and
/// deposited ink is inverted through the current dial state. Dragging the rim moves the panel. The previous brush color is
/// kept on the chip for a quick swap back.</summary>
public class InkSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public StatusBarController statusBar;
    public UIDocument uiDocument;
    public InkSwatchSim sim;

    // ----- Behaviour dials -----
    /// <summary>Drop the brush color along the drag arc every N pixels (0.45 of a deposit each).</summary>
    public float trailSpacing = 6f;
    /// <summary>A quick tap of Space is under this many seconds and has traveled under 6 pixels.</summary>
    public float tapSeconds = 0.3f;
    /// <summary>Wheel notch = this much brightness.</summary>
    public float wheelBrightnessStep = 0.05f;
    /// <summary>At least this much of the panel must stay inside the window.</summary>
    public float keepOnScreenPx = 80f;
    /// <summary>The frame on which the panel was last closed.</summary>
    public int closedFrame = -1;

    /// <summary>When true, Space opens and closes the panel.</summary>
    public bool spaceOpens = false;
    public bool isOpen;
    public float hueOffset;
    public float brightness = 1f;
    public float contrast = 1f;

    /// <summary>The brush color before the last pick or swap.</summary>
    public Color previousColor = Color.white;

    public InkSwatchView view;
    public InkSwatchColorChip chip;

    /// <summary>A pick has replaced a color (previousColor is only meaningful once this is true).</summary>
    public bool hasPreviousColor;

    public int dragZone;

    // Drag zones.
    const int ZoneNone = 0, ZoneContrast = 1, ZoneHue = 2, ZoneInk = 3, ZonePicked = 4, ZoneColorRing = 5, ZoneMove = 6;

    // Move of the whole panel: the pointer position and the top-left corner at drag start.
    Vector2 moveStartPointer, moveStartPos;
    int capturedPointer = -1;
    float lastAngleDeg;
    Vector2 lastDepositLocal;

    bool dialsDirty = true;

    // The color in force when the current pick gesture began; remembered as the previous color at the first change.
    Color pickGestureStart = Color.white;
    bool pickGestureStored;

    VisualElement overlay;
    VisualElement closeBox;
    VisualElement clearBox;

    // A quick tap of Space (under tapSeconds, less than 6 px of travel) toggles it.
    bool spaceTapArmed;
    float spaceDownTime;
    Vector2 spaceDownPointer;

    void Update()
    {
        ReadKeys();
        if (!isOpen || sim == null || view == null) return;

        sim.Advance(Time.unscaledDeltaTime);
        if (sim.textureDirty || dialsDirty)
        {
            sim.WriteTexture(hueOffset, brightness, contrast);
            dialsDirty = false;
        }

        // A brush color changed elsewhere shows up on the chip on the next frame.
        if (chip != null && paintEngine != null && !SameColor(paintEngine.brushColor, chipShownColor)) RefreshChip();
    }

    void ReadKeys()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        // While text is being typed, Space and Escape belong to the text field, and any pending
        // tap is dropped.
        if (IsTyping())
        {
            spaceTapArmed = false;
            return;
        }

        // Escape is checked before spaceOpens, so it closes the panel even when the Space shortcut
        // is off.
        if (isOpen && kb.escapeKey.wasPressedThisFrame)
        {
            Close();
            return;
        }
        if (!spaceOpens)
        {
            spaceTapArmed = false;
            return;
        }

        // Ctrl/Cmd blocks the shortcut; Shift must match the debug-hooks state.
        bool hasCmd = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
                      || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        bool wantDebug = DebugHooks.enabled;
        // Shift must be held exactly when debug hooks are on. This lets the debug and normal
        // bindings of Space stay apart.
        bool modsOk = !hasCmd && (shift == wantDebug);

        // In flat 2D mode Space is also used with the pointer, so the opener is a TAP: the toggle fires on release, and a
        // held pointer button or more than 6px of pointer travel cancels it.
        if (orbitCamera != null && orbitCamera.flat2DMode)
        {
            if (kb.spaceKey.wasPressedThisFrame) { spaceTapArmed = modsOk; spaceDownTime = Time.unscaledTime; spaceDownPointer = PointerScreenPos(); }
            // The distance is compared squared to avoid a square root: 6 px of travel, or any held
            // mouse button or pen tip, cancels the tap.
            if (spaceTapArmed && kb.spaceKey.isPressed && (AnyPointerButtonHeld() || (PointerScreenPos() - spaceDownPointer).sqrMagnitude > 6f * 6f)) spaceTapArmed = false;
            if (kb.spaceKey.wasReleasedThisFrame)
            {
                // The toggle fires only on release, and only if the tap stayed armed and lasted no
                // more than tapSeconds.
                if (spaceTapArmed && Time.unscaledTime - spaceDownTime <= tapSeconds) Toggle();
                spaceTapArmed = false;
            }
            return;
        }

        if (kb.spaceKey.wasPressedThisFrame && modsOk) Toggle();
    }

    public void Toggle()
    {
        if (isOpen) Close();
        else Open();
    }

    public void Open()
    {
        if (!EnsureBuilt()) return;
        isOpen = true;
        view.style.display = DisplayStyle.Flex;
        view.BringToFront();
        PlaceAtPointer();
        dialsDirty = true;
        // The texture is written right away so the first frame shown is not stale; dialsDirty also
        // makes Update write it again on the next frame.
        sim.WriteTexture(hueOffset, brightness, contrast);
        RefreshChip();
        Say("Ink swatch: left-click the disk to lay your brush color, right-click to pick from it. Color ring = pick a color. " +
            "Black dial = hue, gray dial = contrast, wheel = brightness. Drag the dotted rim to move it.");
    }

    public void Close()
    {
        isOpen = false;
        closedFrame = Time.frameCount;
        EndDrag();
        if (view != null) view.style.display = DisplayStyle.None;
    }

    public void ClearInk()
    {
        if (sim == null) return;
        sim.Clear();
        dialsDirty = true;
        Say("Ink swatch cleared.");
    }

    public void ResetDials()
    {
        brightness = 1f;
        hueOffset = 0f;
        contrast = 1f;
        SyncView();
    }

    // ---------------------------------------------------------------- construction

    bool EnsureBuilt()
    {
        // Built once, on first open. Later calls reuse the same view and sim.
        if (view != null && overlay != null) return true;

        if (sim == null) sim = GetComponent<InkSwatchSim>();
        if (sim == null) sim = gameObject.AddComponent<InkSwatchSim>();
        sim.EnsureAllocated();

        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var root = uiDocument.rootVisualElement;
        // Falls back from the named overlay to the "app" class and then to the root, so the panel
        // always has a parent.
        overlay = root.Q("viewport-overlay")
                  ?? root.Q(null, "app")
                  ?? root;

        view = new InkSwatchView();
        view.SetTexture(sim.texture);
        view.style.display = DisplayStyle.None;
        overlay.Add(view);

        closeBox = BuildCloseBox();
        view.Add(closeBox);
        clearBox = BuildClearBox();
        view.Add(clearBox);
        chip = new InkSwatchColorChip { onPrevious = RestorePreviousColor };
        view.Add(chip);

        view.RegisterCallback<PointerDownEvent>(OnPointerDown);
        view.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        view.RegisterCallback<PointerUpEvent>(OnPointerUp);
        view.RegisterCallback<WheelEvent>(OnWheel);
        // Losing capture any other way, such as to another element, ends the drag the same way a
        // pointer release does.
        view.RegisterCallback<PointerCaptureOutEvent>(_ => EndDrag());

        SyncView();
        return true;
    }

    /// <summary>Center the panel under the pointer (clamped to the window); without a pointer it opens at the center.</summary>
    void PlaceAtPointer()
    {
        Rect c = overlay.contentRect;
        float s = view.Size;
        // With no pointer or no panel, the panel opens centred in the overlay.
        Vector2 pointerInDoc = new Vector2(c.width * 0.5f, c.height * 0.5f);
        var pointer = Pointer.current;
        if (pointer != null && overlay.panel != null)
        {
            Vector2 screen = pointer.position.ReadValue();
            // Input System screen positions start at the bottom-left, but panel coordinates start
            // at the top-left, so y is flipped before conversion.
            Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(overlay.panel, new Vector2(screen.x, Screen.height - screen.y));
            pointerInDoc = overlay.WorldToLocal(panelPos);
        }
        float left = pointerInDoc.x - s * 0.5f;
        float top = pointerInDoc.y - s * 0.5f;
        // When the window is smaller than the panel, the offset is negative and centres the panel,
        // so both edges overflow equally.
        left = c.width > s ? Mathf.Clamp(left, 0f, c.width - s) : (c.width - s) * 0.5f;   // center when the window is smaller than the panel
        top = c.height > s ? Mathf.Clamp(top, 0f, c.height - s) : (c.height - s) * 0.5f;
        view.style.left = left;
        view.style.top = top;
    }

    // ---------------------------------------------------------------- pointer

    void OnPointerDown(PointerDownEvent evt)
    {
        // Clicks on the child close and clear boxes have a different target and are skipped here;
        // those boxes stop their own events.
        if (evt.target != view) return;
        bool right = evt.button == 1;
        if (evt.button != 0 && !right) return;        // middle button etc. passes through to the view
        Vector2 local = evt.localPosition;
        int zone = view.PartAt(local);
        if (zone == ZoneNone) return;                 // transparent disk: clicks fall through to the canvas
        evt.StopPropagation();                        // inside the panel: never touches the strokes beneath

        int drag;
        if (right)
        {
            // Right-click only picks colors; anywhere else it is ignored.
            if (zone == ZoneColorRing) drag = ZonePicked;
            else if (zone == ZoneInk) drag = ZoneColorRing;
            else return;
        }
        else if (zone == ZoneColorRing) drag = ZoneInk;
        else if (zone == ZoneContrast) drag = ZoneContrast;
        else if (zone == ZoneHue) drag = ZoneHue;
        else if (zone == ZoneInk) drag = ZoneColorRing;
        else drag = ZoneMove;

        // Double-click on a dial resets it.
        if (evt.clickCount >= 2 && (drag == ZoneContrast || drag == ZoneHue))
        {
            if (drag == ZoneContrast) { contrast = 1f; Say("Ink swatch contrast reset to 100%."); }
            else { hueOffset = 0f; Say("Ink swatch hue reset."); }
            SyncView();
            return;
        }

        capturedPointer = evt.pointerId;
        view.CapturePointer(evt.pointerId);
        lastAngleDeg = AngleDeg(local);
        // Remembered so that a drag passing through many colours stores, as the previous colour,
        // only the colour from before the gesture.
        pickGestureStart = paintEngine != null ? paintEngine.brushColor : Color.white;
        pickGestureStored = false;
        if (drag == ZonePicked) PickAt(local);
        else if (drag == ZoneColorRing) PickRingAt(local);
        else if (drag == ZoneInk)
        {
            LayInk(local, 1f);
            lastDepositLocal = local;
        }
        else if (drag == ZoneMove) // drag on the rim: follow the pointer until it lifts
        {
            moveStartPointer = evt.position;
            moveStartPos = new Vector2(view.resolvedStyle.left, view.resolvedStyle.top);
        }
        dragZone = drag;
        // Codes for the view: 4 = rim move, 3 = colour ring, 2 = hue, 1 = contrast, 0 = none.
        view.activeDial = drag == ZoneMove ? 4
                          : drag == ZoneColorRing ? 3
                          : drag == ZoneHue ? 2
                          : drag == ZoneContrast ? 1
                          : 0;
        view.MarkDirtyRepaint();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (dragZone == ZoneNone || evt.pointerId != capturedPointer) return;
        Vector2 local = evt.localPosition;

        if (dragZone == ZoneMove) { MoveTo(moveStartPos + ((Vector2)evt.position - moveStartPointer)); return; }

        // Both dials are driven by the change in angle around the disk centre, not by the absolute
        // angle, so grabbing anywhere on a dial does not jump it.
        if (dragZone == ZoneContrast || dragZone == ZoneHue)
        {
            float a = AngleDeg(local);
            float delta = Mathf.DeltaAngle(lastAngleDeg, a);
            // The angle is updated before the pivot check. Near the centre the reading then
            // follows the pointer without building up a large jump for the next valid move.
            lastAngleDeg = a;
            if ((local - view.Center).magnitude < view.diskRadius * 0.35f) return; // too close to the pivot for a stable angle
            if (dragZone == ZoneContrast)
            {
                // A half turn (180 degrees) changes contrast by 1.0. The range is 0 to 2, where 1
                // means as painted.
                contrast = Mathf.Clamp(contrast + delta / 180f, 0f, 2f);
                Say("Ink swatch contrast " + Mathf.RoundToInt(contrast * 100f) + "%  (100% = as painted; double-click resets)");
            }
            else
            {
                // A full turn cycles the hue once. The value wraps into [0, 1), so the dial never
                // saturates.
                hueOffset = Mathf.Repeat(hueOffset + delta / 360f, 1f);
                int h = Mathf.RoundToInt(hueOffset * 360f);
                // Shown as a signed offset, so 300 degrees reads as -60.
                if (h > 180) h -= 360;
                Say("Ink swatch hue " + (h > 0 ? "+" : "") + h + " degrees  (double-click resets)");
            }
            SyncView();
        }
        else if (dragZone == ZoneColorRing)
        {
            PickRingAt(local);
        }
        else if (dragZone == ZonePicked)
        {
            // Keep the pick while the drag stays over the inked area.
            if ((local - view.Center).magnitude <= view.diskRadius) PickAt(local);
        }
        else if (dragZone == ZoneInk)
        {
            Vector2 from = lastDepositLocal;
            float dist = (local - from).magnitude;
            // Deposits are spaced evenly along the segment from the last deposit. With
            // trailSpacing 6 and a 20 px move, drops land at 6, 12 and 18 px. lastDepositLocal
            // ends at 18, so the leftover 2 px carries into the next move.
            if (dist < trailSpacing) return;
            int n = Mathf.FloorToInt(dist / trailSpacing);
            for (int i = 1; i <= n; i++)
            {
                Vector2 p = Vector2.Lerp(from, local, i * trailSpacing / dist);
                // Points outside the disk are skipped but still advance lastDepositLocal, so the
                // spacing stays even when the drag re-enters.
                if ((p - view.Center).magnitude <= view.diskRadius) LayInk(p, 0.45f);
                lastDepositLocal = p;
            }
        }
    }

    void OnWheel(WheelEvent evt)
    {
        evt.StopPropagation();
        float d = evt.delta.y;
        if (Mathf.Abs(d) < 0.0001f) return;
        // Only the sign of the wheel delta is used, so one event is one step whatever the device's
        // delta size. A positive y delta dims. The result is clamped to 0 to 2.
        brightness = Mathf.Clamp(brightness - Mathf.Sign(d) * wheelBrightnessStep, 0f, 2f);
        Say("Ink swatch brightness " + Mathf.RoundToInt(brightness * 100f) + "%  (wheel; 100% = as painted)");
        SyncView();
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId != capturedPointer) return;
        EndDrag();
    }

    void EndDrag()
    {
        // This can run from Close, pointer up and capture loss, so every step checks the current
        // state. Running it twice does nothing more.
        if (view != null && capturedPointer >= 0 && view.HasPointerCapture(capturedPointer))
            view.ReleasePointer(capturedPointer);
        capturedPointer = -1;
        dragZone = ZoneNone;
        if (view != null && (view.activeDial != 0 || view.pickMarkerRadius >= 0f))
        {
            view.activeDial = 0;
            view.pickMarkerRadius = -1f;
            view.MarkDirtyRepaint();
        }
    }

    // ---------------------------------------------------------------- positioning

    /// <summary>Move the panel's top-left corner; at least keepOnScreenPx (or half the panel, if smaller) stays inside.</summary>
    public void MoveTo(Vector2 topLeft)
    {
        if (view == null || overlay == null) return;
        Rect c = overlay.contentRect;
        float s = view.Size;
        // Capped at half the panel, so a small panel can still be pushed half off screen.
        float keep = Mathf.Min(keepOnScreenPx, s * 0.5f);
        // The bounds let the panel go off any edge until only keep px remain visible. With s = 200
        // and a 1000 px wide window, left lies in [-120, 920]. Max keeps the upper bound at or
        // above the lower one when the window is narrower than 2 × keep, where Clamp would
        // otherwise get an inverted range.
        float left = Mathf.Clamp(topLeft.x, keep - s, Mathf.Max(keep - s, c.width - keep));
        float top = Mathf.Clamp(topLeft.y, keep - s, Mathf.Max(keep - s, c.height - keep));
        view.style.left = left;
        view.style.top = top;
    }

    // ---------------------------------------------------------------- ink

    /// <summary>Deposit a drop at a local point (brush color, else white; inverted for the current dial state).</summary>
    void LayInk(Vector2 local, float amount)
    {
        // Alpha is forced to 1 so the ink is always opaque, whatever the brush alpha.
        Color deposit = paintEngine != null ? paintEngine.brushColor : Color.white;
        deposit.a = 1f;
        // The dials are undone in reverse order: contrast, then brightness, then hue with the
        // offset negated. Once the display applies the dials again, the ink shows as the brush
        // colour.
        Color inv = InkSwatchColorMath.InverseContrast(deposit, contrast);
        inv = InverseBrightness(inv, brightness);
        inv = InkSwatchColorMath.ShiftHue(inv, -hueOffset);
        Vector2 cell = LocalToCell(local);
        sim.Deposit(cell.x, cell.y, inv, amount);   // the texture is rewritten in Update
    }

    /// <summary>Sample the displayed color under a local point and set it as the brush color.</summary>
    void PickAt(Vector2 local)
    {
        Vector2 cell = LocalToCell(local);
        if (sim.Sample(cell.x, cell.y, hueOffset, brightness, contrast, out var c, out _)) PickColor(c);
    }

    /// <summary>Pick from the color ring under a local point: the radius is clamped between the hue dial and the ring's
    /// outer edge, the pick marker is drawn there and the ring color at that point becomes the brush color.</summary>
    void PickRingAt(Vector2 local)
    {
        float a = AngleDeg(local);
        // The radius is kept just inside the ring, so dragging past either edge still picks a ring
        // colour.
        float r = Mathf.Clamp((local - view.Center).magnitude, view.hueDialOuter + 1f, view.colorOuter - 1f);
        view.pickMarkerAngle = a;
        view.pickMarkerRadius = r;
        view.MarkDirtyRepaint();
        PickColor(view.ColorRingAt(a, r));
    }

    /// <summary>Set the brush color from a pick; a newly-changed color remembers the one it replaced (once per gesture).</summary>
    void PickColor(Color c)
    {
        c.a = 1f;
        // The previous colour is stored once per gesture, and only when the pick really differs
        // from the colour at gesture start. A pick of the same colour leaves the old previous
        // colour in place.
        if (!pickGestureStored && !SameColor(c, pickGestureStart))
        {
            previousColor = pickGestureStart;
            hasPreviousColor = true;
            pickGestureStored = true;
        }
        if (paintEngine != null) paintEngine.SetBrushColorFromTool(c);
        RefreshChip();
        Say("Ink swatch: brush color set to #" + ColorUtility.ToHtmlStringRGB(c) + ".");
    }

    /// <summary>Swap back to the previous color — ping-pong, so clicking the chip again returns what you replaced.</summary>
    public void RestorePreviousColor()
    {
        // Each call swaps the current and previous colours, so clicking again returns. Both are
        // forced opaque.
        if (!hasPreviousColor || paintEngine == null) return;
        Color current = paintEngine.brushColor;
        current.a = 1f;
        Color target = previousColor;
        target.a = 1f;
        paintEngine.SetBrushColorFromTool(target);
        previousColor = current;
        RefreshChip();
        Say("Ink swatch: back to #" + ColorUtility.ToHtmlStringRGB(target) + " (click again to swap back).");
    }

    void RefreshChip()
    {
        if (chip == null) return;
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        chip.SetColors(c, previousColor, hasPreviousColor);
        chipShownColor = c;
    }

    /// <summary>
    /// Starts as an impossible colour, so the first comparison in Update always differs and the
    /// chip gets painted.
    /// </summary>
    Color chipShownColor = new Color(-1f, -1f, -1f, 1f);
    /// <summary>
    /// Alpha is ignored. A difference under 0.002 per channel, about half of one 8-bit step, counts
    /// as the same colour.
    /// </summary>
    static bool SameColor(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f;

    /// <summary>undo the wheel's brightness (darken, or the lift toward white above 100%); exact where it is representable.</summary>
    static Color InverseBrightness(Color c, float b)
    {
        // At or below 100% brightness the colour was scaled down, so dividing restores it. With b
        // = 0.5, 0.3 becomes 0.6. Results over 1 are clamped, because that brighter source cannot
        // be shown.
        if (b <= 1f)
        {
            // Near-zero brightness would divide by almost nothing, so the colour passes through
            // unchanged.
            if (b < 0.02f) return c;
            return new Color(Mathf.Clamp01(c.r / b), Mathf.Clamp01(c.g / b), Mathf.Clamp01(c.b / b), 1f);
        }
        // Above 100% the colour is lifted toward white by l = b - 1. With b = 1.5, l = 0.5 and k =
        // 2, so 0.75 maps back to 0.5. Values below l clamp to 0.
        float l = Mathf.Clamp01(b - 1f);
        // At almost full lift every colour looks white and k would blow up, so the colour is
        // returned unchanged.
        if (l > 0.98f) return c;
        float k = 1f / (1f - l);
        return new Color(
            Mathf.Clamp01((c.r - l) * k), Mathf.Clamp01((c.g - l) * k), Mathf.Clamp01((c.b - l) * k), 1f);
    }

    // ---------------------------------------------------------------- chrome

    VisualElement BuildCloseBox()
    {
        var box = new VisualElement { name = "ink-swatch-close" };
        box.style.position = Position.Absolute;
        box.style.left = 6f;
        box.style.top = 6f;
        box.style.width = 22f;
        box.style.height = 22f;
        SetRadius(box, 6f);
        box.style.alignItems = Align.Center;
        box.style.justifyContent = Justify.Center;
        box.style.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 0.85f);

        var glyph = new Label("X");
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.fontSize = 12f;
        glyph.style.color = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
        glyph.style.unityTextAlign = TextAnchor.MiddleCenter;
        glyph.style.marginLeft = 0f;
        glyph.style.marginRight = 0f;
        glyph.style.paddingLeft = 0f;
        glyph.style.paddingRight = 0f;
        box.Add(glyph);

        box.RegisterCallback<PointerEnterEvent>(_ =>
        {
            glyph.style.color = new Color(1f, 0.41960785f, 0.47058824f, 1f);
            box.style.backgroundColor = new Color(1f, 0.41960785f, 0.47058824f, 0.16f);
        });
        box.RegisterCallback<PointerLeaveEvent>(_ =>
        {
            glyph.style.color = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
            box.style.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 0.85f);
        });
        box.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Close(); });
        return box;
    }

    VisualElement BuildClearBox()
    {
        var box = new VisualElement { name = "ink-swatch-clear" };
        box.style.position = Position.Absolute;
        box.style.right = 6f;
        box.style.bottom = 6f;
        box.style.width = 52f;
        box.style.height = 22f;
        SetRadius(box, 6f);
        box.style.alignItems = Align.Center;
        box.style.justifyContent = Justify.Center;
        var fill = new Color(0.08235294f, 0.09411765f, 0.11764706f, 0.95f);
        box.style.backgroundColor = fill;
        var edge = new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.9f);
        box.style.borderLeftWidth = box.style.borderRightWidth = box.style.borderTopWidth = box.style.borderBottomWidth = 1f;
        box.style.borderLeftColor = box.style.borderRightColor = box.style.borderTopColor = box.style.borderBottomColor = edge;

        var glyph = new Label("Clear");
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.fontSize = 11f;
        glyph.style.color = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
        glyph.style.unityTextAlign = TextAnchor.MiddleCenter;
        box.Add(glyph);

        var hover = new Color(0.20784314f, 0.23529412f, 0.28627452f, 1f);
        box.RegisterCallback<PointerEnterEvent>(_ => box.style.borderLeftColor = box.style.borderRightColor =
            box.style.borderTopColor = box.style.borderBottomColor = hover);
        box.RegisterCallback<PointerLeaveEvent>(_ => box.style.borderLeftColor = box.style.borderRightColor =
            box.style.borderTopColor = box.style.borderBottomColor = edge);
        box.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ClearInk(); });
        return box;
    }

    static void SetRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    // ---------------------------------------------------------------- view state

    void SyncView()
    {
        dialsDirty = true;
        if (view == null) return;
        view.contrast = contrast;
        view.hueOffset = hueOffset;
        view.MarkDirtyRepaint();
    }

    // ---------------------------------------------------------------- geometry

    /// <summary>Panel-local point to simulation cell.</summary>
    Vector2 LocalToCell(Vector2 local)
    {
        Vector2 p = local - view.Center;
        // Maps the disk diameter onto the grid. With gridSize 64 and diskRadius 100, cellPx = 0.32
        // and the centre is 31.5, so the disk's right edge (+100 px) maps to cell 63.5.
        float cellPx = (float)sim.gridSize / (view.diskRadius * 2f);
        float gridCenter = (sim.gridSize - 1) * 0.5f;
        return new Vector2(gridCenter + p.x * cellPx, gridCenter + p.y * cellPx);
    }

    float AngleDeg(Vector2 local)
    {
        Vector2 p = local - view.Center;
        return Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
    }

    // ---------------------------------------------------------------- misc

    bool IsTyping()
    {
        if (orbitCamera != null && orbitCamera.keyboardNav != null)
            return orbitCamera.keyboardNav.IsTextInputFocused();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.focusController == null) return false;
        // The walk goes through the ancestors, because focus may sit on an inner element of a
        // TextField.
        for (var v = panel.focusController.focusedElement as VisualElement; v != null; v = v.parent)
            if (v is TextField) return true;
        return false;
    }

    static Vector2 PointerScreenPos()
    {
        var p = Pointer.current;
        // With no pointer this returns zero, so the travel check compares zeros and never cancels.
        return p != null ? p.position.ReadValue() : Vector2.zero;
    }

    static bool AnyPointerButtonHeld()
    {
        var m = Mouse.current;
        if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed)) return true;
        var pen = Pen.current;
        return pen != null && pen.tip.isPressed;
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
