using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

/// <summary>
/// Builds one options-sidebar row that is a mutually-exclusive segmented control
/// rather than a slider, reading and writing through provider delegates (read/write
/// delegates), so any sidebar's existing mode field can be driven without these rows
/// needing to know a concrete window.
/// </summary>
public static class SidebarSegmentRow {
    /// <summary>A built row plus the bits the caller keeps to refresh its state.</summary>
    public class Handle {
        public VisualElement root; // the whole row, to hide / show / reorder
        public SegmentedControl segment;
        /// <summary>
        /// When get is null, Refresh does nothing.
        /// </summary>
        public System.Func<string> get;    // null -> leave the row at its caller-supplied initial state

        /// <summary>Re-reads the current value through the get delegate and updates the control to match.</summary>
        public void Refresh() {
            if (get == null || segment == null) return;
            segment.SetValue(get());
        }
    }

    /// <summary>
    /// Builds the row and appends it to <paramref name="parent"/> (skipped when null, so the caller can
    /// adopt the returned Handle's root wherever it wants - same as <see cref="SidebarSliderRow.Build"/>).
    /// A change in the control is passed on to the set delegate.
    /// </summary>
    public static Handle Build(VisualElement parent, UIThemeController theme, string label,
                               List<SegmentedControl.Option> options, System.Func<string> get, System.Action<string> set,
                               string explanation = null) {
        var root = new VisualElement();
        root.AddToClassList("slider-row");

        var head = new VisualElement();
        head.AddToClassList("slider-head");
        var title = new Label(label);
        title.AddToClassList("slider-label"); // shared with the slider rows so the two read identically
        head.Add(title);
        root.Add(head);

        var segment = new SegmentedControl(theme);
        // Reads set from the closure at change time; a null set makes the control change visually
        // without writing anywhere.
        segment.onChange = (string v) => {
            if (set != null) set(v);
        };
        // With no get, the control starts with a null value.
        string initial = get != null ? get() : null;
        // Build returns the control's element, which is the one placed in the row; segment itself
        // is kept for later updates.
        root.Add(segment.Build(options, initial));

        if (!string.IsNullOrEmpty(explanation)) {
            var note = new Label(explanation);
            note.AddToClassList("tint-note");
            root.Add(note);
        }

        var handle = new Handle();
        handle.root = root;
        handle.segment = segment;
        handle.get = get;

        // Appended last, after the row is complete, so the parent never holds a half-built row.
        if (parent != null) parent.Add(root);
        return handle;
    }

    /// <summary>Refreshes each handle (null entries tolerated, same as <see cref="SidebarSliderRow.RefreshAll"/>).</summary>
    public static void RefreshAll(List<Handle> handles) {
        if (handles == null) return;
        for (int i = 0; i < handles.Count; i++) { if (handles[i] != null) handles[i].Refresh(); }
    }
}
