/*
 * Builds runtime uGUI widgets in code: a shared tooltip panel, a window drag handle, and editor
 * rows that show and edit an enum index, a bool, a float or a scene object. Each row factory
 * builds a GameObject hierarchy under the given parent, adds the row component and returns it, and
 * the caller then calls Bind with getter and setter delegates. Every row re-reads its getter in
 * LateUpdate, so the display follows changes made elsewhere, and sends user edits out through the
 * setter. The bool and float rows raise a _suppress flag while they write to their own control, so
 * those writes are not passed to the setter. Tooltips show nothing until Ensure has created the
 * single static host, and later Ensure calls reuse that host.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaVo
{
    /// <summary>
    /// Shows a tooltip while the pointer is over this element. All instances share the one static
    /// Host, so nothing appears until TorsavanRuntimeTooltipHost.Ensure has run.
    /// </summary>
    public class TorsavanRuntimeTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Null or empty text means entering this element shows nothing.
        /// </summary>
        public string text;
        /// <summary>
        /// Set only by Ensure, and shared by every tooltip instance.
        /// </summary>
        public static TorsavanRuntimeTooltipHost Host;

        /// <summary>
        /// Places the shared panel at the pointer's screen position, or does nothing when no host
        /// exists or the text is empty.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Host != null && !string.IsNullOrEmpty(text))
                Host.Show(text, eventData.position);
        }

        /// <summary>
        /// Hides the shared panel whichever element showed it.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (Host != null) Host.Hide();
        }
    }

    public class TorsavanRuntimeTooltipHost : MonoBehaviour
    {
        public RectTransform panel;
        public Text label;
        public Canvas canvas;

        /// <summary>
        /// Returns the existing host when there is one, in which case the canvas argument is
        /// ignored. Otherwise it builds a 280 by 48 dark, slightly transparent panel with a
        /// wrapping label, hides it and registers it as the static host.
        /// </summary>
        public static TorsavanRuntimeTooltipHost Ensure(Canvas canvas)
        {
            if (TorsavanRuntimeTooltip.Host != null) return TorsavanRuntimeTooltip.Host;
            var root = new GameObject("Tooltip");
            root.transform.SetParent(canvas.transform, false);
            var rt = root.AddComponent<RectTransform>();
            // A top-left pivot makes anchoredPosition place the panel's top-left corner, so the
            // panel hangs down and to the right of the point.
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(280, 48);
            var img = root.AddComponent<Image>();
            img.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            img.color = new Color(0.05f, 0.05f, 0.07f, 0.94f);
            var l = TorsavanRuntimeUIAssets.MakeLabel(root.transform, "Label", "", 12, Color.white, TextAnchor.UpperLeft);
            // Both calls stretch the same label rect, giving it an 8 px inset on the left and
            // right and a 6 px inset on the top and bottom.
            TorsavanRuntimeUIAssets.Stretch(l.rectTransform).offsetMin = new Vector2(8, 6);
            TorsavanRuntimeUIAssets.Stretch(l.rectTransform).offsetMax = new Vector2(-8, -6);
            l.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text that is too long spills below the fixed 48 px height instead of being cut off.
            l.verticalOverflow = VerticalWrapMode.Overflow;
            var host = root.AddComponent<TorsavanRuntimeTooltipHost>();
            host.panel = rt;
            host.label = l;
            host.canvas = canvas;
            // The panel starts hidden and only Show activates it.
            root.SetActive(false);
            TorsavanRuntimeTooltip.Host = host;
            return host;
        }

        /// <summary>
        /// Sets the text, shows the panel and moves it to the last sibling so it draws above the
        /// canvas's other children. It then converts the screen point into the canvas's local
        /// space, with a null camera as for a screen-space overlay canvas.
        /// </summary>
        public void Show(string msg, Vector2 screenPos)
        {
            label.text = msg;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenPos, null, out local);
            // Offsets the panel from the pointer: a local point of (100, 50) puts the panel's
            // top-left corner at (116, 42).
            panel.anchoredPosition = local + new Vector2(16, -8);
        }

        public void Hide() => gameObject.SetActive(false);
    }

    /// <summary>
    /// Moves window so that the point grabbed at drag start stays under the pointer. The pointer is
    /// measured in the window's parent space because anchoredPosition is expressed there, so
    /// window.parent must be a RectTransform.
    /// </summary>
    public class TorsavanRuntimeWindowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform window;
        /// <summary>
        /// The window position minus the pointer position at drag start, both in parent-local
        /// units.
        /// </summary>
        Vector2 _offset;

        public void OnBeginDrag(PointerEventData eventData)
        {
            Vector2 wLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(window.parent as RectTransform, eventData.position, eventData.pressEventCamera, out wLocal);
            // For a window at (200, 100) grabbed at (230, 90) the offset is (-30, 10), so a later
            // pointer at (260, 120) moves the window to (230, 130).
            _offset = window.anchoredPosition - wLocal;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 wLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(window.parent as RectTransform, eventData.position, eventData.pressEventCamera, out wLocal);
            window.anchoredPosition = wLocal + _offset;
        }
    }

    /// <summary>
    /// Enum control: label left, value chip, and &lt; &gt; buttons that cycle through the options.
    /// </summary>
    public class TorsavanRuntimeEnumDropdown : MonoBehaviour
    {
        public UnityEngine.UI.Dropdown dropdown;
        public Text labelText;
        public Text valueLabel;
        /// <summary>
        /// Receives the newly chosen index. The row keeps no index of its own and relies on this
        /// setter changing what getter returns.
        /// </summary>
        public Action<int> onChanged;
        /// <summary>
        /// Supplies the current index. Without a getter the index is treated as 0.
        /// </summary>
        public Func<int> getter;

        bool _suppress;
        /// <summary>
        /// Defaults to an empty array, so Cycle and Refresh return early until options are set.
        /// </summary>
        public string[] options = System.Array.Empty<string>();

        /// <summary>
        /// Forwards to CreateStepper unchanged.
        /// </summary>
        public static TorsavanRuntimeEnumDropdown Create(Transform parent, string label, string[] options, Color accent)
        {
            return CreateStepper(parent, label, options, accent);
        }

        public static TorsavanRuntimeEnumDropdown CreateStepper(Transform parent, string label, string[] options, Color accent)
        {
            // Null options become an empty array, so the row shows an empty value and its buttons
            // do nothing.
            if (options == null) options = Array.Empty<string>();
            var row = new GameObject("Enum_" + label);
            row.transform.SetParent(parent, false);
            // A 28 px row whose LayoutElement keeps that height in a layout group and lets it take
            // the full width.
            row.AddComponent<RectTransform>().sizeDelta = new Vector2(0, 28);
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 28;
            le.preferredHeight = 28;
            le.flexibleWidth = 1;

            var lbl = TorsavanRuntimeUIAssets.MakeLabel(row.transform, "Label", label, 12, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleLeft);
            var lblRT = lbl.rectTransform;
            // Horizontal split: label at 0 to 38%, value chip at 38 to 84%, the < button at 84 to
            // 92% and the > button at 92 to 100%.
            lblRT.anchorMin = new Vector2(0, 0); lblRT.anchorMax = new Vector2(0.38f, 1);
            lblRT.offsetMin = new Vector2(8, 0); lblRT.offsetMax = Vector2.zero;

            // Shows the first option until Bind or the first LateUpdate reads the real index.
            var valTxt = TorsavanRuntimeUIAssets.MakeLabel(row.transform, "Value", options.Length > 0 ? options[0] : "", 12, Color.white, TextAnchor.MiddleLeft);
            var vRT = valTxt.rectTransform;
            vRT.anchorMin = new Vector2(0.38f, 0.1f); vRT.anchorMax = new Vector2(0.84f, 0.9f);
            vRT.offsetMin = new Vector2(6, 0); vRT.offsetMax = Vector2.zero;

            var valChip = valTxt.gameObject.AddComponent<Image>();
            valChip.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            // Tints the chip mostly by the accent's red channel. For example, accent (1, 0, 0)
            // gives the chip color (0.37, 0.08, 0.08).
            valChip.color = new Color(accent.r * 0.25f + 0.12f, accent.g * 0.05f + 0.08f, accent.b * 0.05f + 0.08f, 1f);
            valTxt.transform.SetAsLastSibling();

            var comp = row.AddComponent<TorsavanRuntimeEnumDropdown>();
            comp.labelText = lbl;
            comp.valueLabel = valTxt;
            comp.options = options;

            // The button callbacks capture comp, so the component must exist before the buttons
            // are built.
            CreateMini(row.transform, "<", new Vector2(0.84f, 0.1f), new Vector2(0.92f, 0.9f), () => comp.Cycle(-1));
            CreateMini(row.transform, ">", new Vector2(0.92f, 0.1f), new Vector2(1f, 0.9f), () => comp.Cycle(1));
            return comp;
        }

        /// <summary>
        /// Refreshes right away so the value is correct before the next LateUpdate.
        /// </summary>
        public void Bind(Func<int> get, Action<int> set)
        {
            getter = get; onChanged = set; Refresh();
        }

        private void LateUpdate() => Refresh();

        /// <summary>
        /// Steps the index and wraps around. With 3 options, index 0 and dir -1 give (0 - 1 + 3) %
        /// 3 = 2, and index 2 with dir +1 gives 0. Adding the length keeps the left operand
        /// non-negative, which matters because C# % keeps the sign of the left operand.
        /// </summary>
        private void Cycle(int dir)
        {
            if (options == null || options.Length == 0) return;
            int current = getter != null ? getter() : 0;
            current = (current + dir + options.Length) % options.Length;
            onChanged?.Invoke(current);
            Refresh();
        }

        private void Refresh()
        {
            if (options == null || options.Length == 0 || valueLabel == null) return;
            int idx = getter != null ? getter() : 0;
            // Clamps out-of-range indices for display: 7 with 3 options shows options[2], and -1
            // shows options[0].
            idx = Mathf.Clamp(idx, 0, options.Length - 1);
            valueLabel.text = options[idx];
        }

        /// <summary>
        /// Builds a dark button across the given anchor range with a 2 px horizontal inset and a
        /// centered caption, and runs click when the button is pressed.
        /// </summary>
        private static void CreateMini(Transform parent, string caption, Vector2 aMin, Vector2 aMax, Action click)
        {
            var b = new GameObject("Btn_" + caption);
            b.transform.SetParent(parent, false);
            var rt = b.AddComponent<RectTransform>();
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            rt.offsetMin = new Vector2(2, 0); rt.offsetMax = new Vector2(-2, 0);
            var img = b.AddComponent<Image>();
            img.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            img.color = new Color(0.22f, 0.22f, 0.26f, 1f);
            var btn = b.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => click());
            var t = TorsavanRuntimeUIAssets.MakeLabel(b.transform, "T", caption, 12, Color.white, TextAnchor.MiddleCenter);
            TorsavanRuntimeUIAssets.Stretch(t.rectTransform);
        }
    }

    /// <summary>
    /// Bool toggle row styled with a dark box, red check mark, and a label.
    /// </summary>
    public class TorsavanRuntimeBoolRow : MonoBehaviour
    {
        public Toggle toggle;
        public Func<bool> getter;
        public Action<bool> setter;
        /// <summary>
        /// Set only while Bind or LateUpdate writes toggle.isOn, so the value-changed listener
        /// skips the setter during those writes.
        /// </summary>
        bool _suppress;

        public static TorsavanRuntimeBoolRow Create(Transform parent, string label)
        {
            var row = new GameObject("Bool_" + label);
            row.transform.SetParent(parent, false);
            row.AddComponent<RectTransform>().sizeDelta = new Vector2(0, 26);
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 26;
            le.preferredHeight = 26;
            le.flexibleWidth = 1;

            var togObj = new GameObject("Toggle");
            togObj.transform.SetParent(row.transform, false);
            var tRT = togObj.AddComponent<RectTransform>();
            tRT.anchorMin = new Vector2(0, 0); tRT.anchorMax = new Vector2(1, 1);
            tRT.offsetMin = new Vector2(8, 2); tRT.offsetMax = new Vector2(-8, -2);

            var bg = togObj.AddComponent<Image>();
            bg.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            // Zero alpha leaves the full-row background invisible while the whole row still
            // receives clicks.
            bg.color = new Color(0.16f, 0.16f, 0.18f, 0f);

            var tog = togObj.AddComponent<Toggle>();

            var box = new GameObject("Check");
            box.transform.SetParent(togObj.transform, false);
            var boxRT = box.AddComponent<RectTransform>();
            // The 16 px box is pinned to the left edge and centered vertically.
            boxRT.anchorMin = new Vector2(0, 0.5f); boxRT.anchorMax = new Vector2(0, 0.5f); boxRT.pivot = new Vector2(0, 0.5f);
            boxRT.sizeDelta = new Vector2(16, 16); boxRT.anchoredPosition = Vector2.zero;
            var boxImg = box.AddComponent<Image>();
            boxImg.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            boxImg.color = new Color(0.18f, 0.18f, 0.2f, 1f);

            var mark = new GameObject("Mark");
            mark.transform.SetParent(box.transform, false);
            var checkImg = mark.AddComponent<Image>();
            checkImg.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            checkImg.color = new Color(0.85f, 0.18f, 0.14f, 1f);
            // A 3 px inset on every side leaves a 10 px red square inside the box.
            TorsavanRuntimeUIAssets.Stretch(checkImg.rectTransform).offsetMin = new Vector2(3, 3);
            TorsavanRuntimeUIAssets.Stretch(checkImg.rectTransform).offsetMax = new Vector2(-3, -3);

            // The Toggle shows or hides this mark according to isOn, and the box is what reacts to
            // hover and press.
            tog.graphic = checkImg;
            tog.targetGraphic = boxImg;

            var lbl = TorsavanRuntimeUIAssets.MakeLabel(togObj.transform, "Label", label, 13, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleLeft);
            var lRT = lbl.rectTransform;
            lRT.anchorMin = new Vector2(0, 0); lRT.anchorMax = new Vector2(1, 1);
            // The label starts 24 px in so it clears the 16 px box.
            lRT.offsetMin = new Vector2(24, 0); lRT.offsetMax = Vector2.zero;

            var row2 = row.AddComponent<TorsavanRuntimeBoolRow>();
            row2.toggle = tog;
            // Only user clicks reach the setter, because changes made while _suppress is set are
            // ignored.
            tog.onValueChanged.AddListener(v =>
            {
                if (row2._suppress) return;
                row2.setter?.Invoke(v);
            });
            return row2;
        }

        /// <summary>
        /// Stores the delegates and copies the getter's value into the toggle without calling the
        /// setter.
        /// </summary>
        public void Bind(Func<bool> get, Action<bool> set)
        {
            getter = get; setter = set;
            _suppress = true;
            if (toggle != null && get != null) toggle.isOn = get();
            _suppress = false;
        }

        private void LateUpdate()
        {
            if (getter == null || toggle == null) return;
            bool v = getter();
            // Writes isOn only when it differs from the getter, and under _suppress, so syncing
            // never echoes back into the setter.
            if (toggle.isOn != v) { _suppress = true; toggle.isOn = v; _suppress = false; }
        }
    }

    /// <summary>Float text field with a label, red digits on a dark field.</summary>
    public class TorsavanRuntimeFloatField : MonoBehaviour
    {
        public InputField field;
        public Func<float> getter;
        public Action<float> setter;
        bool _suppress;

        public static TorsavanRuntimeFloatField Create(Transform parent, string label)
        {
            var row = new GameObject("Float_" + label);
            row.transform.SetParent(parent, false);
            row.AddComponent<RectTransform>().sizeDelta = new Vector2(0, 28);
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 28;
            le.preferredHeight = 28;
            le.flexibleWidth = 1;

            var lbl = TorsavanRuntimeUIAssets.MakeLabel(row.transform, "Label", label, 12, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleLeft);
            var lRT = lbl.rectTransform;
            lRT.anchorMin = new Vector2(0, 0); lRT.anchorMax = new Vector2(0.55f, 1);
            lRT.offsetMin = new Vector2(8, 0); lRT.offsetMax = new Vector2(-4, 0);

            var fieldObj = new GameObject("Field");
            fieldObj.transform.SetParent(row.transform, false);
            var fRT = fieldObj.AddComponent<RectTransform>();
            fRT.anchorMin = new Vector2(0.55f, 0.1f); fRT.anchorMax = new Vector2(0.98f, 0.9f);
            fRT.offsetMin = Vector2.zero; fRT.offsetMax = Vector2.zero;
            var bg = fieldObj.AddComponent<Image>();
            bg.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            bg.color = new Color(0.08f, 0.08f, 0.09f, 1f);

            var inputField = fieldObj.AddComponent<InputField>();
            var t = TorsavanRuntimeUIAssets.MakeLabel(fieldObj.transform, "Text", "0", 13, TorsavanRuntimeUIAssets.ValueRed, TextAnchor.MiddleCenter);
            t.font = TorsavanRuntimeUIAssets.ValueFont;
            TorsavanRuntimeUIAssets.Stretch(t.rectTransform);
            inputField.textComponent = t;
            // DecimalNumber limits typed characters to those of a decimal number.
            inputField.contentType = InputField.ContentType.DecimalNumber;

            var comp = row.AddComponent<TorsavanRuntimeFloatField>();
            comp.field = inputField;
            // Commits only when editing ends. Text that does not parse is dropped, and the next
            // refresh restores the bound value.
            inputField.onEndEdit.AddListener(s =>
            {
                if (comp._suppress) return;
                if (float.TryParse(s, out float v)) comp.setter?.Invoke(v);
            });
            return comp;
        }

        public void Bind(Func<float> get, Action<float> set)
        {
            getter = get; setter = set; Refresh();
        }

        private void LateUpdate()
        {
            // Skips refreshing while the field has focus, so the getter does not overwrite text
            // being typed.
            if (field != null && field.isFocused) return;
            Refresh();
        }

        private void Refresh()
        {
            if (getter == null || field == null) return;
            // Keeps at most three decimals and drops trailing zeros: 1.5 gives "1.5", 2.0 gives
            // "2" and 0.12345 gives "0.123".
            string s = getter().ToString("0.###");
            // Writes only when the text differs, and with _suppress raised.
            if (field.text != s) { _suppress = true; field.text = s; _suppress = false; }
        }
    }

    /// <summary>
    /// Scene object field: readout with the current value and &lt; &gt; buttons that cycle
    /// through a provided list, including an empty (None) entry.
    /// </summary>
    public class TorsavanRuntimeObjectCycle<T> : MonoBehaviour where T : UnityEngine.Object
    {
        public Text valueLabel;
        public Func<T> getter;
        public Action<T> setter;
        /// <summary>
        /// Called on every Cycle, so the list may change between clicks.
        /// </summary>
        public Func<T[]> listProvider;

        public static TorsavanRuntimeObjectCycle<T> Create(Transform parent, string label)
        {
            var row = new GameObject("Obj_" + label);
            row.transform.SetParent(parent, false);
            row.AddComponent<RectTransform>().sizeDelta = new Vector2(0, 28);
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 28;
            le.preferredHeight = 28;
            le.flexibleWidth = 1;

            var lbl = TorsavanRuntimeUIAssets.MakeLabel(row.transform, "Label", label, 12, TorsavanRuntimeUIAssets.LabelColor, TextAnchor.MiddleLeft);
            var lRT = lbl.rectTransform;
            lRT.anchorMin = new Vector2(0, 0); lRT.anchorMax = new Vector2(0.42f, 1);
            lRT.offsetMin = new Vector2(8, 0); lRT.offsetMax = Vector2.zero;

            var valTxt = TorsavanRuntimeUIAssets.MakeLabel(row.transform, "Value", "(None)", 12, new Color(0.75f, 0.82f, 0.95f), TextAnchor.MiddleLeft);
            var vRT = valTxt.rectTransform;
            vRT.anchorMin = new Vector2(0.42f, 0f); vRT.anchorMax = new Vector2(0.86f, 1);
            vRT.offsetMin = Vector2.zero; vRT.offsetMax = Vector2.zero;

            var comp = row.AddComponent<TorsavanRuntimeObjectCycle<T>>();
            comp.valueLabel = valTxt;

            CreateMiniButton(row.transform, "<", new Vector2(0.86f, 0.15f), new Vector2(0.92f, 0.85f), () => comp.Cycle(-1));
            CreateMiniButton(row.transform, ">", new Vector2(0.92f, 0.15f), new Vector2(0.98f, 0.85f), () => comp.Cycle(1));
            return comp;
        }

        public void Bind(Func<T> get, Action<T> set, Func<T[]> list)
        {
            getter = get; setter = set; listProvider = list;
            Refresh();
        }

        private void LateUpdate() => Refresh();

        /// <summary>
        /// Steps through the list positions with -1 standing for None. For the list [A, B, C], None
        /// with +1 gives A, C with +1 gives None, and None with -1 gives C. A current value not
        /// found in the list counts as None, and a duplicate entry matches at its first position.
        /// </summary>
        private void Cycle(int dir)
        {
            T[] list = listProvider != null ? listProvider() : Array.Empty<T>();
            T current = getter != null ? getter() : null;
            int idx = -1;
            for (int i = 0; i < list.Length; i++) if (list[i] == current) { idx = i; break; }
            idx += dir;
            if (idx < -1) idx = list.Length - 1;
            if (idx >= list.Length) idx = -1;
            // Passes null to the setter when the None position is chosen.
            setter?.Invoke(idx >= 0 ? list[idx] : null);
            Refresh();
        }

        private void Refresh()
        {
            T current = getter != null ? getter() : null;
            // Shows the object's name, or "(None)" when there is no object.
            if (valueLabel != null) valueLabel.text = current != null ? current.name : "(None)";
        }

        /// <summary>
        /// Same as the enum row's button builder but with a 1 px inset.
        /// </summary>
        private static void CreateMiniButton(Transform parent, string caption, Vector2 aMin, Vector2 aMax, Action click)
        {
            var b = new GameObject("Btn_" + caption);
            b.transform.SetParent(parent, false);
            var rt = b.AddComponent<RectTransform>();
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            rt.offsetMin = new Vector2(1f, 0); rt.offsetMax = new Vector2(-1f, 0);
            var img = b.AddComponent<Image>();
            img.sprite = TorsavanRuntimeUIAssets.WhiteSprite;
            img.color = new Color(0.22f, 0.22f, 0.26f, 1f);
            var btn = b.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => click());
            var t = TorsavanRuntimeUIAssets.MakeLabel(b.transform, "T", caption, 12, Color.white, TextAnchor.MiddleCenter);
            TorsavanRuntimeUIAssets.Stretch(t.rectTransform);
        }
    }
}
