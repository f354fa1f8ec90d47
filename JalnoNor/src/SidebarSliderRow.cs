using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The row-building recipe every sidebar uses.
///
/// The shape: a label, and on the right of the same line the value readout.
/// Beneath it the slider, and then an optional small note of what the control changes.
///
/// Built in code, not UXML, so callers can fill their columns with loops or
/// conditions rather than a fixed list.
/// </summary>
public static class SidebarSliderRow {

    /// <summary>The element a row reads from, and writes to by its delegates.</summary>
    public class Handle {
        public VisualElement root;          // the whole row - hide it, move it, drop it
        public Slider slider;
        public Label value;
        public Func<float> get;             // null -> leave the row at its caller-supplied value
        /// <summary>
        /// The default format rounds to two places, e.g. 0.456 shows as "0.46".
        /// </summary>
        public Func<float, string> format;  // null -> shows the number to two places

        /// <summary>Re-reads the value through the get delegate and updates the slider and readout without notifying.</summary>
        public void Refresh() {
            if (get == null) return;
            // Slider values are not clamped here; get may return values outside [low, high].
            float current = get();
            // Updating without notify keeps Refresh from firing the change callback and writing
            // back through set.
            if (slider != null) slider.SetValueWithoutNotify(current);
            if (value != null) value.text = format != null ? format(current) : current.ToString("0.00");
        }
    }

    /// <summary>
    /// Builds the row and appends it to <paramref name="parent"/> (skipped when null, so the
    /// caller can place the returned Handle's root itself). The caller keeps the handle to
    /// refresh the row later.
    /// </summary>
    public static Handle Build(VisualElement parent, string label,
                               float low, float high,
                               Func<float> get, Action<float> set,
                               Func<float, string> format, string explanation = null) {
        var root = new VisualElement();
        root.AddToClassList("slider-row");

        // The label and its number share one line.
        var head = new VisualElement();
        head.AddToClassList("slider-head");
        var title = new Label(label);
        title.AddToClassList("slider-label");
        var readout = new Label();
        readout.AddToClassList("slider-value");
        head.Add(title);
        head.Add(readout);
        root.Add(head);

        var slider = new Slider(low, high);
        root.Add(slider);

        if (!string.IsNullOrEmpty(explanation)) {
            var note = new Label(explanation);
            note.AddToClassList("tint-note");
            root.Add(note);
        }

        var handle = new Handle();
        handle.root = root;
        handle.slider = slider;
        handle.value = readout;
        handle.get = get;
        handle.format = format;

        // Write through the set delegate, then re-read through get so the row
        // always shows the current value.
        slider.RegisterValueChangedCallback(e => {
            if (set != null) set(e.newValue);
            // Re-reading lets set adjust or reject the value and still have the slider show what
            // was actually stored.
            handle.Refresh();
        });
        // Initial fill of slider and readout; when get is null the slider keeps its default and
        // the readout stays blank.
        handle.Refresh();

        if (parent != null) parent.Add(root);
        return handle;
    }

    /// <summary>The heading a group of rows sits beneath.</summary>
    public static Label Heading(string text) {
        var label = new Label(text) { style = {
            unityFontStyleAndWeight = FontStyle.Bold,
            fontSize = 12,
            marginTop = 10,
            marginBottom = 2,
            whiteSpace = WhiteSpace.Normal
        } };
        // A heading uses the vivid accent colour.
        label.AddToClassList("accent-vivid-fg");
        // Searched on every call, inactive objects included; without a theme a near-white default
        // is used.
        var theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        label.style.color = theme != null ? theme.GetAccentVivid() : new UnityEngine.Color(0.95f, 0.95f, 0.97f, 1f);
        return label;
    }

    /// <summary>A groove between groups.</summary>
    public static VisualElement Rule() {
        return new VisualElement { style = {
            height = 1,
            marginTop = 14,
            marginBottom = 4,
            backgroundColor = new Color(1f, 1f, 1f, 0.08f)
        } };
    }

    /// <summary>Re-reads every handle in one call. Null entries are tolerated so
    /// callers can keep sparse lists.</summary>
    public static void RefreshAll(List<Handle> handles) {
        if (handles == null) return;
        for (int i = 0; i < handles.Count; i++) { if (handles[i] != null) handles[i].Refresh(); }
    }
}
