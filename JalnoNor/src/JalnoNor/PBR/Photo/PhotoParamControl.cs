// One editable photo setting in a panel: a slider, a tick box or a row of choices.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Built from a schema row; the kind follows the field's type (number: slider, bool: tick box,
    /// text with choices: segmented row). Every edit writes the current target, calls onChanged and,
    /// unless deferred, asks the scheduler for a re-run (which waits while a slider is held).
    /// </summary>
    public class PhotoParamControl
    {
        /// <summary>
        /// The element to add to the panel: the slider row, the tick button or the choice box.
        /// </summary>
        public VisualElement root;
        public PhotoParamRow row;

        private PhotoParams target;
        private PhotoParamRerunScheduler scheduler;
        private bool deferred;
        private Action onChanged;
        /// <summary>
        /// Only one of slider, paintTick and choice is set, matching the kind of control built.
        /// </summary>
        private SidebarSliderRow.Handle slider;
        private Action<bool> paintTick;
        private SegmentedControl choice;

        /// <summary>Null for rows that cannot be edited (readouts, unknown fields).</summary>
        public static PhotoParamControl Build(PhotoParamRow row, PhotoParams target, PhotoParamRerunScheduler scheduler, bool deferred, Action onChanged)
        {
            if (row == null) return null;
            object owner;
            // The field type is read from PhotoParams.AppDefault() rather than from target, so a
            // control can be built with a null target and pointed at one later.
            System.Reflection.FieldInfo f = PhotoParamAccess.Field(PhotoParams.AppDefault(), row.section, row.field, out owner);
            if (f == null) return null;
            PhotoParamControl c = new PhotoParamControl
            {
                row = row, target = target, scheduler = scheduler, deferred = deferred, onChanged = onChanged
            };
            // FindObjectOfType with true also finds an inactive theme controller.
            UIThemeController theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
            float min, max;
            // A number field without a schema range falls through the bool and string tests and
            // gets no control.
            if ((f.FieldType == typeof(float) || f.FieldType == typeof(int)) && PhotoParamSchema.TryRange(row, out min, out max))
            {
                // Int fields round the slider value both when writing and in the readout: 3.6 is
                // written and shown as 4.
                bool whole = f.FieldType == typeof(int);
                c.slider = SidebarSliderRow.Build(null, row.label, min, max, c.GetNumber,
                    v => c.Write(whole ? (object)Mathf.RoundToInt(v) : v),
                    v => whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.00", CultureInfo.InvariantCulture),
                    row.help);
                c.root = c.slider.root;
                c.HookHold(c.slider.slider);
            }
            else if (f.FieldType == typeof(bool))
            {
                Button b = new Button();
                b.AddToClassList("tbtn");
                b.AddToClassList("tbtn-edged");
                b.style.height = 28f;
                b.style.marginTop = 6f;
                b.tooltip = row.help;
                c.paintTick = TickBoxButton.Decorate(b, row.label, theme);
                b.clicked += () =>
                {
                    if (c.target == null) return;
                    // A value that is not a bool counts as off, so the click writes true.
                    c.Write(!(PhotoParamAccess.Get(c.target, row.section, row.field) is bool on && on));
                    // Repaints the tick at once, since Write itself does not refresh the control.
                    c.Refresh();
                };
                c.root = b;
            }
            else if (f.FieldType == typeof(string) && PhotoParamSchema.Choices(row) != null)
            {
                VisualElement box = new VisualElement();
                box.AddToClassList("slider-row");
                Label title = new Label(row.label);
                title.AddToClassList("mesh-section-label");
                title.tooltip = row.help;
                box.Add(title);
                List<SegmentedControl.Option> opts = new List<SegmentedControl.Option>();
                foreach (string o in PhotoParamSchema.Choices(row))
                {
                    // Labels capitalise the first letter of the value: "auto" shows as "Auto".
                    opts.Add(new SegmentedControl.Option { value = o, label = char.ToUpperInvariant(o[0]) + o.Substring(1), tooltip = row.help });
                }
                c.choice = new SegmentedControl(theme);
                // Starts on the target's current value, or on the first option when there is no
                // target.
                box.Add(c.choice.Build(opts, c.target != null ? Convert.ToString(PhotoParamAccess.Get(c.target, row.section, row.field)) : opts[0].value));
                c.choice.onChange = v => c.Write(v);
                c.root = box;
            }
            else
            {
                return null;
            }
            c.Refresh();
            return c;
        }

        /// <summary>
        /// Does not repaint; call Refresh afterwards to show the new target's values.
        /// </summary>
        public void SetTarget(PhotoParams p)
        {
            target = p;
        }

        /// <summary>Shows the target's current value without raising any change.</summary>
        public void Refresh()
        {
            // With no target, the whole control is greyed out.
            if (root != null) root.SetEnabled(target != null);
            if (slider != null) slider.Refresh();
            object v = target != null ? PhotoParamAccess.Get(target, row.section, row.field) : null;
            if (paintTick != null) paintTick(v is bool b && b);
            // A null value leaves the choice row on whatever it last showed.
            if (choice != null && v != null) choice.SetValue(v.ToString());
        }

        private float GetNumber()
        {
            object v = target != null ? PhotoParamAccess.Get(target, row.section, row.field) : null;
            // No target or no value reads as 0.
            return v != null ? Convert.ToSingle(v, CultureInfo.InvariantCulture) : 0f;
        }

        private void Write(object value)
        {
            if (target == null) return;
            // A failed write skips both onChanged and the re-run request.
            if (!PhotoParamAccess.Set(target, row.section, row.field, value)) return;
            if (onChanged != null) onChanged();
            // Unscaled time keeps the request's timing independent of Time.timeScale.
            if (!deferred && scheduler != null) scheduler.Request(Time.unscaledTime);
        }

        private void HookHold(VisualElement widget)
        {
            // Deferred controls and those without a scheduler never set holding.
            if (widget == null || scheduler == null || deferred) return;
            // Pointer capture starts when a drag on the slider begins; holding stays true until
            // the capture is released, which then sends one request.
            widget.RegisterCallback<PointerCaptureEvent>(evt => scheduler.holding = true);
            widget.RegisterCallback<PointerCaptureOutEvent>(evt =>
            {
                scheduler.holding = false;
                scheduler.Request(Time.unscaledTime);
            });
        }
    }
}
