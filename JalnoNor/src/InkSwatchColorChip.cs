using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// JalnoNor - a small two-half swatch for the ink color.
///
///   * the left half is the previous color; tapping it calls onPrevious when
///     there is a previous color.
///   * the right half is the current color and ignores the pointer.
///
/// Pointer presses on the chip are stopped here so they do not reach the
/// element it sits in.
/// </summary>
public class InkSwatchColorChip : VisualElement
{
    public VisualElement previousHalf;
    public VisualElement currentHalf;

    /// <summary>Called when the previous half is tapped and a previous color exists.</summary>
    public Action onPrevious;

    public Color previous = Color.white;
    public Color current = Color.white;
    public bool hasPrevious = false;

    public InkSwatchColorChip()
    {
        name = "ink-swatch-chip";
        style.position = Position.Absolute;
        // Sits at the lower-left corner of its parent.
        style.left = 6;
        style.bottom = 6;
        style.width = 60;
        style.height = 24;
        style.flexDirection = FlexDirection.Row;
        style.overflow = Overflow.Hidden;
        SetRadius(this, 6);
        // Drawn over the parent's children, because absolute position takes it out of the layout
        // flow.
        SetBorder(this, 1f, Edge);

        previousHalf = new VisualElement();
        previousHalf.name = "ink-swatch-chip-previous";
        previousHalf.style.flexGrow = 1;
        // The divider between the halves keeps the normal edge colour even when the outer border
        // is lit on hover.
        previousHalf.style.borderRightWidth = 1;
        previousHalf.style.borderRightColor = Edge;
        Add(previousHalf);

        currentHalf = new VisualElement();
        currentHalf.name = "ink-swatch-chip-current";
        // With picking ignored, a press on the right half lands on the chip itself, which still
        // stops it.
        currentHalf.pickingMode = PickingMode.Ignore;
        currentHalf.style.flexGrow = 1;
        Add(currentHalf);

        // The border lightens while the pointer is over the previous half.
        previousHalf.RegisterCallback<PointerEnterEvent>(delegate { SetBorder(this, 1f, EdgeHover); });
        previousHalf.RegisterCallback<PointerLeaveEvent>(delegate { SetBorder(this, 1f, Edge); });

        // Stop the press where it lands so the parent does not act on it too.
        RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent e) { e.StopPropagation(); });
        previousHalf.RegisterCallback<ClickEvent>(delegate (ClickEvent e)
        {
            e.StopPropagation();
            // A click with no previous colour is still stopped, so it never falls through to the
            // parent.
            if (hasPrevious && onPrevious != null) onPrevious();
        });

        // The halves must already exist here, since Refresh writes to both.
        Refresh();
    }

    /// <summary>
    /// These static fields are set before any constructor runs, so the constructor above can use
    /// them.
    /// </summary>
    private static readonly Color Edge = new Color(8f / 255f, 10f / 255f, 13f / 255f, 0.9f);
    private static readonly Color EdgeHover = new Color(53f / 255f, 60f / 255f, 73f / 255f, 1f);

    /// <summary>
    /// Stores the two colors and shows them. Alpha is forced opaque for display
    /// only; the stored colors keep theirs.
    /// </summary>
    public void SetColors(Color now, Color before, bool haveBefore)
    {
        current = now;
        previous = before;
        hasPrevious = haveBefore;
        Refresh();
    }

    /// <summary>Repaints both halves.</summary>
    public void Refresh()
    {
        Color now = current;
        now.a = 1f;
        currentHalf.style.backgroundColor = now;

        // With no previous color yet, the left half shows the current one
        // rather than a blank swatch.
        Color was = hasPrevious ? previous : current;
        was.a = 1f;
        previousHalf.style.backgroundColor = was;
    }

    private static void SetRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    private static void SetBorder(VisualElement e, float w, Color col)
    {
        e.style.borderLeftWidth = w;
        e.style.borderRightWidth = w;
        e.style.borderTopWidth = w;
        e.style.borderBottomWidth = w;
        e.style.borderLeftColor = col;
        e.style.borderRightColor = col;
        e.style.borderTopColor = col;
        e.style.borderBottomColor = col;
    }
}
