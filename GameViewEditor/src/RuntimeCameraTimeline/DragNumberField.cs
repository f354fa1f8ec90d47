/*
 * Draws one IMGUI number field per call and returns its value, which may have changed, so callers
 * assign the result back each frame. A left press inside the field starts a drag that belongs to
 * the instance and is tracked by id. Releasing without moving past two pixels focuses the named
 * text field for typing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// An IMGUI number field that is dragged sideways to change its value (sensitivity per pixel)
    /// and, when clicked without dragging, can be typed into. Each field is told apart by its id;
    /// the text being typed is kept per id until the field loses focus.
    /// </summary>
    public class DragNumberField
    {
        private readonly Dictionary<string, string> typing = new Dictionary<string, string>();
        private string dragId;
        private float dragStartValue;
        private float dragStartX;
        private bool dragged;

        public float Draw(string id, float value, float width, GUIStyle style, float sensitivity, bool allowTyping, string format)
        {
            Rect r = GUILayoutUtility.GetRect(width, style != null && style.fixedHeight > 0f ? style.fixedHeight : 18f, style, GUILayout.Width(width));
            Event e = Event.current;
            string control = "dragnum." + id;
            bool focused = GUI.GetNameOfFocusedControl() == control;

            // Mouse handling is off while the field has keyboard focus, so clicks reach the text
            // field for caret placement and selection.
            if (e != null && !focused)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                {
                    dragId = id;
                    dragStartValue = value;
                    dragStartX = e.mousePosition.x;
                    dragged = false;
                    e.Use();
                }
                else if (e.type == EventType.MouseDrag && dragId == id)
                {
                    float dx = e.mousePosition.x - dragStartX;
                    if (Mathf.Abs(dx) > 2f) dragged = true;
                    if (dragged)
                    {
                        // The value is computed from the start value and the total distance, not
                        // per event, so it does not drift. Example: start 5, sensitivity 0.1 and
                        // 30 pixels to the right give 8. Once past the dead zone, the drag stays
                        // live even if the pointer comes back.
                        value = dragStartValue + dx * sensitivity;
                        GUI.changed = true;
                    }
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && dragId == id)
                {
                    if (!dragged && allowTyping)
                    {
                        typing[id] = value.ToString(format, CultureInfo.InvariantCulture);
                        GUI.FocusControl(control);
                    }
                    dragId = null;
                    e.Use();
                }
            }

            GUI.SetNextControlName(control);
            // While typing, the stored text is shown instead of a re-formatted value, so partial
            // entries such as "-" or "1." survive between frames.
            string shown = focused && typing.TryGetValue(id, out string t) ? t : value.ToString(format, CultureInfo.InvariantCulture);
            string edited = style != null ? GUI.TextField(r, shown, style) : GUI.TextField(r, shown);
            if (focused)
            {
                typing[id] = edited;
                // Text that does not parse leaves the value unchanged but stays in the field.
                if (edited != shown && float.TryParse(edited, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    value = parsed;
                    GUI.changed = true;
                }
            }
            else
            {
                typing.Remove(id);
            }
            return value;
        }
    }
}
