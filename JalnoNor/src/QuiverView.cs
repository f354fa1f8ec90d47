/*
 * Draws a radial picker made of four concentric rings and a centre swatch button, with every
 * position taken from a QuiverLayout. The rings hold brush sizes, colours, tools and brush chips.
 * Draw paints the tiles, colour sectors, size dots and swatch through the generateVisualContent
 * callback. Refresh keeps the positioned child elements in step: tool icons, tool initials and
 * chip letters. Callers set layout, history, the selection indices, the hover state and the chip
 * arrays, then call Refresh, which moves the children and requests a repaint. Pointer hits go to
 * layout.HitTest, so only ring area catches events.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class QuiverView : VisualElement
{
    /// <summary>
    /// Supplies ring radii, slot angles, slot counts and hit testing; Draw, Refresh and
    /// ContainsPoint all return early while it is null.
    /// </summary>
    public QuiverLayout layout;
    /// <summary>
    /// Its tools, colors and sizes counts decide how many slots in each ring count as filled; when
    /// it is null every ring is drawn empty.
    /// </summary>
    public QuiverHistory history;

    /// <summary>
    /// Slot indices within their rings, with -1 meaning nothing is selected; a value past the held
    /// count highlights nothing.
    /// </summary>
    public int currentTool = -1, currentColor = -1, currentSize = -1;
    /// <summary>
    /// The draw code reads these hover codes: 1 is tools, 2 is colours, 3 is sizes, 5 is the centre
    /// swatch and 6 is chips. hoverIndex is the slot within that ring.
    /// </summary>
    public int hoverKind, hoverIndex = -1;

    /// <summary>
    /// Indexed by tool slot; a null or missing entry makes that slot show its initial instead.
    /// </summary>
    public Texture2D[] toolIcons = new Texture2D[0];

    // Letter stand-ins for the tool tiles that have no icon.
    public string[] toolInitials = new string[0];

    /// <summary>
    /// Its length, capped by the chip ring's slot count, decides how many chip slots are filled.
    /// </summary>
    public string[] chipLetters = new string[0];
    /// <summary>
    /// chipLit and chipShut may be shorter than chipLetters; a missing entry reads as false, and
    /// shut takes precedence over lit.
    /// </summary>
    public bool[] chipLit = new bool[0];
    public bool[] chipShut = new bool[0];

    /// <summary>
    /// Each Empty variant marks a slot that holds nothing yet; accentWash is the accent at low
    /// alpha, laid over lit chips.
    /// </summary>
    public Color plate = new Color(0.08235294f, 0.09411765f, 0.11764706f, 0.95f);
    public Color plateEmpty = new Color(0.08235294f, 0.09411765f, 0.11764706f, 0.55f);
    public Color edge = new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.9f);
    public Color edgeEmpty = new Color(0.20784314f, 0.23529412f, 0.28627452f, 0.6f);
    public Color edgeHover = new Color(0.5882353f, 0.627451f, 0.6862745f, 1f);
    public Color accent = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    public Color accentWash = new Color(0.18039216f, 0.9019608f, 0.7882353f, 0.22f);
    public Color glyph = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
    public Color glyphDim = new Color(0.47058824f, 0.49803922f, 0.54901963f, 1f);
    public Color glyphShut = new Color(0.27450982f, 0.29803923f, 0.34509805f, 1f);
    public Color sizeInk = new Color(0.8392157f, 0.85490197f, 0.8862745f, 1f);

    // Icon crops draw as image children, labels as text children. They sit in the same coordinate
    // space as the painted shapes, so nothing needs projecting.
    readonly List<VisualElement> iconBoxes = new List<VisualElement>();
    /// <summary>
    /// Both lists only grow; children past the current slot count are hidden rather than removed.
    /// </summary>
    readonly List<Label> initialLabels = new List<Label>();
    readonly List<Label> chipLabels = new List<Label>();

    /// <summary>
    /// Stretches over the whole parent; PickingMode.Position routes every pointer check through
    /// ContainsPoint.
    /// </summary>
    public QuiverView()
    {
        name = "quiver";
        style.position = Position.Absolute;
        style.left = 0;
        style.top = 0;
        style.right = 0;
        style.bottom = 0;
        pickingMode = PickingMode.Position;
        generateVisualContent += Draw;
    }

    // The whole panel is transparent wrapping the rings, so it must not swallow clicks outside them.
    public override bool ContainsPoint(Vector2 localPoint)
    {
        // A hidden panel, or one without a layout, lets every event fall through to whatever lies
        // beneath.
        if (layout == null || resolvedStyle.display == DisplayStyle.None) return false;

        // A zero result from HitTest counts as a miss, so clicks in the empty space between rings
        // are not caught.
        return layout.HitTest(localPoint, out _) != 0;
    }

    // Make sure one image box and one label exist for every tool slot. Cheap to call often.
    public void Refresh()
    {
        if (layout == null) return;

        int t = 2; // tools ring
        int needed = layout.ringSlots[t];
        // An icon box and a label are created together, so the two lists keep the same length and
        // index alignment.
        while (iconBoxes.Count < needed)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.position = Position.Absolute;
            Add(box);
            iconBoxes.Add(box);

            initialLabels.Add(MakeLabel(11f));
        }

        // Slots at or beyond the held count get neither an icon nor an initial.
        int heldTools = history != null ? history.tools.Count : 0;
        float bandHeight = layout.ringOuter[t] - layout.ringInner[t];
        // Leaves 5 px of margin on each side of the band, e.g. a 40 px band gives a 30 px icon.
        float iconPx = bandHeight - 10f;
        float labelBox = bandHeight;          // a square cell so the initial centres cleanly

        for (int s = 0; s < iconBoxes.Count; s++)
        {
            VisualElement box = iconBoxes[s];
            Label initial = initialLabels[s];

            bool inRing = s < needed;
            bool hasTool = inRing && s < heldTools;
            Texture2D icon = hasTool && s < toolIcons.Length ? toolIcons[s] : null;

            // For a held tool exactly one of the icon box and the initial is shown; for an empty
            // slot neither is.
            box.style.display = (hasTool && icon != null) ? DisplayStyle.Flex : DisplayStyle.None;
            initial.style.display = (hasTool && icon == null) ? DisplayStyle.Flex : DisplayStyle.None;
            if (!hasTool) continue;

            Vector2 c = layout.SlotCenter(t, s);

            if (icon != null)
            {
                box.style.left = c.x - iconPx * 0.5f;
                box.style.top = c.y - iconPx * 0.5f;
                box.style.width = iconPx;
                box.style.height = iconPx;
                box.style.backgroundImage = new StyleBackground(icon);
                box.style.unityBackgroundImageTintColor = new StyleColor(s == currentTool ? accent : glyph);
            }
            else
            {
                // Falls back to "?" when no initial is supplied for this slot.
                initial.text = s < toolInitials.Length ? toolInitials[s] : "?";
                PlaceLabel(initial, c, labelBox);
                initial.style.color = new StyleColor(s == currentTool ? accent : glyph);
            }
        }

        int chips = 3; // chips ring
        int chipCount = Mathf.Min(layout.ringSlots[chips], chipLetters.Length);
        while (chipLabels.Count < layout.ringSlots[chips]) chipLabels.Add(MakeLabel(13f));

        float chipBand = layout.ringOuter[chips] - layout.ringInner[chips];
        for (int k = 0; k < chipLabels.Count; k++)
        {
            Label lab = chipLabels[k];
            bool inRing = k < chipCount;
            lab.style.display = inRing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!inRing) continue;

            lab.text = chipLetters[k];
            PlaceLabel(lab, layout.SlotCenter(chips, k), chipBand);

            bool shut = k < chipShut.Length && chipShut[k];
            bool lit = k < chipLit.Length && chipLit[k];
            // Shut wins over lit, and only a lit chip that is not shut turns bold.
            lab.style.color = new StyleColor(shut ? glyphShut : (lit ? accent : glyphDim));
            lab.style.unityFontStyleAndWeight = (lit && !shut) ? FontStyle.Bold : FontStyle.Normal;
        }

        // Requests a repaint, because the painted tiles read the same state the children were just
        // updated from.
        MarkDirtyRepaint();
    }

    Label MakeLabel(float fontSize)
    {
        var label = new Label();
        label.pickingMode = PickingMode.Ignore;
        label.style.position = Position.Absolute;
        label.style.fontSize = fontSize;
        label.style.color = glyph;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;

        // A Label carries padding and margin by default. Zero it or the letter drifts off its centre.
        label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
        label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;

        Add(label);
        return label;
    }

    /// <summary>
    /// Centres a square of side box on p; for example p = (100, 50) with box 20 gives left 90 and
    /// top 40.
    /// </summary>
    static void PlaceLabel(Label lab, Vector2 p, float box)
    {
        lab.style.left = p.x - box * 0.5f;
        lab.style.top = p.y - box * 0.5f;
        lab.style.width = box;
        lab.style.height = box;
    }

    /// <summary>
    /// Paint order is stacking order, so the centre swatch is drawn last and ends up on top.
    /// </summary>
    void Draw(MeshGenerationContext ctx)
    {
        if (layout == null) return;

        Painter2D p = ctx.painter2D;
        p.lineJoin = LineJoin.Round;

        DrawColors(p);
        DrawTools(p);
        DrawChips(p);
        DrawSizes(p);
        DrawSwatchButton(p);
    }

    // The colour ring is one continuous band. Slots are painted edge to edge and outlined in the
    // plate colour, on top of a dark frame that spans the whole ring.
    void DrawColors(Painter2D p)
    {
        QuiverLayout lay = layout;
        int band = 1; // colours ring
        float inner = lay.ringInner[band];
        float outer = lay.ringOuter[band];

        // The ring's frame, drawn across the full band whether or not any colours are held yet.
        Sector(p, inner - 3f, outer + 3f, lay.ringStartDeg[band] + 1f, lay.ringEndDeg[band] - 1f);
        p.fillColor = plate;
        p.Fill();
        p.strokeColor = edge;
        p.lineWidth = 1.5f;
        p.Stroke();

        int haveColors = history != null ? history.colors.Count : 0;
        // Stops at the smaller of the slot count and the number of held colours.
        for (int i = 0; i < lay.ringSlots[band] && i < haveColors; i++)
        {
            bool hover = hoverKind == 2 && hoverIndex == i;
            // A hovered colour swells outward by 6 px, beyond the frame's 3 px overhang.
            float o = outer + (hover ? 6f : 0f);

            Sector(p, inner, o, lay.SlotDegA(band, i), lay.SlotDegB(band, i));
            p.fillColor = history.colors[i];
            p.Fill();
            p.strokeColor = hover ? edgeHover : plate;
            p.lineWidth = hover ? 2f : 1.5f;
            p.Stroke();
        }

        // The current colour carries the accent brace.
        if (currentColor >= 0 && currentColor < haveColors)
        {
            bool hover = hoverKind == 2 && hoverIndex == currentColor;
            float o = outer + (hover ? 6f : 0f);

            // The brace is inset 1.5 px radially and widened 0.4 degrees at each end, so its
            // stroke covers the slot's plate outline. It also grows with the hover swell.
            Sector(p, inner + 1.5f, o - 1.5f,
                lay.SlotDegA(band, currentColor) - 0.4f, lay.SlotDegB(band, currentColor) + 0.4f);
            p.strokeColor = accent;
            p.lineWidth = 2.5f;
            p.Stroke();
        }
    }

    // The tool ring. Filled tiles carry the plate so they read like the others; empty ones are
    // the ghost, present but clearly waiting for a tool.
    void DrawTools(Painter2D p)
    {
        int held = history != null ? history.tools.Count : 0;
        int band = 2; // tools ring

        for (int i = 0; i < layout.ringSlots[band]; i++)
        {
            bool filled = i < held;
            // Hover only counts on filled tiles; the selection outline takes precedence over the
            // hover outline.
            bool hover = filled && hoverKind == 1 && hoverIndex == i;

            Tile(p, band, i, filled ? plate : plateEmpty);

            if (filled && i == currentTool)
            {
                p.strokeColor = accent;
                p.lineWidth = 2f;
            }
            else if (hover)
            {
                p.strokeColor = edgeHover;
                p.lineWidth = 1.5f;
            }
            else
            {
                p.strokeColor = filled ? edge : edgeEmpty;
                p.lineWidth = 1f;
            }
            p.Stroke();
        }
    }

    // The brush chips. Brighter stroke while hovering buys the "this is a button" read.
    void DrawChips(Painter2D p)
    {
        int band = 3; // chips ring
        int n = Mathf.Min(layout.ringSlots[band], chipLetters.Length);

        for (int i = 0; i < layout.ringSlots[band]; i++)
        {
            bool filled = i < n;
            bool active = filled && i < chipLit.Length && chipLit[i];
            bool shut = filled && i < chipShut.Length && chipShut[i];
            bool hover = filled && hoverKind == 6 && hoverIndex == i;

            Tile(p, band, i, filled ? plate : plateEmpty);

            if (active && !shut)
            {
                // A second fill lays the translucent accent over the plate that was just painted.
                Tile(p, band, i, accentWash);
                p.strokeColor = hover ? edgeHover : accent;
                p.lineWidth = 1.5f;
            }
            else if (hover)
            {
                p.strokeColor = edgeHover;
                p.lineWidth = 1.5f;
            }
            else
            {
                p.strokeColor = filled ? edge : edgeEmpty;
                p.lineWidth = 1f;
            }
            p.Stroke();
        }
    }

    // Sizes are log-scaled circles, so the dots read as the relative scale.
    void DrawSizes(Painter2D p)
    {
        QuiverLayout lay = layout;
        int band = 0; // sizes ring
        int held = history != null ? history.sizes.Count : 0;

        // Finds the log range of the held sizes; clamping to 1e-5 keeps zero or negative sizes out
        // of Log.
        float logMin = float.MaxValue, logMax = float.MinValue;
        for (int i = 0; i < held; i++)
        {
            float v = Mathf.Log(Mathf.Max(1e-5f, history.sizes[i]));
            logMin = Mathf.Min(logMin, v);
            logMax = Mathf.Max(logMax, v);
        }

        float bandHeight = lay.ringOuter[band] - lay.ringInner[band];
        // Arc length of one slot at the ring's middle radius; for example a 100 px radius and a 20
        // degree step give about 34.9 px.
        float arcPx = lay.RingMid(band) * lay.SlotStep(band) * Mathf.Deg2Rad;
        // The dot must fit both radially and along the arc, so the radius is half the smaller span
        // less 4 px.
        float maxRadius = Mathf.Min(bandHeight, arcPx) * 0.5f - 4f;
        float minRadius = 2.5f;

        for (int i = 0; i < lay.ringSlots[band]; i++)
        {
            bool filled = i < held;
            bool hover = filled && hoverKind == 3 && hoverIndex == i;

            Tile(p, band, i, filled ? plate : plateEmpty);

            if (filled && i == currentSize)
            {
                p.strokeColor = accent;
                p.lineWidth = 2f;
            }
            else if (hover)
            {
                p.strokeColor = edgeHover;
                p.lineWidth = 1.5f;
            }
            else
            {
                p.strokeColor = filled ? edge : edgeEmpty;
                p.lineWidth = 1f;
            }
            p.Stroke();

            if (!filled) continue;

            float size = history.sizes[i];
            // Maps a size's log onto 0..1; for sizes 1, 10 and 100 the logs are 0, 2.30 and 4.61,
            // so 10 gets t = 0.5. When every size is equal, t is 0.5.
            float t = logMax - logMin > 1e-4f
                ? (Mathf.Log(Mathf.Max(1e-5f, size)) - logMin) / (logMax - logMin)
                : 0.5f;
            // The Max keeps a cramped ring from producing a maximum below the 2.5 px floor.
            float radius = Mathf.Lerp(minRadius, Mathf.Max(minRadius, maxRadius), t);

            Circle(p, lay.SlotCenter(band, i), radius);
            p.fillColor = sizeInk;
            p.Fill();
        }
    }

    // The centre button, with a twelve-sector colour wheel around a light dot.
    void DrawSwatchButton(Painter2D p)
    {
        QuiverLayout lay = layout;
        Vector2 c = lay.swatchPos;
        float r = lay.swatchSize * 0.5f;
        bool hover = hoverKind == 5;

        Circle(p, c, r);
        p.fillColor = plate;
        p.Fill();

        float wheelR = r - 3f;
        float innerR = r - 8f;
        // Twelve 30 degree sectors step the hue by 1/12 each, forming a ring 5 px thick between
        // innerR and wheelR.
        for (int s = 0; s < 12; s++)
        {
            float a0 = s * 30f * Mathf.Deg2Rad;
            float a1 = (s + 1) * 30f * Mathf.Deg2Rad;

            p.BeginPath();
            p.MoveTo(c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * wheelR);
            p.LineTo(c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * wheelR);
            p.LineTo(c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * innerR);
            p.LineTo(c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * innerR);
            p.ClosePath();
            p.fillColor = Color.HSVToRGB(s / 12f, 0.75f, 0.95f);
            p.Fill();
        }

        // A central dot.
        Circle(p, c, innerR - 1.5f);
        p.fillColor = new Color(0.93f, 0.92f, 0.89f, 1f);
        p.Fill();

        Circle(p, c, r);
        p.strokeColor = hover ? edgeHover : edge;
        p.lineWidth = hover ? 1.5f : 1f;
        p.Stroke();
    }

    // An annular sector for one slot, the common case.
    void Tile(Painter2D p, int ring, int i, Color fill)
    {
        // Extends the slot's span by half the gap at each end, beyond the angles SlotDegA and
        // SlotDegB return.
        float g = layout.slotGapDeg * 0.5f;
        Sector(p, layout.ringInner[ring], layout.ringOuter[ring],
            layout.SlotDegA(ring, i) - g, layout.SlotDegB(ring, i) + g);
        p.fillColor = fill;
        p.Fill();
    }

    void Sector(Painter2D p, float inner, float outer, float degA, float degB)
    {
        // One segment per 2 degrees, with at least two; a 25 degree span gives ceil(12.5) = 13
        // steps.
        int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(degA - degB) / 2f));

        p.BeginPath();
        // Traces the outer arc from degA to degB, then the inner arc back from degB to degA, so
        // the closed path outlines the annular sector.
        for (int s = 0; s <= steps; s++)
        {
            Vector2 q = layout.Point(outer, Mathf.Lerp(degA, degB, s / (float)steps));
            if (s == 0) p.MoveTo(q); else p.LineTo(q);
        }
        for (int s = steps; s >= 0; s--)
        {
            p.LineTo(layout.Point(inner, Mathf.Lerp(degA, degB, s / (float)steps)));
        }
        p.ClosePath();
    }

    static void Circle(Painter2D p, Vector2 c, float r)
    {
        p.BeginPath();
        // A full 360 degree arc from angle zero; ClosePath seals it so it can be filled and
        // stroked as one shape.
        p.Arc(c, r, default(Angle), 360f, ArcDirection.Clockwise);
        p.ClosePath();
    }
}
