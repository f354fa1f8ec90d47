using System;
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.FactoryWindow
{
    // The tile-picker's row list - full tile names with a thumbnail each.
    //
    // A plain container of managed rows that owns its own selection styling.
    //
    // Selection reads as BOTH a left accent edge (the theme accent) AND a fill;
    // and the whole row is the button (a manual pointer handler, not a Button
    // child).
    public class FactoryPresetList : MonoBehaviour
    {
        readonly Dictionary<int, VisualElement> rows = new Dictionary<int, VisualElement>();
        readonly Dictionary<int, Image> thumbs = new Dictionary<int, Image>();
        public UIThemeController theme;
        Action<int> onPick;

        // Square thumbnail size in px.
        public float thumbPx = 64f;

        static readonly Color RowRest = new Color(0f, 0f, 0f, 0f);
        static readonly Color RowHover = new Color(1f, 1f, 1f, 0.05f);
        static readonly Color ThumbWell = new Color(0.047f, 0.055f, 0.071f);

        public int selected = -1;
        public int rowCount;

        // The list container - the caller appends it wherever the section wants it.
        public VisualElement container;

        // pick is called with the row's index on an actual click, never for a
        // programmatic SetSelected repaint.
        public VisualElement Build(UIThemeController th, Action<int> pick)
        {
            theme = th;
            onPick = pick;
            rows.Clear();
            thumbs.Clear();
            rowCount = 0;
            // Rebuilding resets all row state; rows from an earlier Build belong to the old
            // container and are forgotten.
            selected = -1;

            container = new VisualElement { name = "factory-preset-list" };
            return container;
        }

        // A section header INSIDE the list, so groups ride inside it like any other row.
        public void AddGroup(string title)
        {
            if (container == null) return;
            // Group headers are not stored in rows, so SetSelected never restyles them and they
            // take no index.
            container.Add(FactoryRows.Section(title));
        }

        public void AddRow(int index, string title, string description)
        {
            if (container == null) return;

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingTop = 4f;
            row.style.paddingBottom = 4f;
            row.style.paddingLeft = 4f;
            row.style.paddingRight = 6f;
            row.style.marginBottom = 2f;
            // The border is always 3px wide; only its colour changes, so selecting a row never
            // shifts its layout.
            row.style.borderLeftWidth = 3f;          // the selection accent's width; colour is per-row
            row.style.borderLeftColor = RowRest;
            row.style.backgroundColor = RowRest;
            TfWidgets.Round(row, 4f);
            row.tooltip = "";

            // The thumbnail well - a dark backing so an undrawn row still reads as a
            // well. Not pickable, so the hit test reaches the row's handler.
            var thumb = new Image();
            thumb.scaleMode = ScaleMode.ScaleAndCrop;
            thumb.style.width = thumbPx;
            thumb.style.height = thumbPx;
            thumb.style.flexShrink = 0f;
            thumb.style.backgroundColor = ThumbWell;
            TfWidgets.Round(thumb, 3f);
            TfWidgets.SetBorder(thumb, 1f, TfWidgets.Line);
            // Without Ignore the thumbnail would take the pointer events and a click on it would
            // miss the row's handler.
            thumb.pickingMode = PickingMode.Ignore;
            row.Add(thumb);

            var text = new VisualElement();
            text.style.flexGrow = 1f;
            text.style.flexShrink = 1f;
            text.style.marginLeft = 10f;
            // The text block and its labels ignore picking for the same reason: the whole row acts
            // as the button.
            text.pickingMode = PickingMode.Ignore;

            var nameLabel = new Label(title);
            nameLabel.style.color = TfWidgets.Text;
            nameLabel.style.fontSize = 12f;
            nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            nameLabel.style.whiteSpace = WhiteSpace.Normal;
            nameLabel.pickingMode = PickingMode.Ignore;
            text.Add(nameLabel);

            if (!string.IsNullOrEmpty(description))
            {
                var descriptionLabel = new Label(description);
                descriptionLabel.style.color = TfWidgets.TextDim;
                descriptionLabel.style.fontSize = 11f;
                descriptionLabel.style.marginTop = 2f;
                descriptionLabel.style.whiteSpace = WhiteSpace.Normal;
                descriptionLabel.pickingMode = PickingMode.Ignore;
                text.Add(descriptionLabel);
            }

            row.Add(text);

            // Captured as a local so each handler keeps its own row's index.
            var idx = index;
            row.RegisterCallback<PointerEnterEvent>(e =>
            {
                // Hover never overrides the selected row's fill; it tints only the unselected
                // ones.
                if (selected != idx) row.style.backgroundColor = RowHover;
            });
            row.RegisterCallback<PointerLeaveEvent>(e =>
            {
                if (selected != idx) row.style.backgroundColor = RowRest;
            });
            // A manual pointer-up on the row itself, primary button only.
            row.RegisterCallback<PointerUpEvent>(e =>
            {
                // Only the primary button selects; right or middle clicks are ignored.
                if (e.button != 0) return;
                // Selection is repainted before onPick runs, so the callback sees the new selected
                // value.
                SetSelected(idx);
                if (onPick != null) onPick(idx);
            });

            // A repeated index replaces the stored row and thumb but still increments rowCount,
            // and the old row stays in the container.
            rows[index] = row;
            thumbs[index] = thumb;
            rowCount++;
            container.Add(row);
        }

        // One tile's thumbnail.
        public void SetThumb(int index, Texture2D tex)
        {
            // An unknown index is ignored silently; a null tex clears the thumbnail.
            if (thumbs.TryGetValue(index, out var image) && image != null)
                image.image = tex;
        }

        public void SetSelected(int index)
        {
            selected = index;
            // With no theme, a fixed orange stands in as the accent.
            Color accent = theme != null ? theme.GetAccent() : new Color(1.00f, 0.55f, 0.15f);
            foreach (var kvp in rows)
            {
                bool on = kvp.Key == index;
                // An index with no row clears every row's highlight while still storing selected.
                kvp.Value.style.borderLeftColor = on ? accent : RowRest;
                kvp.Value.style.backgroundColor = on
                    ? new Color(accent.r, accent.g, accent.b, 0.12f)
                    : RowRest;
            }
        }
    }
}
