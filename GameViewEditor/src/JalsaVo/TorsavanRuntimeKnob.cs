/*
 * Builds two runtime UI widgets, a rotary knob for a float and a click toggle for a bool, which
 * read and write their value only through delegates the caller supplies. Each widget's static
 * Create assembles its GameObject hierarchy and layout, and Bind then attaches the delegates.
 * LateUpdate re-reads the getter every frame so that outside changes show up. For the knob,
 * pointer rotation moves a position in curved normalized space, which is turned back into a value,
 * snapped, clamped and committed through the setter before onChanged runs. Typed text in the value
 * field takes a similar path, and onEndEdit fires when a drag ends or a typed value is committed.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaVo
{
    public class TorsavanRuntimeKnob : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Equal to MaxVisualAngle minus MinVisualAngle, so 300 degrees of pointer rotation sweeps
        /// the whole range in curved space.
        /// </summary>
        public const float VisualRange = 300f;
        /// <summary>
        /// ApplyVisual writes the negated angle to the z rotation, so MinVisualAngle turns the
        /// pointer counter-clockwise and MaxVisualAngle turns it clockwise.
        /// </summary>
        public const float MinVisualAngle = -150f;
        public const float MaxVisualAngle = 150f;

        public string label;
        public string tooltip;
        public float minValue = 0f;
        public float maxValue = 100f;
        /// <summary>
        /// Step size in actual units, applied as a fraction of the range in curved space (see
        /// ApplyCurvedSnap); at or below 0.0001 it turns snapping off.
        /// </summary>
        public float snap = 0.01f;
        /// <summary>
        /// The normalized value is raised to this power to give the dial position, so values above
        /// 1 spend more of the sweep on the low end.
        /// </summary>
        public float curvePower = 1f;
        /// <summary>
        /// Comma-separated list of display values; the knob jumps to the nearest one only while
        /// Shift is held during a drag.
        /// </summary>
        public string snaps;
        public bool integerValue;

        public Func<float> getter;
        public Action<float> setter;
        /// <summary>
        /// Optional conversions between the stored value and the value shown or typed; null means
        /// the two are the same.
        /// </summary>
        public Func<float, float> actualToDisplay;
        public Func<float, float> displayToActual;
        public Action onChanged;
        public Action onEndEdit;

        public RectTransform knobRect;
        public RectTransform pointerRect;
        public RawImage backgroundImage;
        public RawImage knobImage;
        public Text labelText;
        public InputField valueField;
        public Text valueText;

        /// <summary>
        /// Curved dial position at the last drag step, so each drag moves the value relative to
        /// where it was rather than to the absolute pointer position.
        /// </summary>
        private float _lastCurvedNorm;
        private float _previousMouseAngle;
        private bool _dragging;
        /// <summary>
        /// Set while ApplyVisual writes the field text; OnValueFieldEndEdit returns early while it
        /// is true.
        /// </summary>
        private bool _suppressField;
        private Canvas _rootCanvas;
        /// <summary>
        /// Stays null for ScreenSpaceOverlay canvases, which is what RectTransformUtility expects
        /// for those.
        /// </summary>
        private Camera _uiCam;

        /// <summary>
        /// The label sits at the top, the dial below it and the value box at the bottom. With size
        /// 64 the root is 72 wide and 16 + 64 + 16 + 6 = 102 tall, and LayoutElement pins that size
        /// with no flexing.
        /// </summary>
        public static TorsavanRuntimeKnob Create(
            Transform parent,
            string label,
            float size,
            float snap,
            float min,
            float max,
            float curvePower = 1f,
            string snaps = null,
            string knobImagePath = "Knobs/Knob",
            string backgroundImagePath = "Knobs/Knob 1",
            string tooltip = null,
            bool integerValue = false)
        {
            GameObject root = new GameObject("Knob_" + label);
            root.transform.SetParent(parent, false);

            RectTransform rr = root.AddComponent<RectTransform>();
            float labelH = 16f;
            float valueH = 16f;
            float total = valueH + size + labelH + 6f;
            float width = size + 8f;
            rr.sizeDelta = new Vector2(width, total);

            LayoutElement le = root.AddComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            le.minHeight = total;
            le.preferredHeight = total;
            le.flexibleWidth = 0f;
            le.flexibleHeight = 0f;

            TorsavanRuntimeKnob knob = root.AddComponent<TorsavanRuntimeKnob>();
            knob.label = label;
            knob.tooltip = tooltip;
            knob.minValue = min;
            knob.maxValue = max;
            knob.snap = snap;
            // A power near zero or negative is replaced by 1; SafeCurve guards again at use time
            // because the field is public.
            knob.curvePower = curvePower <= 0.0001f ? 1f : curvePower;
            knob.snaps = snaps;
            knob.integerValue = integerValue;

            Text lab = TorsavanRuntimeUIAssets.MakeLabel(root.transform, "Label", label, 11, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            RectTransform lr = lab.rectTransform;
            lr.anchorMin = new Vector2(0f, 1f);
            lr.anchorMax = new Vector2(1f, 1f);
            lr.pivot = new Vector2(0.5f, 1f);
            lr.sizeDelta = new Vector2(0f, labelH);
            lr.anchoredPosition = Vector2.zero;
            knob.labelText = lab;

            GameObject dial = new GameObject("Dial");
            dial.transform.SetParent(root.transform, false);
            RectTransform dr = dial.AddComponent<RectTransform>();
            dr.anchorMin = new Vector2(0.5f, 1f);
            dr.anchorMax = new Vector2(0.5f, 1f);
            dr.pivot = new Vector2(0.5f, 1f);
            dr.sizeDelta = new Vector2(size, size);
            dr.anchoredPosition = new Vector2(0f, -labelH);

            // Transparent drag target
            Image dragTarget = dial.AddComponent<Image>();
            dragTarget.color = new Color(1f, 1f, 1f, 0f);
            dragTarget.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            dragTarget.raycastTarget = true;
            // A threshold of 0 lets the fully transparent image take raycasts over its whole
            // rectangle.
            dragTarget.alphaHitTestMinimumThreshold = 0f;
            // The dial rect is the one whose center MouseAngle measures angles around.
            knob.knobRect = dr;

            RawImage bg = TorsavanRuntimeUIAssets.MakeRaw(dial.transform, "Background", TorsavanRuntimeUIAssets.KnobBackgroundTexture(backgroundImagePath));
            RectTransform br = bg.rectTransform;
            br.anchorMin = new Vector2(0.5f, 0.5f);
            br.anchorMax = new Vector2(0.5f, 0.5f);
            br.pivot = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(size, size);
            br.anchoredPosition = Vector2.zero;
            // The background and pointer images don't take raycasts, so presses fall through to
            // the dial's drag target.
            bg.raycastTarget = false;
            knob.backgroundImage = bg;

            RawImage kp = TorsavanRuntimeUIAssets.MakeRaw(dial.transform, "Pointer", TorsavanRuntimeUIAssets.KnobTexture(knobImagePath));
            RectTransform kpr = kp.rectTransform;
            kpr.anchorMin = new Vector2(0.5f, 0.5f);
            kpr.anchorMax = new Vector2(0.5f, 0.5f);
            kpr.pivot = new Vector2(0.5f, 0.5f);
            float knobIconSize = size * 0.72f;
            kpr.sizeDelta = new Vector2(knobIconSize, knobIconSize); 
            kpr.anchoredPosition = Vector2.zero;
            kp.raycastTarget = false;
            knob.knobImage = kp;
            knob.pointerRect = kpr;

            GameObject valObj = new GameObject("Value");
            valObj.transform.SetParent(root.transform, false);
            RectTransform vr = valObj.AddComponent<RectTransform>();
            vr.anchorMin = new Vector2(0.5f, 0f);
            vr.anchorMax = new Vector2(0.5f, 0f);
            vr.pivot = new Vector2(0.5f, 0f);
            // The value box is at least 48 wide so small knobs can still show a few digits.
            vr.sizeDelta = new Vector2(Mathf.Max(48f, size * 0.72f), valueH);
            vr.anchoredPosition = Vector2.zero;

            Image vBack = valObj.AddComponent<Image>();
            vBack.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            vBack.color = new Color(0.06f, 0.06f, 0.07f, 0.92f);

            InputField field = valObj.AddComponent<InputField>();
            Text textComp = TorsavanRuntimeUIAssets.MakeLabel(valObj.transform, "Text", "0.00", 12, TorsavanRuntimeUIAssets.ValueRed, TextAnchor.MiddleCenter, FontStyle.Normal);
            RectTransform tr = textComp.rectTransform;
            // Stretch returns the rect, which is then inset 2 pixels on the left and right.
            TorsavanRuntimeUIAssets.Stretch(tr).offsetMin = new Vector2(2f, 0f);
            TorsavanRuntimeUIAssets.Stretch(tr).offsetMax = new Vector2(-2f, 0f);
            textComp.font = TorsavanRuntimeUIAssets.ValueFont;
            textComp.supportRichText = false;
            field.textComponent = textComp;
            // The content type limits what can be typed, to match the integer rounding done in
            // Sanitize.
            field.contentType = integerValue ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber;
            field.onEndEdit.AddListener(knob.OnValueFieldEndEdit);
            knob.valueField = field;
            knob.valueText = textComp;

            // A tooltip component is added only when tooltip text is given.
            if (!string.IsNullOrEmpty(tooltip))
            {
                TorsavanRuntimeTooltip tip = root.AddComponent<TorsavanRuntimeTooltip>();
                tip.text = tooltip;
            }

            return knob;
        }

        /// <summary>
        /// Refreshes the display right away but doesn't write back, so binding never changes the
        /// source value.
        /// </summary>
        public void Bind(Func<float> get, Action<float> set, Action changed = null, Action ended = null)
        {
            getter = get;
            setter = set;
            onChanged = changed;
            onEndEdit = ended;
            RefreshVisual(false);
        }

        /// <summary>
        /// With writeBack true, the sanitized (clamped, rounded) value is pushed back through the
        /// setter, which pulls an out-of-range source into range.
        /// </summary>
        public void RefreshVisual(bool writeBack = false)
        {
            if (getter == null) return;
            float actual = Sanitize(getter());
            ApplyVisual(actual);
            if (writeBack && setter != null)
                setter(actual);
        }

        /// <summary>
        /// Skipped while dragging or while the field is focused, so the source value doesn't
        /// overwrite what the user is doing.
        /// </summary>
        void LateUpdate()
        {
            if (_dragging || (valueField != null && valueField.isFocused))
                return;
            if (getter == null) return;
            ApplyVisual(Sanitize(getter()));
        }

        /// <summary>
        /// Seeds the curved position from the current value so that the drag picks up from where
        /// the pointer is drawn; with no getter it starts at minValue.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _dragging = true;
            CacheCanvas();
            float actual = Sanitize(getter != null ? getter() : minValue);
            float linear = InverseLerpSafe(minValue, maxValue, actual);
            _lastCurvedNorm = Mathf.Pow(linear, SafeCurve());
            _previousMouseAngle = MouseAngle(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;

            float mouseAngle = MouseAngle(eventData);
            // Atan2 angles grow counter-clockwise, so previous minus current is positive for
            // clockwise motion, which raises the value.
            float delta = _previousMouseAngle - mouseAngle;

            // Unwraps the jump across the ±180 seam: going from 170 to -175 gives 345, which
            // becomes -15, a small counter-clockwise step.
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;

            // For example, 30 degrees of clockwise motion adds 30 / 300 = 0.1, clamped to 0..1.
            float newCurved = Mathf.Clamp01(_lastCurvedNorm + (delta / VisualRange));
            
            // Invert curve to get actual normalized value
            float newLinear = Mathf.Pow(newCurved, 1f / SafeCurve());
            // With curvePower 2 on 0..100, a curved position of 0.25 gives linear 0.5 and a value
            // of 50.
            float actual = Mathf.Lerp(minValue, maxValue, newLinear);
            actual = ApplyCurvedSnap(actual);

            // Holding Shift replaces the value with the nearest snaps entry, compared in display
            // units and then converted back.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (!string.IsNullOrEmpty(snaps))
                {
                    float display = actualToDisplay != null ? actualToDisplay(actual) : actual;
                    display = GetClosestSnap(display, snaps);
                    actual = displayToActual != null ? displayToActual(display) : display;
                }
            }

            actual = Sanitize(actual);
            Commit(actual, false);
            // The unsnapped curved position is stored, so several small moves add up instead of
            // each being rounded back by snapping.
            _lastCurvedNorm = newCurved;
            _previousMouseAngle = mouseAngle;
        }

        /// <summary>
        /// Ends the drag and fires onEndEdit even when nothing moved; no value is committed here.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
            if (onEndEdit != null)
                onEndEdit();
        }

        /// <summary>
        /// Tries the invariant culture first and then the current one. "1,5" fails under invariant
        /// parsing because thousands separators aren't allowed, but it becomes 1.5 under a
        /// comma-decimal culture. Text that can't be parsed leaves the source alone and restores
        /// the shown value.
        /// </summary>
        private void OnValueFieldEndEdit(string text)
        {
            if (_suppressField) return;
            float parsed;
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                float actual = displayToActual != null ? displayToActual(parsed) : parsed;
                actual = Sanitize(actual);
                if (snap > 0.0001f)
                    actual = ApplyCurvedSnap(actual);
                // Sanitized again because the snap's Lerp can return a fractional value that
                // integer knobs must round.
                actual = Sanitize(actual);
                Commit(actual, true);
            }
            else
            {
                RefreshVisual(false);
            }
        }

        /// <summary>
        /// Order is setter, then display, then onChanged, then onEndEdit only when ended is true;
        /// drags pass false so they don't end the edit.
        /// </summary>
        private void Commit(float value, bool ended)
        {
            if (setter != null)
                setter(value);
            ApplyVisual(value);
            if (onChanged != null)
                onChanged();
            if (ended && onEndEdit != null)
                onEndEdit();
        }

        /// <summary>
        /// On 0..100 with power 1, a value of 25 gives linear 0.25 and an angle of -150 + 0.25 ×
        /// 300 = -75. Non-integer text uses "0.##", so 12.345 shows as "12.35". While the field is
        /// focused neither branch runs and its text is left as typed.
        /// </summary>
        private void ApplyVisual(float value)
        {
            float linear = InverseLerpSafe(minValue, maxValue, value);
            float curved = Mathf.Pow(linear, SafeCurve());
            float angle = Mathf.Lerp(MinVisualAngle, MaxVisualAngle, curved);

            if (pointerRect != null)
            {
                pointerRect.localEulerAngles = new Vector3(0f, 0f, -angle);
            }

            float display = actualToDisplay != null ? actualToDisplay(value) : value;
            string text = integerValue ? Mathf.RoundToInt(display).ToString(CultureInfo.InvariantCulture) : display.ToString("0.##", CultureInfo.InvariantCulture);
            if (valueField != null && !valueField.isFocused)
            {
                _suppressField = true;
                valueField.text = text;
                _suppressField = false;
            }
            else if (valueText != null && (valueField == null || !valueField.isFocused))
            {
                valueText.text = text;
            }
        }

        /// <summary>
        /// Returns degrees in -180..180 around the dial center, with 0 pointing right and 90
        /// pointing up.
        /// </summary>
        private float MouseAngle(PointerEventData eventData)
        {
            Camera cam = _uiCam;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(knobRect, eventData.position, cam, out local);
            // The dial's pivot is its top middle, so local points are shifted by the rect center
            // to measure around the middle of the dial.
            local -= knobRect.rect.center;
            return Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The canvas is looked up once, but the camera is read again on each press in case the
        /// render mode changed.
        /// </summary>
        private void CacheCanvas()
        {
            if (_rootCanvas == null)
                _rootCanvas = GetComponentInParent<Canvas>();
                
            _uiCam = null;
            if (_rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                _uiCam = _rootCanvas.worldCamera;
        }

        private float SafeCurve()
        {
            if (curvePower <= 0.0001f || float.IsNaN(curvePower) || float.IsInfinity(curvePower))
                return 1f;
            return curvePower;
        }

        /// <summary>
        /// NaN or infinity becomes the midpoint, for example 5 on 0..10. Clamping is skipped when
        /// min equals max, and integer knobs are rounded last.
        /// </summary>
        private float Sanitize(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                value = (minValue + maxValue) * 0.5f;
            if (minValue != maxValue)
                value = Mathf.Clamp(value, minValue, maxValue);
            if (integerValue)
                value = Mathf.Round(value);
            return value;
        }

        /// <summary>
        /// Equal bounds return 0.5, so a zero-width range puts the dial at its middle instead of
        /// dividing by zero.
        /// </summary>
        private static float InverseLerpSafe(float a, float b, float v)
        {
            if (Mathf.Approximately(a, b))
                return 0.5f;
            float t = Mathf.InverseLerp(a, b, v);
            t = Mathf.Clamp01(t);
            if (float.IsNaN(t) || float.IsInfinity(t))
                return 0.5f;
            return t;
        }

        /// <summary>
        /// Steps are even in dial position, not in value. On 0..100 with snap 10 and power 2, a
        /// value of 60 gives norm 0.6 and curved 0.36, which rounds to 0.4 and maps back to
        /// sqrt(0.4) × 100 ≈ 63.2.
        /// </summary>
        private float ApplyCurvedSnap(float value)
        {
            if (snap <= 0.0001f || Mathf.Approximately(minValue, maxValue))
                return value;

            // Snapping is evaluated in the original curved visual space.
            float range = maxValue - minValue;
            if (range <= 0.0001f) return value;
            
            float norm = InverseLerpSafe(minValue, maxValue, value);
            float curved = Mathf.Pow(norm, SafeCurve());
            
            float normSnap = snap / range;
            if (normSnap <= 0.00001f) return value;
            
            float snappedCurved = Mathf.Clamp01(Mathf.Round(curved / normSnap) * normSnap);
            
            // Evaluate back to linear actual value
            float snappedLinear = Mathf.Pow(snappedCurved, 1f / SafeCurve());
            return Mathf.Lerp(minValue, maxValue, snappedLinear);
        }

        /// <summary>
        /// Entries that can't be parsed are skipped, and a ties keep the earlier entry. If no entry
        /// parses, the value comes back unchanged; with "0, 50, 100", a value of 60 gives 50.
        /// </summary>
        private static float GetClosestSnap(float value, string snapsStr)
        {
            string[] parts = snapsStr.Split(',');
            float best = value;
            float bestDist = float.MaxValue;
            foreach (string p in parts)
            {
                float s;
                if (float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                {
                    float dist = Mathf.Abs(s - value);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = s;
                    }
                }
            }
            return best;
        }
    }

    /// <summary>
    /// A click flips the bound bool, and the state image swaps between the on and off textures.
    /// </summary>
    public class TorsavanRuntimeToggle : MonoBehaviour, IPointerClickHandler
    {
        public string label;
        public bool showValue;
        public Func<bool> getter;
        public Action<bool> setter;
        public Action onChanged;
        public RawImage backgroundImage;
        public RawImage stateImage;
        public Text labelText;
        public Text valueText;

        private Texture2D _onTex;
        private Texture2D _offTex;

        /// <summary>
        /// Height comes from the on texture's aspect, floored at 0.25. With size 40 and a 64×32 on
        /// texture the aspect is 2, so the widget is 20 tall and the root is 16 + 20 + 0 + 4 = 40.
        /// </summary>
        public static TorsavanRuntimeToggle Create(
            Transform parent,
            string label,
            float size,
            string onImage = "Toggles/OnSmall",
            string offImage = "Toggles/OffSmall",
            string backgroundImage = "Toggles/Bg",
            bool showValue = false)
        {
            GameObject root = new GameObject("Toggle_" + label);
            root.transform.SetParent(parent, false);
            RectTransform rr = root.AddComponent<RectTransform>();

            Texture2D onTex = TorsavanRuntimeUIAssets.ToggleOnTexture(onImage);
            Texture2D offTex = TorsavanRuntimeUIAssets.ToggleOffTexture(offImage);
            float aspect = 1f;
            // The aspect stays 1 when there is no on texture or it is only 1 pixel tall.
            if (onTex != null && onTex.height > 1)
                aspect = (float)onTex.width / (float)onTex.height;

            float labelH = 16f;
            float valueH = showValue ? 16f : 0f;
            float widgetH = size / Mathf.Max(0.25f, aspect);
            float total = labelH + widgetH + valueH + 4f;
            float width = size + 8f;
            rr.sizeDelta = new Vector2(width, total);

            LayoutElement le = root.AddComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            le.minHeight = total;
            le.preferredHeight = total;

            TorsavanRuntimeToggle toggle = root.AddComponent<TorsavanRuntimeToggle>();
            toggle.label = label;
            toggle.showValue = showValue;
            toggle._onTex = onTex;
            toggle._offTex = offTex;

            Text lab = TorsavanRuntimeUIAssets.MakeLabel(root.transform, "Label", label, 11, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            RectTransform lr = lab.rectTransform;
            lr.anchorMin = new Vector2(0f, 1f);
            lr.anchorMax = new Vector2(1f, 1f);
            lr.pivot = new Vector2(0.5f, 1f);
            lr.sizeDelta = new Vector2(0f, labelH);
            lr.anchoredPosition = Vector2.zero;
            toggle.labelText = lab;

            GameObject hit = new GameObject("Hit");
            hit.transform.SetParent(root.transform, false);
            RectTransform hr = hit.AddComponent<RectTransform>();
            hr.anchorMin = new Vector2(0.5f, 1f);
            hr.anchorMax = new Vector2(0.5f, 1f);
            hr.pivot = new Vector2(0.5f, 1f);
            hr.sizeDelta = new Vector2(size, widgetH);
            hr.anchoredPosition = new Vector2(0f, -labelH);

            Image hitImage = hit.AddComponent<Image>();
            hitImage.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            hitImage.color = new Color(1f, 1f, 1f, 0f);
            hitImage.raycastTarget = true;
            hitImage.alphaHitTestMinimumThreshold = 0f;

            // The background is optional and is left out when its texture doesn't load.
            Texture2D bgTex = TorsavanRuntimeUIAssets.ToggleBackgroundTexture(backgroundImage);
            if (bgTex != null)
            {
                RawImage bg = TorsavanRuntimeUIAssets.MakeRaw(hit.transform, "Background", bgTex);
                TorsavanRuntimeUIAssets.Stretch(bg.rectTransform);
                toggle.backgroundImage = bg;
            }

            // Shows the off texture until Bind or LateUpdate applies the real state.
            RawImage state = TorsavanRuntimeUIAssets.MakeRaw(hit.transform, "State", offTex);
            TorsavanRuntimeUIAssets.Stretch(state.rectTransform);
            toggle.stateImage = state;

            if (showValue)
            {
                Text val = TorsavanRuntimeUIAssets.MakeLabel(root.transform, "Value", "OFF", 11, TorsavanRuntimeUIAssets.ValueRed, TextAnchor.MiddleCenter, FontStyle.Normal);
                val.font = TorsavanRuntimeUIAssets.ValueFont;
                RectTransform vr = val.rectTransform;
                vr.anchorMin = new Vector2(0f, 0f);
                vr.anchorMax = new Vector2(1f, 0f);
                vr.pivot = new Vector2(0.5f, 0f);
                vr.sizeDelta = new Vector2(0f, valueH);
                vr.anchoredPosition = Vector2.zero;
                toggle.valueText = val;
            }

            return toggle;
        }

        /// <summary>
        /// A null getter shows the off state.
        /// </summary>
        public void Bind(Func<bool> get, Action<bool> set, Action changed = null)
        {
            getter = get;
            setter = set;
            onChanged = changed;
            ApplyVisual(get != null && get());
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // With no getter every click sets true; otherwise the click sets the opposite of the
            // current value.
            bool on = getter == null || !getter();
            if (setter != null)
                setter(on);
            ApplyVisual(on);
            if (onChanged != null)
                onChanged();
        }

        /// <summary>
        /// Re-reads the getter every frame so that outside changes show up.
        /// </summary>
        void LateUpdate()
        {
            if (getter == null) return;
            ApplyVisual(getter());
        }

        private void ApplyVisual(bool on)
        {
            if (stateImage != null)
                stateImage.texture = on ? _onTex : _offTex;
            if (valueText != null)
                valueText.text = on ? "ON" : "OFF";
        }
    }
}
