using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Paints the per-channel chip row - one chip per <see cref="PaintChannel"/>, built at runtime so
/// the window does not have to declare ten near-identical rows. Owns no state: it reads the
/// <see cref="ChannelWriteMask"/> and reports required toggles back to it.
///
/// CLICKS:
///
///   * Plain click on a checkbox      : Toggle that channel on/off.
///   * Ctrl/Cmd+click on a checkbox   : Solo - turn it ON and every other channel OFF.
///   * Double-click on a scalar channel's checkbox : Toggle it and reset that channel's stroke
///                                      value to its brush default.
///   * Click on the chip name (anywhere off the checkbox) : SELECT that channel, so the
///                                      plain-stroke value slider drives it.
///   * Double-click the chip name of a scalar channel : RESET that channel's stroke value to its
///                                      brush default, without touching the mask.
/// </summary>
public class ChannelMaskRow : MonoBehaviour
{
    // ---- Injected ---------------------------------------------------
    [NonSerialized] public ChannelWriteMask mask;
    [NonSerialized] public PlainStrokeChannels plainStroke;
    [NonSerialized] public PaintEngine paintEngine;
    public event Action OnRefreshed;
    // When PBR mode is off, every channel except COLOR and Opacity is shown dimmed and the slider
    // is disabled for them.
    [NonSerialized] public PbrPaintMode pbrMode;

    // ---- Layout -----------------------------------------------------
    VisualElement root;
    VisualElement row;
    VisualElement chipsHost;
    VisualElement sliderRow;
    Slider slider;
    Label sliderLabel;
    Label sliderValue;
    bool applyingSlider;

    /// <summary>Which channel's value the slider drives. Clicking a chip name changes it.</summary>
    public PaintChannel selected = PaintChannel.Rough;

    readonly List<VisualElement> cols = new List<VisualElement>();
    readonly List<VisualElement> chips = new List<VisualElement>();
    readonly List<VisualElement> toggles = new List<VisualElement>();
    readonly List<Label> valueLabels = new List<Label>();
    readonly List<VisualElement> swatches = new List<VisualElement>();

    // Double-click detection: clickCount is checked, with a timed fallback of our own.
    float lastTogDownTime = -10f, lastChipDownTime = -10f;
    PaintChannel lastTogDownChannel, lastChipDownChannel;
    public float doubleClickSeconds = 0.35f;

    // ---- Init / lifecycle ------------------------------------------
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        root        = doc.rootVisualElement;
        row         = root.Q<VisualElement>("channel-mask-row");
        chipsHost   = root.Q<VisualElement>("channel-mask-chips");
        sliderRow   = root.Q<VisualElement>("channel-mask-slider-row");
        slider      = root.Q<Slider>("channel-mask-slider");
        sliderLabel = root.Q<Label>("channel-mask-slider-label");
        sliderValue = root.Q<Label>("channel-mask-slider-value");
        if (chipsHost == null) return;

        // No mask => the row is just hidden.
        if (mask == null)
        {
            if (row != null) row.style.display = DisplayStyle.None;
            return;
        }
        // With a mask present the row is shown, in case it was hidden earlier.
        if (row != null) row.style.display = DisplayStyle.Flex;

        // BuildChips must run before the first Refresh, since Refresh returns early while the chip
        // list is empty.
        BuildChips();

        if (slider != null) slider.RegisterValueChangedCallback(evt => OnSlider(evt.newValue));

        // This runs after BuildChips and before Refresh so the first repaint already marks the
        // chosen chip as selected and points the slider at it.
        selected = FirstScalarLit();

        // Each subscription here is undone in OnDestroy. Initialize is not guarded against a
        // second call, so calling it twice subscribes Refresh twice.
        if (mask != null) mask.OnChanged += Refresh;
        if (plainStroke != null) plainStroke.OnChanged += Refresh;
        // Repaint the chips when the PBR mode changes, so the dimming follows it.
        if (pbrMode != null) pbrMode.OnChanged += Refresh;
        // The COLOR chip is a swatch OF THE BRUSH: repaint it when either colour event fires.
        if (paintEngine != null)
        {
            // Both colour events go to one handler, so the swatch follows the brush colour
            // whichever event the engine raises.
            paintEngine.OnBrushColorChanged += OnBrushColor;
            paintEngine.OnBrushColorSet += OnBrushColor;
        }
        Refresh();
    }

    void OnDestroy()
    {
        if (mask != null) mask.OnChanged -= Refresh;
        if (plainStroke != null) plainStroke.OnChanged -= Refresh;
        if (pbrMode != null) pbrMode.OnChanged -= Refresh;
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged -= OnBrushColor;
            paintEngine.OnBrushColorSet -= OnBrushColor;
        }
    }

    void OnBrushColor(Color c) => Refresh();

    /// <summary>The channel the slider starts on: the first scalar lit, falling back to Rough.</summary>
    public PaintChannel FirstScalarLit()
    {
        // Rough wins whenever it is lit, even if an earlier scalar channel in AllChannels is also
        // lit.
        if (mask != null && mask.IsWriting(PaintChannel.Rough)) return PaintChannel.Rough;
        foreach (var ch in ChannelWriteMask.AllChannels)
            if (PlainStrokeChannels.HasScalar(ch) && (mask == null || mask.IsWriting(ch))) return ch;
        return PaintChannel.Rough;
    }

    void BuildChips()
    {
        chipsHost.Clear();
        // All five lists are rebuilt together so that index i in each refers to the same channel,
        // the channel at AllChannels[i]. Refresh depends on that alignment.
        cols.Clear(); chips.Clear(); toggles.Clear(); valueLabels.Clear(); swatches.Clear();

        foreach (PaintChannel ch in ChannelWriteMask.AllChannels)
        {
            // This is a per-iteration copy for the pointer lambdas, so each chip reports its own
            // channel.
            PaintChannel captured = ch;

            // Every channel gets a COLUMN holding its checkbox and its chip.
            var col = new VisualElement();
            col.name = "channel-mask-col-" + ch.ToString().ToLowerInvariant();
            col.AddToClassList("chmask-col");

            var tog = new VisualElement();
            tog.name = "channel-mask-tog-" + ch.ToString().ToLowerInvariant();
            tog.AddToClassList("chmask-tog");
            tog.tooltip = ToggleTooltipFor(ch);
            tog.RegisterCallback<PointerDownEvent>(evt => OnTogglePointerDown(evt, captured));
            col.Add(tog);

            var chip = new VisualElement();
            chip.name = "channel-mask-" + ch.ToString().ToLowerInvariant();
            chip.AddToClassList("chmask-chip");
            chip.tooltip = TooltipFor(ch)
                // The reset gesture, stated where it is discoverable.
                + (PlainStrokeChannels.HasScalar(ch) ? "\n\nDouble-click to reset it to its default." : "");

            var name = new Label(ChannelWriteMask.ShortNameOf(ch));
            name.AddToClassList("chmask-name");
            name.AddToClassList("chmask-name-" + ch.ToString().ToLowerInvariant());
            // The label and value children ignore the pointer, so the chip's PointerDown handler
            // receives clicks that land on the text.
            name.pickingMode = PickingMode.Ignore;   // the chip itself catches the pointer
            chip.Add(name);

            if (ch == PaintChannel.Albedo)
            {
                // The COLOR chip shows a swatch of the brush colour where the other channels
                // show a value label.
                var sw = new VisualElement();
                sw.AddToClassList("chmask-swatch");
                sw.pickingMode = PickingMode.Ignore;
                chip.Add(sw);
                swatches.Add(sw);
                // A null placeholder keeps valueLabels the same length as chips. Refresh then
                // skips the label for COLOR.
                valueLabels.Add(null);
            }

            if (ch != PaintChannel.Albedo)
            {
                var val = new Label("");
                val.AddToClassList("chmask-value");
                val.pickingMode = PickingMode.Ignore;
                chip.Add(val);
                valueLabels.Add(val);
                // This is the mirror case: non-COLOR chips add a null swatch, so Refresh paints a
                // swatch only on COLOR.
                swatches.Add(null);
            }
            chip.RegisterCallback<PointerDownEvent>(evt => OnChipPointerDown(evt, captured));

            col.Add(chip);
            chipsHost.Add(col);
            cols.Add(col); chips.Add(chip); toggles.Add(tog);
        }
    }

    void OnTogglePointerDown(PointerDownEvent evt, PaintChannel ch)
    {
        if (mask == null) return;
        if (evt.button != 0) return;
        // Propagation stops here so the press on the checkbox does not also reach the chip handler
        // or a parent.
        evt.StopPropagation();

        // clickCount alone is not relied on; a timed fallback is kept as well.
        float now = Time.unscaledTime;
        // A modified click never counts as a double-click, so Ctrl/Cmd+click always solos. Either
        // the platform clickCount or our own timer within doubleClickSeconds on the same channel
        // qualifies.
        bool dbl = !evt.ctrlKey && !evt.commandKey
                 && (evt.clickCount == 2
                     || (ch == lastTogDownChannel && now - lastTogDownTime <= doubleClickSeconds));
        // Resetting to -10 after a double-click stops a third quick press from counting as another
        // double-click.
        lastTogDownTime    = dbl ? -10f : now;
        lastTogDownChannel = ch;

        // Only one toggle happens here, on the second press. The first press of the pair already
        // toggled, so a double-click flips the mask twice overall and the channel ends up in its
        // starting state.
        if (dbl && plainStroke != null && PlainStrokeChannels.HasScalar(ch))
        {
            // Toggle, AND snap this channel's stroke value back to its brush default. Only ever
            // the channel that was clicked.
            mask.Toggle(ch);
            plainStroke.SetValueFor(ch, PlainStrokeChannels.DefaultFor(ch));
            Refresh();
            return;
        }
        // Solo turns on the clicked channel and turns off every other one.
        if (evt.ctrlKey || evt.commandKey) mask.Solo(ch);   // the "just this channel" gesture
        else mask.Toggle(ch);
        Refresh();
    }

    void OnChipPointerDown(PointerDownEvent evt, PaintChannel ch)
    {
        if (evt.button != 0) return;
        evt.StopPropagation();

        // Any click on a chip points the slider at that channel - including scalar channels whose
        // checkbox happens to be off.
        selected = ch;

        float now = Time.unscaledTime;
        bool dbl = evt.clickCount == 2
                 || (ch == lastChipDownChannel && now - lastChipDownTime <= doubleClickSeconds);
        // As with the checkbox, a recognised double-click clears the timer so a triple-click does
        // not reset twice.
        lastChipDownTime    = dbl ? -10f : now;
        lastChipDownChannel = ch;

        // Double-click on a scalar channel's chip name = reset its stroke value to the brush
        // default. Does NOT touch the mask.
        if (dbl && plainStroke != null && PlainStrokeChannels.HasScalar(ch))
            plainStroke.SetValueFor(ch, PlainStrokeChannels.DefaultFor(ch));
        Refresh();
    }

    // ---- Refresh ---------------------------------------------------
    string ToggleTooltipFor(PaintChannel ch)
    {
        return "Turn " + ChannelWriteMask.ShortNameOf(ch)
             + " on or off for the next stroke. Ctrl+click for that channel alone.";
    }

    string TooltipFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Albedo)
            return "COLOR. Lit: the stroke paints the brush color.\n\n"
                 + "Off (with any other channel lit): the stroke lays down material and no color - "
                 + "roughness for fingerprints or a wet patch, height for a dent - and whatever "
                 + "color is already there is left alone.\n\n"
                 + "Use the bar above to switch it; clicking here only points the slider at it.";
        if (ch == PaintChannel.Normal)
            return "BUMP. The slider runs from -1 to +1 with FLAT in the middle.\n\n"
                 + "At 0 the stroke flattens the bumps where it lands, so painting over a rough "
                 + "material covers its relief instead of recoloring it while the old bumps still "
                 + "catch the light.\n\n"
                 + "Above 0 the stroke RAISES a ridge in the shape of your brush; below 0 it sinks "
                 + "one. Away from 0 it adds to the bumps already there instead of wiping them - "
                 + "only 0 wipes.\n\n"
                 + "Off: the bumps underneath are left alone entirely.\n\n"
                 + "Use the bar above to switch it; clicking here points the slider at it.";
        if (ch == PaintChannel.Metallic)
            return "METAL. Lit: the stroke writes its metalness. Paint is not a metal, so the "
                 + "default is 0 - leave it lit when painting over a metal material or the new "
                 + "color comes out looking like chrome.\n\n"
                 + "Click here to point the slider at it; the bar above switches it on and off.";
        if (ch == PaintChannel.Rough)
            return "ROUGH. Lit: the stroke writes its gloss. 0 is a mirror, 1 is chalk, 0.5 is "
                 + "ordinary paint.\n\n"
                 + "Turn COLOR off and this on to paint gloss alone - fingerprints, a wet patch, a "
                 + "scuffed clearcoat.\n\n"
                 + "Click here to point the slider at it; the bar above switches it on and off.";
        if (ch == PaintChannel.AO)
            return "AO. Lit: the stroke writes its occlusion. 1 is unshadowed - fresh paint fills "
                 + "the cavities it covers.\n\n"
                 + "Off: the old material's crevice shadows stay printed under the new paint.\n\n"
                 + "Click here to point the slider at it; the bar above switches it on and off.";
        if (ch == PaintChannel.Emissive)
            return "EMIT. Lit: the stroke paints the brush color as LIGHT - it is not shaded, so "
                 + "it stays bright on the dark side. The number is the Strength (how much of "
                 + "the brush color is light).\n\n"
                 + "Off by default and never swept on by All.\n\n"
                 + "Click here to point the slider at it; the bar above switches it on and off.";
        if (ch == PaintChannel.Opacity)
            return "OPACITY. The see-through level the stroke works TOWARD. 1 is solid paint; 0.1 "
                 + "is nearly clear glass.\n\n"
                 + "IT IS A GOAL, NOT A STRENGTH. The brush Opacity at the left edge decides how "
                 + "much of one dab lands - this decides where the surface ends up once you have "
                 + "worked the area. So 0.2 means \"keep going until this is mostly see-through\", "
                 + "reached in one pass at full brush opacity or crept up on over several light "
                 + "ones.\n\n"
                 + "Painting below 1 turns that mesh see-through automatically, and Undo takes that "
                 + "back along with the stroke.\n\n"
                 + "Off: the stroke paints solid whatever the number says.\n\n"
                 + "Click here to point the slider at it; the bar above switches it on and off.";
        // "Height" - the default arm, so the one every undocumented channel falls into too.
        return "HEIGHT. Lit: the stroke writes its depth. The number is signed around flat: +0.00 "
             + "is flat, plus is raised, minus is sunk.\n\n"
             + "Turn COLOR off and this on to dent a surface without repainting it.\n\n"
             + "Click here to point the slider at it; the bar above switches it on and off.";
    }

    public void Refresh()
    {
        // Nothing is drawn until BuildChips has created chips. An earlier Refresh does nothing,
        // not even RefreshSlider or OnRefreshed.
        if (chips == null || chips.Count == 0) return;

        // With PBR mode off, every channel except COLOR and Opacity is dimmed. The checkbox itself
        // keeps reflecting the mask, so the user's choice survives a mode flip.
        bool paintOnly = pbrMode != null && !pbrMode.on;
        PaintChannel[] all = ChannelWriteMask.AllChannels;
        // The loop is bounded by both lengths in case AllChannels and the built chips ever differ
        // in count.
        for (int i = 0; i < all.Length && i < chips.Count; i++)
        {
            PaintChannel ch = all[i];
            // With no mask, every chip is shown lit.
            bool on = mask == null || mask.IsWriting(ch);
            bool colourDim = paintOnly && ch != PaintChannel.Albedo && ch != PaintChannel.Opacity;
            var col = i < cols.Count ? cols[i] : null;
            if (col != null)
            {
                // Only the column is muted. The toggle and chip classes below still follow the
                // mask, so a mode flip loses nothing.
                if (colourDim) col.AddToClassList("chmask-col-muted");
                else col.RemoveFromClassList("chmask-col-muted");
            }

            var tog = toggles[i];
            if (tog != null) { if (on) tog.AddToClassList("chmask-tog-on"); else tog.RemoveFromClassList("chmask-tog-on"); }

            var chip = chips[i];
            if (chip != null)
            {
                if (on) chip.RemoveFromClassList("chmask-chip-off"); else chip.AddToClassList("chmask-chip-off");
                if (ch == selected) chip.AddToClassList("chmask-chip-sel"); else chip.RemoveFromClassList("chmask-chip-sel");
            }

            // Live update for the COLOR swatch (brush colour) and the per-channel value labels.
            var sw = swatches[i];
            if (sw != null && paintEngine != null)
            {
                var c = paintEngine.brushColor;
                // Alpha is forced to 1 so a translucent brush colour still shows as a solid
                // swatch.
                sw.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
            }
            var val = valueLabels[i];
            if (val != null) val.text = ValueTextFor(ch);
        }
        RefreshSlider();
        if (OnRefreshed != null) OnRefreshed();
    }

    /// <summary>Repaint just the value slider row (selected channel + whether it takes effect).</summary>
    public void RefreshSlider()
    {
        if (sliderRow == null || slider == null) return;

        // Same rule as the chip dim in Refresh: with PBR mode off, the slider is disabled for
        // every channel except COLOR and Opacity.
        bool paintOnly = pbrMode != null && !pbrMode.on && selected != PaintChannel.Albedo && selected != PaintChannel.Opacity;

        // A value slider only when the selected channel has a scalar value to drive.
        bool active = plainStroke != null
                   && PlainStrokeChannels.HasScalar(selected)
                   && !paintOnly;

        sliderRow.SetEnabled(active);
        if (sliderLabel != null) sliderLabel.text = ChannelWriteMask.ShortNameOf(selected);
        if (sliderValue != null) sliderValue.text = active ? ValueTextFor(selected) : "-";
        if (!active) return;

        // The flag guards OnSlider while the range and value are set. Changing lowValue or
        // highValue can clamp the value and fire the change callback, which would otherwise write
        // a clamped value back into the stroke.
        applyingSlider = true;
        slider.lowValue  = PlainStrokeChannels.MinFor(selected);
        slider.highValue = PlainStrokeChannels.MaxFor(selected);
        // SetValueWithoutNotify keeps this repaint from calling OnSlider and looping back into
        // Refresh.
        slider.SetValueWithoutNotify(plainStroke.ValueFor(selected));
        applyingSlider = false;
    }

    void OnSlider(float v)
    {
        if (applyingSlider || plainStroke == null) return;
        if (!PlainStrokeChannels.HasScalar(selected)) return;

        // This slider only EDITS A VALUE. It does not toggle a channel - checking the toggle is a
        // separate, explicit act.
        plainStroke.SetValueFor(selected, v);
        // Refresh runs the whole row, so the chip's value label follows the drag.
        Refresh();
    }

    /// <summary>
    /// The live readout on each chip. Always one short number, never a sentence.
    ///
    /// Height is stored around 0.5 (0.5 = flat), so it is shown as a signed offset from flat.
    /// Bump shows "Flat" when it does not carve, otherwise its signed value.
    /// </summary>
    public string ValueTextFor(PaintChannel ch)
    {
        if (plainStroke == null || ch == PaintChannel.Albedo) return "";
        float v = plainStroke.ValueFor(ch);
        if (ch == PaintChannel.Normal)
        {
            if (!plainStroke.NormalCarves()) return "Flat";
            return Signed(v);
        }
        // Example: a stored 0.75 reads "+0.25", and 0.4 reads "-0.10".
        if (ch == PaintChannel.Height) return Signed(v - 0.5f);   // 0.5 is flat
        return v.ToString("0.00");
    }

    /// <summary>
    /// The 0.0005 threshold keeps values that round to 0.00 from showing "-0.00". For example,
    /// -0.0003 reads "+0.00".
    /// </summary>
    static string Signed(float v) => (v < -0.0005f ? "-" : "+") + Mathf.Abs(v).ToString("0.00");
}
