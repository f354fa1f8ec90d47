using System;
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.FactoryWindow
{
    // The shared ROW GRAMMAR for every Factory window.
    //
    // Per-control bindings stay with the caller - this only owns geometry and the
    // change-callback wiring. The slider/dropdown helpers hand back the
    // INTERACTIVE element so the caller can drive it directly.
    public static class FactoryRows
    {
        /// <summary>
        /// Shared with SwatchStrip's left margin, so changing it keeps label and swatch columns
        /// aligned only if both use it.
        /// </summary>
        public const float LabelWidth = 96f;
        /// <summary>
        /// Width of the value readout; values like 0.62 fit, longer formatted strings may be
        /// clipped.
        /// </summary>
        public const float ValueWidth = 40f;

        // The section header IS the window's own grammar - TfWidgets.SectionLabel.
        public static Label Section(string text) => TfWidgets.SectionLabel(text);

        public static Label Note(string text) => new Label(text)
        {
            style =
            {
                color = TfWidgets.TextDim,
                fontSize = 11f,
                whiteSpace = WhiteSpace.Normal,
                marginTop = 6f,
                marginBottom = 2f
            }
        };

        // Two-decimal value text - the default readout format of the slider row below.
        public static string Fixed2(float v) => v.ToString("0.00");

        public static Label RowLabel(string text) => new Label(text)
        {
            style =
            {
                color = TfWidgets.TextMid,
                width = LabelWidth,
                flexShrink = 0f,
                fontSize = 11f,
                overflow = Overflow.Hidden
            }
        };

        // A range row: "Name   [0 ---- 1]   0.62". The tooltip goes on the ROW
        // (hover anywhere). Returns the row; hands back the interactive slider and
        // the value Label through out params.
        public static VisualElement Slider(string label, float lo, float hi, float value,
            string tip, Func<float, string> fmt, Action<float> onChange, out Slider slider, out Label readout)
        {
            var row = TfWidgets.Row();
            row.style.marginTop = 3f;
            // An empty tip leaves the row's tooltip unset rather than showing an empty one.
            if (!string.IsNullOrEmpty(tip)) row.tooltip = tip;

            row.Add(RowLabel(label));

            // The initial value is set in the initializer, before the callback is registered, so
            // it never triggers onChange.
            var s = new Slider(lo, hi) { value = value };
            s.style.flexGrow = 1f;
            row.Add(s);

            // A null format falls back to two decimals, e.g. 0.625 reads as "0.63".
            var fm = fmt != null ? fmt : Fixed2;
            var val = new Label(fm(value));
            val.style.color = TfWidgets.TextDim;
            val.style.width = ValueWidth;
            val.style.flexShrink = 0f;
            val.style.fontSize = 11f;
            val.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(val);

            s.RegisterValueChangedCallback(e =>
            {
                // The readout updates before onChange, so it is current even if the callback
                // throws.
                val.text = fm(e.newValue);
                onChange?.Invoke(e.newValue);
            });

            slider = s;
            readout = val;
            return row;
        }

        // A dropdown row: "Name   [options v]".
        public static VisualElement Dropdown(string label, List<string> choices, int index,
            string tip, Action<int> onPicked, out DarkDropdown drop)
        {
            var row = TfWidgets.Row();
            row.style.marginTop = 3f;
            if (!string.IsNullOrEmpty(tip)) row.tooltip = tip;

            row.Add(RowLabel(label));

            var dd = TfWidgets.Dropdown(choices, index, onPicked);
            dd.style.flexGrow = 1f;
            // The tooltip is set on the dropdown as well as the row, so it shows while hovering
            // the dropdown itself.
            if (!string.IsNullOrEmpty(tip)) dd.tooltip = tip;
            row.Add(dd);

            drop = dd;
            return row;
        }

        // A checkbox in the window grammar - theme-tinted via CheckboxToggle. The
        // callback fires on actual changes; a caller that re-pushes its model may
        // use SetCheck freely.
        public static Toggle Check(string label, bool value, string tip, UIThemeController theme, Action<bool> onChange)
        {
            var t = new Toggle(label) { value = value };
            t.style.marginTop = 6f;
            t.style.marginLeft = 0f;
            if (!string.IsNullOrEmpty(tip)) t.tooltip = tip;
            // Attach paints the initial tint, because setting value in the initializer happens
            // before any callback exists.
            CheckboxToggle.Attach(t, theme);
            t.RegisterValueChangedCallback(e =>
            {
                // Refresh runs before onChange so the tint matches the new value whatever the
                // callback does.
                CheckboxToggle.Refresh(t, theme);
                onChange?.Invoke(e.newValue);
            });
            return t;
        }

        // SetValueWithoutNotify doesn't fire the callback, so this keeps the tint
        // painted on a re-push of the model.
        public static void SetCheck(Toggle t, bool value, UIThemeController theme)
        {
            if (t == null) return;
            t.SetValueWithoutNotify(value);
            // Refresh keeps the tint painted, since SetValueWithoutNotify fires no value-changed
            // callback.
            CheckboxToggle.Refresh(t, theme);
        }

        // A horizontal button group, sharing one row's width.
        public static VisualElement ButtonRow(params Button[] buttons)
        {
            var row = TfWidgets.Row();
            for (var i = 0; i < buttons.Length; i++) row.Add(buttons[i]);
            return row;
        }

        // A 1D colour row - flat cells in a fixed-height strip. The strip starts
        // after LabelWidth so the colours line up with the rows' value column.
        public static VisualElement SwatchStrip()
        {
            // The strip is empty; FillSwatch supplies its cells.
            var strip = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    height = 14f,
                    marginTop = 3f,
                    marginBottom = 4f,
                    marginLeft = LabelWidth
                }
            };
            return strip;
        }

        public static void FillSwatch(VisualElement strip, List<Color32> cols)
        {
            if (strip == null) return;
            // Cells are always rebuilt from scratch; a null list leaves the strip empty.
            strip.Clear();
            if (cols == null) return;
            for (var i = 0; i < cols.Count; i++)
            {
                var cell = new VisualElement();
                // Equal flexGrow splits the width evenly, e.g. 8 colours give 8 equal cells.
                cell.style.flexGrow = 1f;
                cell.style.height = 14f;
                cell.style.backgroundColor = (Color)cols[i];
                strip.Add(cell);
            }
        }
    }

}
