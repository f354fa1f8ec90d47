using UnityEngine;
using UnityEngine.UIElements;

// ════════════════════════════════════════════════════════════════════
// PHOTOMESH MINI BAR — small pill that floats over the canvas.
//
// Layout (left → right):
//   [drag handle] [<] [Name] [>] │ [Height slider]
//
//   * Drag handle — left-edge grip that moves the whole bar via
//   PointerCapture.
//   * < / > — quick-switch by one image. Handled externally by the
//   host via the onStep delegate.
//   * Name — fires host's onName delegate (opens the project menu).
//   * Height slider — PillSlider; changes are forwarded to the host
//   via onHeightChanged.
//
// Visibility is driven externally by the host through SetVisible(bool).
//
// Coordinates: this class owns its own absolute positioning against
// `space`. `LayoutInto` sizes the bar from the TikTok safe-frame width
// and clamps its position inside the available viewport rect.
// ════════════════════════════════════════════════════════════════════
public class PhotoMeshMiniBar
{
    private readonly UIThemeController theme;
    private VisualElement root;
    private VisualElement handle;
    private PillSlider    heightSlider;

    // Host-side delegates ─────────────────────────────────────────
    public System.Action<float>  onHeightChanged;
    public System.Action<int>    onStep;     // -1 = previous image, +1 = next image
    public System.Action         onName;     // open project menu

    // Visual constants ────────────────────────────────────────────
    public const  float SafeInset    = 10f;
    public const  float HandleWidth  = 10f;
    private const float ArrowWidth   = 30f;
    public const  float NameWidth    = 96f;
    private Button      nameBtn;

    // Per-instance state ──────────────────────────────────────────
    private bool visible;
    private bool dragging;
    private int  dragPointerId = -1;
    private Vector2 dragOffset;
    private bool userMoved;
    private float posLeft;
    private float posTop;
    private bool posValid;
    private bool displayed;
    private float appliedWidth;

    // When set (NaN = not parked), LayoutInto pins the bar at this viewport-local Y centre.
    public float parkCenterY = float.NaN;

    public PhotoMeshMiniBar(UIThemeController themeController)
    {
        theme = themeController;
    }

    public VisualElement Root => root;

    /// <summary>
    /// Builds the bar and returns its root element, which the caller adds to its viewport.
    /// </summary>
    public VisualElement Build(string title, string titleTip,
                               float heightMin, float heightMax, float heightStart)
    {
        root = new VisualElement();
        root.name = "photomesh-mini-bar";
        root.AddToClassList("photomesh-mini-bar");
        root.style.position      = Position.Absolute;
        root.style.flexDirection = FlexDirection.Row;
        root.style.alignItems    = Align.Center;
        // The bar starts hidden; SetVisible and LayoutInto together decide when it appears.
        root.style.display       = DisplayStyle.None;       // hidden until shown
        // This is a provisional width; LayoutInto replaces it with a width taken from the safe
        // frame.
        root.style.width         = 240f;

        // Frosted glass pill.
        root.AddToClassList("mesh-panel");
        root.style.paddingLeft   = 4f;
        root.style.paddingRight  = 4f;
        root.style.paddingTop    = 4f;
        root.style.paddingBottom = 4f;

        // The handle is added first, so it sits at the left edge of the row.
        BuildHandle();

        // Step backward (previous image).
        Button prevBtn = new Button(() => onStep?.Invoke(-1));
        prevBtn.text = "<";
        prevBtn.tooltip = "Previous image in this folder (wraps around)";
        prevBtn.AddToClassList("tbtn");
        prevBtn.AddToClassList("tbtn-edged");
        prevBtn.style.width      = ArrowWidth;
        // Fixed-width controls don't shrink; when the bar narrows, only the slider row gives up
        // space.
        prevBtn.style.flexShrink = 0;
        ClearVerticalMargins(prevBtn);
        root.Add(prevBtn);

        // Project name → project menu. Fixed width.
        nameBtn = new Button(() => onName?.Invoke());
        nameBtn.text = title;
        nameBtn.tooltip = titleTip;
        nameBtn.AddToClassList("tbtn");
        nameBtn.AddToClassList("tbtn-edged");
        nameBtn.style.width       = NameWidth;
        nameBtn.style.flexShrink  = 0;
        nameBtn.style.marginLeft  = 4f;
        nameBtn.style.marginRight = 4f;
        ClearVerticalMargins(nameBtn);
        root.Add(nameBtn);

        // Step forward (next image).
        Button nextBtn = new Button(() => onStep?.Invoke(1));
        nextBtn.text = ">";
        nextBtn.tooltip = "Next image in this folder (wraps around)";
        nextBtn.AddToClassList("tbtn");
        nextBtn.AddToClassList("tbtn-edged");
        nextBtn.style.width      = ArrowWidth;
        nextBtn.style.flexShrink = 0;
        ClearVerticalMargins(nextBtn);
        root.Add(nextBtn);

        // Divider → height slider.
        VisualElement divider = new VisualElement();
        divider.style.width           = 1f;
        divider.style.height          = 20f;
        divider.style.marginLeft      = 6f;
        divider.style.marginRight     = 6f;
        divider.style.flexShrink      = 0;
        divider.style.backgroundColor = new Color(1, 1, 1, 0.22f);
        // The divider ignores picking, so it never takes clicks meant for the bar.
        divider.pickingMode           = PickingMode.Ignore;
        root.Add(divider);

        heightSlider = new PillSlider(theme);
        // Slider changes go through to the host's onHeightChanged, which is looked up on each
        // change, so the host can assign it after Build.
        heightSlider.onChanged = (v) => onHeightChanged?.Invoke(v);
        VisualElement heightRow = heightSlider.Build(heightMin, heightMax, heightStart);
        heightRow.tooltip = "Height";
        heightRow.style.marginRight   = 2f;
        root.Add(heightRow);

        return root;
    }

    /// <summary>
    /// Lit-state cue — switches the NAME button to the vivid accent colour with a 1 px accent
    /// border, or restores the default look.
    /// </summary>
    public void SetNameLit(bool on)
    {
        if (nameBtn == null) return;
        // The cast to UnityEngine.Object uses Unity's null check, which also catches a destroyed
        // theme controller. Without a theme, a fixed orange is used.
        Color accent = (UnityEngine.Object)theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            nameBtn.AddToClassList("accent-vivid-fg");
            nameBtn.style.color = accent;
            nameBtn.style.borderTopWidth    = 1f;
            nameBtn.style.borderRightWidth  = 1f;
            nameBtn.style.borderBottomWidth = 1f;
            nameBtn.style.borderLeftWidth   = 1f;
            if ((UnityEngine.Object)theme != null) theme.SetBorderColor(nameBtn, accent);
        }
        else
        {
            nameBtn.RemoveFromClassList("accent-vivid-fg");
            // The text colour is set back to white inline rather than cleared.
            nameBtn.style.color             = Color.white;
            // StyleKeyword.Null clears the inline overrides, so the USS classes decide the border
            // widths and colours again.
            nameBtn.style.borderTopWidth    = StyleKeyword.Null;
            nameBtn.style.borderRightWidth  = StyleKeyword.Null;
            nameBtn.style.borderBottomWidth = StyleKeyword.Null;
            nameBtn.style.borderLeftWidth   = StyleKeyword.Null;
            nameBtn.style.borderTopColor    = StyleKeyword.Null;
            nameBtn.style.borderRightColor  = StyleKeyword.Null;
            nameBtn.style.borderBottomColor = StyleKeyword.Null;
            nameBtn.style.borderLeftColor   = StyleKeyword.Null;
        }
    }

    private void BuildHandle()
    {
        handle = new VisualElement();
        handle.name = "photomesh-mini-handle";
        handle.style.width           = HandleWidth;
        // The handle takes the row's height via alignSelf = Stretch.
        handle.style.flexShrink      = 0;
        // Stretch makes the grip fill the bar's full height even though no height is set on it.
        handle.style.alignSelf       = Align.Stretch;
        handle.style.backgroundColor = new Color(1, 1, 1, 0.14f);
        handle.style.borderTopLeftRadius     = 3f;
        handle.style.borderBottomLeftRadius  = 3f;
        handle.style.borderTopRightRadius    = 3f;
        handle.style.borderBottomRightRadius = 3f;
        handle.style.marginRight             = 4f;
        handle.tooltip = "Drag to move this bar";

        handle.RegisterCallback<PointerDownEvent>(OnHandleDown);
        handle.RegisterCallback<PointerMoveEvent>(OnHandleMove);
        handle.RegisterCallback<PointerUpEvent>(OnHandleUp);
        root.Add(handle);
    }

    /// <summary>
    /// Master visibility gate. The bar is only displayed once it has a valid position.
    /// </summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (root == null) return;
        // The bar is only displayed once LayoutInto has set a position, so it never flashes at its
        // unset coordinates. The visible flag is kept anyway, so LayoutInto can show the bar
        // later.
        displayed = on && posValid;
        root.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
        // Keeps the bar above sibling overlays in the viewport every time it is shown.
        if (on) root.BringToFront();
    }

    public bool IsVisible() => visible;

    /// <summary>
    /// Sizes the bar from the TikTok safe frame and clamps its top-left corner inside the
    /// available viewport rect. Caller invokes this on every viewport geometry change.
    /// </summary>
    public void LayoutInto(VisualElement viewport, VisualElement space)
    {
        if (root == null) return;
        // With no safe frame available, the bar keeps its previous size and position, and it stays
        // hidden if it has never been placed.
        if (!TikTokSafeFrame.TryGet(viewport, space, out Rect safeFrame)) return;

        // The width tracks the safe frame minus SafeInset, with a floor of 120. Example: a
        // 300-wide frame gives 290, and a 100-wide frame gives 120.
        float barWidth = Mathf.Max(120f, safeFrame.width - SafeInset);

        // The width is written only when it changes or on the first layout, so repeated layout
        // calls don't restyle the bar with the same value.
        if (!posValid || !Mathf.Approximately(appliedWidth, barWidth))
        {
            appliedWidth = barWidth;
            root.style.width = barWidth;
        }

        float barHeight = root.resolvedStyle.height;
        // Before the first layout pass, resolvedStyle.height can be NaN or 0; a 40 px estimate
        // stands in so the clamping still works.
        if (float.IsNaN(barHeight) || barHeight <= 1f) barHeight = 40f;

        Rect availRect;
        // Returning here leaves the width already updated but keeps the last position.
        if (!TikTokSafeFrame.TryGetViewport(viewport, space, out availRect)) return;

        float minLeft = availRect.x;
        float maxLeft = availRect.x + availRect.width  - barWidth;
        // When the bar is wider than the available rect, both bounds collapse to the left edge, so
        // Mathf.Clamp never gets min > max.
        if (maxLeft < minLeft) maxLeft = minLeft;
        float minTop  = availRect.y;
        float maxTop  = availRect.y + availRect.height - barHeight;
        // The same collapse for height keeps the bar's top at the rect's top.
        if (maxTop < minTop) maxTop = minTop;

        // Default start: centre horizontally on the safe frame. If parkCenterY is set, anchor the
        // bar's vertical centre on it; otherwise fall back to the bottom of the available rect.
        float left, top;
        // Once the user has dragged the bar, its stored position wins over the centred or parked
        // default, but it is still clamped below. Example: after a shrink leaves maxLeft at 200, a
        // stored left of 260 becomes 200.
        if (userMoved && posValid) { left = posLeft; top = posTop; }
        else
        {
            left = safeFrame.x + (safeFrame.width - barWidth) * 0.5f;
            // With no park point, the bar starts at maxTop, its bottom edge flush with the bottom
            // of the available rect.
            if (float.IsNaN(parkCenterY)) top = maxTop;
            else top = parkCenterY - barHeight * 0.5f;
        }
        posLeft = Mathf.Clamp(left, minLeft, maxLeft);
        posTop  = Mathf.Clamp(top,  minTop,  maxTop);
        posValid = true;

        root.style.left = posLeft;
        root.style.top  = posTop;

        // This completes a SetVisible(true) that came before any valid position: the bar is first
        // shown here, once it has been placed.
        if (visible && !displayed)
        {
            displayed = true;
            root.style.display = DisplayStyle.Flex;
            root.BringToFront();
        }
    }

    /// <summary>
    /// Pushes a height value into the embedded slider WITHOUT firing onChanged.
    /// </summary>
    public void SetHeightWithoutNotify(float value)
    {
        // Does nothing if called before Build.
        heightSlider?.SetValueWithoutNotify(value);
    }

    /// <summary>
    /// Re-paints the bar border with the vivid accent colour and refreshes the slider accent.
    /// </summary>
    public void ApplyAccentBorder()
    {
        if (root != null && (UnityEngine.Object)theme != null) theme.SetBorderColor(root, theme.GetAccentVivid());
        heightSlider?.ApplyAccent();
    }

    // ─────────────────────────────────────────────────────────────
    // Drag-handle plumbing.
    // ─────────────────────────────────────────────────────────────
    private void OnHandleDown(PointerDownEvent evt)
    {
        // Only the primary button starts a drag.
        if (evt.button != 0) return;
        dragging      = true;
        dragPointerId = evt.pointerId;
        userMoved     = true;
        // Offset from the pointer to the bar's top-left corner, so the bar keeps its grip point
        // instead of jumping its corner under the pointer. posLeft/posTop must already hold the
        // laid-out position here.
        dragOffset    = (Vector2)evt.position - new Vector2(posLeft, posTop);
        // Capturing the pointer keeps move and up events coming to the handle even after the
        // pointer leaves its 10 px strip.
        PointerCaptureHelper.CapturePointer(handle, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHandleMove(PointerMoveEvent evt)
    {
        // Events from other pointers are ignored, so a second touch can't take over a drag already
        // in progress.
        if (!dragging || evt.pointerId != dragPointerId) return;
        // Drag moves are not clamped to the viewport; the next LayoutInto clamps the stored
        // position, because userMoved keeps it as the starting point.
        Vector2 newPos = (Vector2)evt.position - dragOffset;
        posLeft = newPos.x;
        posTop  = newPos.y;
        posValid = true;
        root.style.left = newPos.x;
        root.style.top  = newPos.y;
        evt.StopPropagation();
    }

    private void OnHandleUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging      = false;
        dragPointerId = -1;
        // Capture is released only if the handle still holds it, since it may already have been
        // lost elsewhere.
        if (PointerCaptureHelper.HasPointerCapture(handle, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(handle, evt.pointerId);
        evt.StopPropagation();
    }

    private static void ClearVerticalMargins(VisualElement e)
    {
        e.style.marginTop    = 0f;
        e.style.marginBottom = 0f;
    }
}
