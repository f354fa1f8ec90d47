// The factory windows' shared palette and small widget builders.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// One dark look for every factory window: the panel, line and text colours, and builders
    /// for rows, section labels, buttons, dropdowns and number fields in that look.
    /// </summary>
    public static class TfWidgets
    {
        public static readonly Color Panel = new Color(0.11f, 0.115f, 0.125f, 0.98f);
        public static readonly Color Panel2 = new Color(0.14f, 0.145f, 0.16f, 1f);
        public static readonly Color Raised = new Color(0.19f, 0.195f, 0.21f, 1f);
        public static readonly Color Line = new Color(1f, 1f, 1f, 0.10f);
        public static readonly Color LineStrong = new Color(1f, 1f, 1f, 0.22f);
        public static readonly Color Text = new Color(0.92f, 0.93f, 0.95f, 1f);
        public static readonly Color TextMid = new Color(0.74f, 0.76f, 0.80f, 1f);
        public static readonly Color TextDim = new Color(0.52f, 0.54f, 0.58f, 1f);

        public static void Round(VisualElement e, float radius)
        {
            e.style.borderTopLeftRadius = radius;
            e.style.borderTopRightRadius = radius;
            e.style.borderBottomLeftRadius = radius;
            e.style.borderBottomRightRadius = radius;
        }

        public static void SetBorder(VisualElement e, float width, Color color)
        {
            e.style.borderTopWidth = width;
            e.style.borderRightWidth = width;
            e.style.borderBottomWidth = width;
            e.style.borderLeftWidth = width;
            e.style.borderTopColor = color;
            e.style.borderRightColor = color;
            e.style.borderBottomColor = color;
            e.style.borderLeftColor = color;
        }

        /// <summary>A horizontal row, children centred vertically.</summary>
        public static VisualElement Row()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            return row;
        }

        /// <summary>A small upper-case heading that opens a group of rows.</summary>
        public static Label SectionLabel(string text)
        {
            var l = new Label(text == null ? "" : text.ToUpperInvariant());
            l.style.color = TextDim;
            l.style.fontSize = 10f;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginTop = 10f;
            l.style.marginBottom = 3f;
            return l;
        }

        /// <summary>A raised button; with a theme it takes the accent fill while hovered.</summary>
        public static Button Button(string text, Action onClick, UIThemeController theme)
        {
            var b = new Button(onClick) { text = text };
            b.style.backgroundColor = Raised;
            b.style.color = Text;
            b.style.height = 22f;
            b.style.marginTop = 2f;
            b.style.marginBottom = 2f;
            SetBorder(b, 1f, Line);
            Round(b, 4f);
            b.RegisterCallback<MouseEnterEvent>(e =>
            {
                if (theme == null || !b.enabledSelf) return;
                b.style.backgroundColor = theme.GetAccentFill();
                theme.SetBorderColor(b, theme.GetAccentVivid());
            });
            b.RegisterCallback<MouseLeaveEvent>(e =>
            {
                b.style.backgroundColor = Raised;
                SetBorder(b, 1f, Line);
            });
            return b;
        }

        /// <summary>A dark dropdown showing choices at index; onPicked gets the new index.</summary>
        public static DarkDropdown Dropdown(List<string> choices, int index, Action<int> onPicked)
        {
            var dd = new DarkDropdown();
            dd.SetChoices(choices ?? new List<string>());
            dd.SetIndex(index);
            if (onPicked != null) dd.onIndexChanged += onPicked;
            return dd;
        }

        /// <summary>
        /// A whole-number field. onChanged runs with each value that parses; anything else is
        /// put back to the last good value when the field loses focus.
        /// </summary>
        public static TextField NumberField(int value, Action<int> onChanged)
        {
            var f = new TextField();
            f.SetValueWithoutNotify(value.ToString());
            f.style.color = Text;
            int last = value;
            f.RegisterValueChangedCallback(e =>
            {
                int v;
                if (!int.TryParse(e.newValue, out v)) return;
                last = v;
                if (onChanged != null) onChanged(v);
            });
            f.RegisterCallback<FocusOutEvent>(e =>
            {
                int v;
                if (!int.TryParse(f.value, out v)) f.SetValueWithoutNotify(last.ToString());
            });
            return f;
        }
    }
}
