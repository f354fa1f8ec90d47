using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Slider accent colour refresher.
///
/// <para>Injects a fill element inside every Slider/SliderInt, coloured with the
/// theme's accent, and re-paints it on a periodic refresh tick.</para>
///
/// <para>The fill element is added to the existing tracker rather than wrapping
/// the whole slider, so the Slider's own layout (thumb position, value mapping,
/// pointer handling) is untouched.</para>
///
/// <para>One styler per document, since each document has its own tree.</para>
/// </summary>
public class SliderStyler : MonoBehaviour {

    public UIThemeController theme;
    public float refreshInterval = 0.5f;

    private UIDocument uiDocument;
    private readonly System.Collections.Generic.HashSet<Slider> styled = new System.Collections.Generic.HashSet<Slider>();
    private readonly System.Collections.Generic.HashSet<SliderInt> styledInt = new System.Collections.Generic.HashSet<SliderInt>();

    private const float ThumbWidth = 13f; // matches .slider-thumb width in USS

    public void Initialize(UIDocument uiDoc) {
        uiDocument = uiDoc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Refresh();
        var root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root != null) {
            // Example: 0.5 s gives a 500 ms repeat. Each tick styles sliders added since the
            // previous one.
            long intervalMs = (long)(refreshInterval * 1000);
            root.schedule.Execute(Refresh).Every(intervalMs);
        }
    }

    public void Refresh() {
        if (uiDocument == null) return;
        var root = uiDocument.rootVisualElement;
        if (root == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Each tick re-queries the whole tree, so cost grows with the number of sliders.
        root.Query<Slider>().ForEach(StyleSlider);
        root.Query<SliderInt>().ForEach(StyleSliderInt);

        // Drop styled markers for Sliders that are no longer attached to a panel.
        styled.RemoveWhere(s => s == null || s.panel == null);
        styledInt.RemoveWhere(s => s == null || s.panel == null);
    }

    private void StyleSlider(Slider slider) {
        if (slider == null) return;
        // The reference window's opacity slider stays plain.
        if (slider.ClassListContains("ref-window-opacity")) return;
        // Sliders that are part of a ScrollView's Scroller are left alone.
        if (slider.GetFirstAncestorOfType<Scroller>() != null) return;
        // Brush sliders keep a plain fill here; their colours come from USS.
        if (slider.ClassListContains("vp-brush-slider")) return;
        // A known slider only gets its width updated; callbacks are registered once, on injection.
        if (styled.Contains(slider)) {
            // Already injected - just update the fill width.
            UpdateFill(slider);
            return;
        }
        // No tracker yet: it is not marked styled, so the next tick tries again.
        if (!InjectFill(slider)) return;
        styled.Add(slider);
        slider.RegisterValueChangedCallback(_ => UpdateFill(slider));
        slider.RegisterCallback<GeometryChangedEvent>(_ => UpdateFill(slider));
        UpdateFill(slider);
    }

    private void StyleSliderInt(SliderInt slider) {
        if (slider == null) return;
        // Sliders that are part of a ScrollView's Scroller are left alone.
        if (slider.GetFirstAncestorOfType<Scroller>() != null) return;
        // Brush sliders keep their plain fill here - see StyleSlider above.
        if (slider.ClassListContains("vp-brush-slider")) return;
        if (styledInt.Contains(slider)) {
            UpdateFillInt(slider);
            return;
        }
        if (!InjectFill(slider)) return;
        styledInt.Add(slider);
        slider.RegisterValueChangedCallback(_ => UpdateFillInt(slider));
        slider.RegisterCallback<GeometryChangedEvent>(_ => UpdateFillInt(slider));
        UpdateFillInt(slider);
    }

    /// <summary>Injects an accent-coloured fill child into the Slider's existing BaseSlider tracker. Returns false if the tracker isn't present yet so the caller can retry on the next tick rather than silently leaving the slider unstyled.</summary>
    private bool InjectFill(VisualElement slider) {
        var tracker = slider.Q(null, "unity-base-slider__tracker");
        if (tracker == null) return false;
        // Avoid double-injection if for some reason this element already has one.
        var existing = slider.Q("slider-fill");
        if (existing == null) {
            existing = new VisualElement();
            existing.name = "slider-fill";
            // The fill ignores pointer events so the slider keeps handling drags.
            existing.pickingMode = PickingMode.Ignore;
            existing.AddToClassList("slider-fill");
            existing.AddToClassList("accent-bg");
            tracker.Add(existing);
        }
        // Colour is set on every injection, including for a reused fill.
        if (theme != null) {
            existing.style.backgroundColor = theme.GetAccent();
            var dragger = slider.Q(null, "unity-base-slider__dragger");
            if (dragger != null) theme.SetAccentBorder(dragger, true);
        }
        return true;
    }

    private void UpdateFillInt(SliderInt slider) {
        if (slider == null) return;
        float low = slider.lowValue, high = slider.highValue;
        // When high is not greater than low the fill is empty, which avoids dividing by zero;
        // values outside the range are clamped to 0..1.
        float t = high > low ? Mathf.Clamp01((slider.value - low) / (high - low)) : 0f;
        ApplyFill(slider, t);
    }

    private void UpdateFill(Slider slider) {
        if (slider == null) return;
        float low = slider.lowValue, high = slider.highValue;
        float t = high > low ? Mathf.Clamp01((slider.value - low) / (high - low)) : 0f;
        ApplyFill(slider, t);
    }

    private void ApplyFill(VisualElement slider, float t) {
        var fill = slider.Q("slider-fill");
        if (fill == null) return;
        var tracker = slider.Q(null, "unity-base-slider__tracker");
        float trackerWidth = tracker != null ? tracker.resolvedStyle.width : 0f;
        // A tracker no wider than the thumb gives no travel range, so percentage width is used as
        // well.
        if (float.IsNaN(trackerWidth) || trackerWidth <= ThumbWidth) {
            // Layout not resolved yet - fall back to a percentage-based width; layout
            // will catch up on the very next tick.
            fill.style.width = Length.Percent(t * 100f);
            return;
        }
        // Match the dragger center: thumb travels from ThumbWidth/2=6.5 to width-ThumbWidth/2.
        float center = 6.5f + t * (trackerWidth - ThumbWidth);
        fill.style.width = Mathf.Clamp(center, 0f, trackerWidth);
    }
}
