/*
 * Builds and drives a floating UI Toolkit bar for one selection. The bar is a row, absolutely
 * positioned in a parent element, holding a close box, a name pill, four glyph buttons and a
 * trailing resize glyph. Every action goes to the owning tool: deletion, the anchor, visibility
 * and lock toggles, the menu, and the begin, move and end of a body drag. The bar itself keeps
 * only pointer-capture state and the width stored in data.handleWidth. Place, SetShown, Refresh
 * and ApplyWidth all return early while root is null, so they do nothing before Build or after
 * Dispose. Child controls stop their pointer-down events, so a left press on the bare body or the
 * click-through name pill starts an anchor drag, and one on the resize glyph starts a width drag.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// The per-selection notch. Dragging its body arms an anchor drag that SelectionTool handles.
// Owns the notch's UI: close X / Name / Anchor / eyeball / lock / More / horizontal resize glyph.
// Visuals: dark navy body, black 1px edge (green while the anchor is inside the canvas), light-gray Name / X / glyphs.
// Built and owned by SelectionTool, which places it with Place() and shows / hides it with SetShown().
public class SelectionHandle : MonoBehaviour
{
    public SelectionData data;
    public SelectionTool tool;
    public VisualElement root;

    /// <summary>
    /// Starts false to match the edgeColor frame that Build applies; Place compares against it so
    /// the border is restyled only when the state flips.
    /// </summary>
    public bool isInside; // anchor inside the canvas -> success sign (green frame)

    // theme palette
    public Color bodyColor = new Color(0.11f, 0.17f, 0.31f, 0.96f); // #1C2C4F
    public Color edgeColor = Color.black;                           // canvas / unanchored frame
    public Color insideEdgeColor = new Color(0.25f, 0.85f, 0.35f, 1f); // success sign green
    public Color nameBorderColor = new Color(0.72f, 0.74f, 0.78f, 1f);
    public Color textColor = new Color(0.902f, 0.914f, 0.937f, 1f);  // #E6EAEF
    public Color glyphColor = new Color(0.76f, 0.78f, 0.82f, 1f);
    public Color glyphOnColor = new Color(0.45f, 0.95f, 0.5f, 1f);
    public Color closeHoverGlyph = new Color(1f, 0.42f, 0.47f, 1f); // #FF6B78  hovered Close turns red
    public Color closeHoverPlate = new Color(1f, 0.42f, 0.47f, 0.16f); // #FF6B78 @ 16%
    public float barHeight = 28f;
    public float minNameWidth = 76f;

    // anchor-drag state
    bool dragging;
    bool resizing;
    /// <summary>
    /// -1 marks that no pointer is captured; OnMove and OnUp ignore any pointer whose id differs
    /// from this.
    /// </summary>
    int capturedPointer = -1;
    /// <summary>
    /// Previous pointer position during a body drag, so each move reports only the step since the
    /// last event.
    /// </summary>
    Vector2 lastPanel;
    /// <summary>
    /// Width and pointer x at press time; resize math measures the total offset from these rather
    /// than summing per-move steps, so clamping never builds up drift.
    /// </summary>
    float resizeStartWidth;
    float resizeStartX;

    // widgets
    Label nameLabel;
    VisualElement closeBox;
    Label closeGlyph;
    VisualElement anchorBtn, eyeBtn, lockBtn, resizeBtn;

    /// <summary>
    /// Children are added in the order close, name, anchor, eye, lock, More, resize, which is their
    /// left-to-right order in the row; root must exist before MakeGlyphButton, which adds to it.
    /// </summary>
    public void Build(VisualElement parent)
    {
        root = new VisualElement();
        root.name = "selection-handle";
        root.style.position = Position.Absolute;
        root.style.height = barHeight;
        root.style.flexDirection = FlexDirection.Row;
        root.style.alignItems = Align.Center;
        root.style.backgroundColor = bodyColor;
        SetEdge(edgeColor);
        root.style.borderTopLeftRadius = 7; root.style.borderTopRightRadius = 7;
        root.style.borderBottomLeftRadius = 7; root.style.borderBottomRightRadius = 7;
        root.style.overflow = Overflow.Hidden;                          // close button shares this shape
        root.style.paddingRight = 3;                                    // breathing room after the trailing resize glyph
        root.pickingMode = PickingMode.Position;

        // ---- close X: own box hugging the notch's leading edge, its hover plate filling the rounded left end.
        closeBox = new VisualElement();
        closeBox.style.width = 22; closeBox.style.height = 22; closeBox.style.flexShrink = 0;
        closeBox.style.marginLeft = 3; closeBox.style.marginTop = 3; closeBox.style.marginBottom = 3;
        closeBox.style.borderTopLeftRadius = 6; closeBox.style.borderTopRightRadius = 6;
        closeBox.style.borderBottomLeftRadius = 6; closeBox.style.borderBottomRightRadius = 6;
        closeBox.style.justifyContent = Justify.Center; closeBox.style.alignItems = Align.Center;
        closeGlyph = new Label("X");
        closeGlyph.pickingMode = PickingMode.Ignore;
        closeGlyph.style.fontSize = 12; closeGlyph.style.color = glyphColor;
        closeGlyph.style.unityTextAlign = TextAnchor.MiddleCenter;
        closeGlyph.style.paddingLeft = 0; closeGlyph.style.paddingRight = 0;
        closeGlyph.style.marginLeft = 0; closeGlyph.style.marginRight = 0;
        closeBox.Add(closeGlyph);
        closeBox.RegisterCallback<PointerEnterEvent>(e => { closeGlyph.style.color = closeHoverGlyph; closeBox.style.backgroundColor = closeHoverPlate; });
        closeBox.RegisterCallback<PointerLeaveEvent>(e => { closeGlyph.style.color = glyphColor; closeBox.style.backgroundColor = StyleKeyword.Null; });
        // Stopping the press keeps it from bubbling to root's OnBodyDown, so clicking X does not
        // also start an anchor drag; the delete itself fires on release.
        closeBox.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        closeBox.RegisterCallback<PointerUpEvent>(e =>
        {
            e.StopPropagation();
            if (tool != null) tool.DeleteSelection(data);
        });
        root.Add(closeBox);

        // ---- Name: a bordered pill; flex-shrink lets it yield to a narrowed handle.
        nameLabel = new Label(data != null ? data.name : "Incredible");
        // Ignoring picks lets presses on the name fall through to root, so the pill acts as part
        // of the drag surface.
        nameLabel.pickingMode = PickingMode.Ignore;
        nameLabel.style.flexShrink = 1;
        nameLabel.style.flexGrow = 1;        // surplus width widens the pill (handleWidth)
        nameLabel.style.minWidth = 0;
        nameLabel.style.height = 20;
        nameLabel.style.marginLeft = 6;
        nameLabel.style.marginRight = 4;
        nameLabel.style.paddingLeft = 8; nameLabel.style.paddingRight = 8;
        nameLabel.style.paddingTop = 0; nameLabel.style.paddingBottom = 0;
        nameLabel.style.fontSize = 12;
        nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        nameLabel.style.color = textColor;
        nameLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.textOverflow = TextOverflow.Clip;
        float nameR = 10f;
        nameLabel.style.borderTopLeftRadius = nameR; nameLabel.style.borderTopRightRadius = nameR;
        nameLabel.style.borderBottomLeftRadius = nameR; nameLabel.style.borderBottomRightRadius = nameR;
        nameLabel.style.borderTopWidth = 1f; nameLabel.style.borderBottomWidth = 1f;
        nameLabel.style.borderLeftWidth = 1f; nameLabel.style.borderRightWidth = 1f;
        nameLabel.style.borderTopColor = nameBorderColor; nameLabel.style.borderBottomColor = nameBorderColor;
        nameLabel.style.borderLeftColor = nameBorderColor; nameLabel.style.borderRightColor = nameBorderColor;
        root.Add(nameLabel);

        // ---- controls: anchor, eyeball (visibility), lock, More (menu) ----
        anchorBtn = MakeGlyphButton("Anchor: the Handle follows the selection", () =>
        {
            if (tool != null) tool.ToggleAnchor(data);
        });
        anchorBtn.generateVisualContent += ctx => SelectionGlyphs.Anchor(ctx.painter2D, data != null && data.anchored ? glyphOnColor : glyphColor);
        eyeBtn = MakeGlyphButton("Show / hide the selection outline", () =>
        {
            if (tool != null) tool.ToggleVisible(data);
        });
        eyeBtn.generateVisualContent += ctx => SelectionGlyphs.Eye(ctx.painter2D, glyphColor, data == null || data.visible);
        lockBtn = MakeGlyphButton("Lock: dragging the Handle also moves the selection", () =>
        {
            if (tool != null) tool.ToggleLocked(data);
        });
        lockBtn.generateVisualContent += ctx => SelectionGlyphs.Lock(ctx.painter2D, data != null && data.locked ? glyphOnColor : glyphColor, data != null && data.locked);
        // Declared first so the click lambda captures the variable, which holds the finished
        // button by the time a click runs and can be handed to OpenMenu as the menu's anchor
        // element.
        VisualElement moreBtn = null;
        moreBtn = MakeGlyphButton("More: camera relationship, copy, paste, mask", () =>
        {
            if (tool != null) tool.OpenMenu(data, moreBtn);
        });
        moreBtn.generateVisualContent += ctx => SelectionGlyphs.Dots(ctx.painter2D, glyphColor);

        // ---- horizontal resize: a glyph hugging the trailing end ----
        resizeBtn = new VisualElement();
        StyleGlyphBox(resizeBtn);
        resizeBtn.tooltip = "Drag to shorten or lengthen the Handle";
        resizeBtn.generateVisualContent += ctx => SelectionGlyphs.ResizeH(ctx.painter2D, glyphColor);
        resizeBtn.RegisterCallback<PointerDownEvent>(OnResizeDown);
        root.Add(resizeBtn);

        // drag surface
        root.RegisterCallback<PointerDownEvent>(OnBodyDown);
        root.RegisterCallback<PointerMoveEvent>(OnMove);
        root.RegisterCallback<PointerUpEvent>(OnUp);
        // Losing capture by any route clears both drag modes, so a later move cannot keep acting
        // on a stale press.
        root.RegisterCallback<PointerCaptureOutEvent>(e => { dragging = false; resizing = false; capturedPointer = -1; });

        parent.Add(root);
        // Runs after nameLabel exists so NaturalWidth can measure the real name.
        ApplyWidth();
    }

    void StyleGlyphBox(VisualElement b)
    {
        b.style.width = 22; b.style.height = 22; b.style.flexShrink = 0; b.style.marginLeft = 1;
        b.style.borderTopLeftRadius = 5; b.style.borderTopRightRadius = 5;
        b.style.borderBottomLeftRadius = 5; b.style.borderBottomRightRadius = 5;
        b.RegisterCallback<PointerEnterEvent>(e => b.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f));
        b.RegisterCallback<PointerLeaveEvent>(e => b.style.backgroundColor = StyleKeyword.Null);
    }

    VisualElement MakeGlyphButton(string tip, Action onClick)
    {
        var b = new VisualElement();
        StyleGlyphBox(b);
        b.tooltip = tip;
        b.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        // The action runs on release; the stopped press means no drag was armed on root for this
        // pointer.
        b.RegisterCallback<PointerUpEvent>(e => { e.StopPropagation(); onClick(); });
        root.Add(b);
        return b;
    }

    void SetEdge(Color c)
    {
        root.style.borderTopWidth = 1f; root.style.borderBottomWidth = 1f;
        root.style.borderLeftWidth = 1f; root.style.borderRightWidth = 1f;
        root.style.borderTopColor = c; root.style.borderBottomColor = c;
        root.style.borderLeftColor = c; root.style.borderRightColor = c;
    }

    // Width the pill wants: the measured Name (at least minNameWidth) plus the fixed cluster and margins.
    public float NaturalWidth()
    {
        float nameW = minNameWidth;
        if (nameLabel != null)
        {
            // Before layout the measurement can come back NaN or zero; the guard below then keeps
            // minNameWidth.
            var s = nameLabel.MeasureTextSize(nameLabel.text, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined);
            if (!float.IsNaN(s.x) && s.x > 0f) nameW = Mathf.Max(minNameWidth, s.x + 18f); // 18 = horizontal padding + border
        }
        // The constants follow the styles in Build. 31 is the close box (22 + 3 margin) plus the
        // name's 6 left margin. 4 is the name's right margin, and 115 is five glyph boxes at 22 +
        // 1 margin. The last two are root's 3 right padding and its 1 + 1 border. With the 76
        // minimum name this gives 231.
        return 31f + nameW + 4f + 115f + 3f + 2f;
    }
    // Width floor: the fixed cluster plus the minimum Name width.
    public float MinWidth()
    {
        return 31f + minNameWidth + 4f + 115f + 3f + 2f;
    }
    // data.handleWidth <= 0 auto-fits to the Name; otherwise the user width clamped between the floor and the
    // fit width — a narrowing below the label's own text simply clips it.
    public float CurrentWidth()
    {
        // Example: with a natural width of 250, a stored 200 is raised to the 231 floor, a stored
        // 300 is cut to 250, and a stored -1 gives 250.
        if (data != null && data.handleWidth > 0f)
            return Mathf.Clamp(data.handleWidth, MinWidth(), NaturalWidth());
        return NaturalWidth();
    }

    public void ApplyWidth()
    {
        if (root == null) return;
        root.style.width = CurrentWidth();
    }

    public void Refresh()
    {
        if (root == null) return;
        // Only a changed name is re-measured, since the width depends on the text.
        if (nameLabel != null && data != null && nameLabel.text != data.name)
        {
            nameLabel.text = data.name; // the Selection was renamed
            ApplyWidth();
        }
        // The glyph drawers read data.anchored, visible and locked at draw time, so a repaint is
        // needed to show toggles made through the tool.
        anchorBtn.MarkDirtyRepaint();
        eyeBtn.MarkDirtyRepaint();
        lockBtn.MarkDirtyRepaint();
    }

    public void Place(Vector2 topLeftPanel, bool inside)
    {
        if (root == null) return;
        root.style.left = topLeftPanel.x;
        root.style.top = topLeftPanel.y;
        if (inside != isInside)
        {
            isInside = inside;
            SetEdge(inside ? insideEdgeColor : edgeColor);
        }
    }

    public void SetShown(bool on)
    {
        if (root == null) return;
        var d = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Writing only on change avoids restyling the element on every call.
        if (root.style.display != d) root.style.display = d;
    }

    public void Dispose()
    {
        if (root != null) root.RemoveFromHierarchy();
        // Nulling root turns the other public methods into no-ops after disposal.
        root = null;
    }

    // ---- anchor drag ----

    void OnBodyDown(PointerDownEvent e)
    {
        // Only the primary button arms a drag; other buttons fall through unhandled.
        if (e.button != 0) return;
        dragging = true;
        lastPanel = e.position;
        capturedPointer = e.pointerId;
        PointerCaptureHelper.CapturePointer(root, e.pointerId);
        // The tool is told after capture is set, so every later move for this pointer reaches
        // OnMove even if it leaves the bar.
        if (tool != null) tool.OnHandleDragBegin(data);
        e.StopPropagation();
    }

    // Horizontal trailing edge (width drag), clamped between the floor and the fit width.
    void OnResizeDown(PointerDownEvent e)
    {
        // A non-primary press returns without stopping, then bubbles to OnBodyDown, which rejects
        // it too.
        if (e.button != 0) return;
        resizing = true;
        resizeStartX = e.position.x;
        resizeStartWidth = CurrentWidth();
        capturedPointer = e.pointerId;
        PointerCaptureHelper.CapturePointer(root, e.pointerId);
        e.StopPropagation();
    }

    void OnMove(PointerMoveEvent e)
    {
        if (capturedPointer != e.pointerId) return;
        Vector2 p = e.position;
        if (dragging)
        {
            Vector2 panelDelta = p - lastPanel;
            lastPanel = p;
            // Zero-length moves are dropped so the tool only hears real motion.
            if (tool != null && panelDelta.sqrMagnitude > 0f)
                tool.OnHandleDragged(data, panelDelta);
        }
        else if (resizing && data != null)
        {
            // Example: starting at 250 with a 231 floor, a 10px leftward drag gives 240, which is
            // stored. A 20px rightward drag clamps to 250, which is within 0.5 of natural, so -1
            // is stored and the bar returns to auto-fit and follows future renames.
            float w = Mathf.Clamp(resizeStartWidth + (p.x - resizeStartX), MinWidth(), NaturalWidth());
            data.handleWidth = w >= NaturalWidth() - 0.5f ? -1f : w;
            ApplyWidth();
        }
        e.StopPropagation();
    }

    void OnUp(PointerUpEvent e)
    {
        if (capturedPointer != e.pointerId) return;
        // Read before the reset so OnHandleDragEnd is sent only for a body drag, not for a resize.
        bool wasDragging = dragging;
        dragging = false;
        resizing = false;
        capturedPointer = -1;
        // Capture is released only if still held, since it may already have been lost.
        if (PointerCaptureHelper.HasPointerCapture(root, e.pointerId)) PointerCaptureHelper.ReleasePointer(root, e.pointerId);
        if (wasDragging && tool != null) tool.OnHandleDragEnd(data);
        e.StopPropagation();
    }
}
