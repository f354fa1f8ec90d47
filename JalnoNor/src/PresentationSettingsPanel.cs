using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings panel section that drives Presentation Mode: a native segmented On/Off switch, plus size
/// and hold-duration sub-controls. Ensure Presentation Key Overlay is in the scene and
/// <see cref="PresentationSettingsPanel"/> on UISettingsPanel.
/// </summary>
public class PresentationSettingsPanel : MonoBehaviour
{
    [Tooltip("The on-screen keystroke display. Located automatically if not assigned.")]
    public PresentationKeyOverlay overlay;

    [Tooltip("Provides the current theme colours for the segmented On/Off switch. Located automatically if not assigned.")]
    public UIThemeController theme;

    [Tooltip("Whether presentation mode is currently on. Drives the On/Off switch and the overlay's visibility.")]
    public bool presentationOn;

    [Tooltip("Current overlay size (0 Small, 1 Medium, 2 Large). Drives the size segmented control and the overlay's scale. Default 1 (Medium).")]
    public int sizeIndex = 1;

    [Tooltip("How long the overlay holds a static combo on screen after the keystroke produces no hardware activity. Default 2 s. Values below 1 s are stored as exact seconds and shown as a frame count. Not used by the Held binding.")]
    public float holdSeconds = 2f;

    [Tooltip("Lower bound of the hold-duration range, in seconds. Default 0.05 s (about 3 frames at 60 fps).")]
    public float minHold = 0.05f;

    [Tooltip("Upper bound of the hold-duration range, in seconds. Default 10 s.")]
    public float maxHold = 10f;

    private Slider holdSlider;
    private Label holdValue;
    private SegmentedControl onSeg;
    private SegmentedControl sizeSeg;

    /// <summary>
    /// Binds the panel to its UI and restores the saved size, hold duration, and presentation state.
    /// </summary>
    /// <param name="doc">The settings panel's UIDocument.</param>
    /// <param name="keyOverlay">The presentation key overlay this panel drives.</param>
    public void Initialize(UIDocument doc, PresentationKeyOverlay keyOverlay)
    {
        overlay = keyOverlay;

        // The overlay is assigned before this guard, so SetPresentation, SetHold and SetSize still
        // reach it even when there is no document to bind.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Load persisted state.
        presentationOn = UserPreferences.GetPresentationMode(false);
        sizeIndex = UserPreferences.GetPresentationSize(1);

        // On/off switch.
        VisualElement onHost = root.Q("presentation-seg");
        if (onHost != null)
        {
            onSeg = new SegmentedControl(theme);
            onSeg.onChange = (v) => SetPresentation(v == "on");
            onHost.Add(onSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On"  },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, presentationOn ? "on" : "off"));
        }
        else
        {
            Debug.LogWarning("[PresentationSettingsPanel] #presentation-seg not found in the Settings sidebar.");
        }

        // Hold slider + value readout.
        holdSeconds = UserPreferences.GetPresentationHold(2f);
        holdSlider = root.Q<Slider>("presentation-hold-slider");
        holdValue = root.Q<Label>("presentation-hold-value");
        if (holdSlider != null)
        {
            // The slider works in normalized 0..1 positions rather than seconds; TToSeconds and
            // SecondsToT convert in both directions so the travel is log-spaced.
            holdSlider.lowValue = 0f;
            holdSlider.highValue = 1f;
            // Without notify, restoring the saved position does not fire the callback, which would
            // otherwise round-trip the value and save it again during startup.
            holdSlider.SetValueWithoutNotify(SecondsToT(holdSeconds));
            holdSlider.RegisterValueChangedCallback(evt => SetHold(TToSeconds(evt.newValue)));
        }
        UpdateHoldLabel();

        // Size segmented control.
        VisualElement sizeHost = root.Q("presentation-size-seg");
        if (sizeHost != null)
        {
            sizeSeg = new SegmentedControl(theme);
            // Any value other than "s" or "l" falls through to Medium, so an unknown option value
            // never produces an out-of-range size index.
            sizeSeg.onChange = (v) => SetSize(v == "s" ? 0 : (v == "l" ? 2 : 1));
            sizeHost.Add(sizeSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "s", label = "Small" },
                new SegmentedControl.Option { value = "m", label = "Medium" },
                new SegmentedControl.Option { value = "l", label = "Large" },
            }, sizeIndex == 0 ? "s" : (sizeIndex == 2 ? "l" : "m")));
        }
    }

    /// <summary>
    /// Turns presentation mode on or off, persisting the choice and showing or hiding the overlay.
    /// </summary>
    /// <param name="on">True to enable presentation mode.</param>
    public void SetPresentation(bool on)
    {
        presentationOn = on;
        UserPreferences.SavePresentationMode(on);
        if (overlay != null) overlay.SetEnabled(on);
    }

    /// <summary>
    /// Sets the hold duration in seconds, clamping it to the configured range. Values below 1 s also switch the readout to a frame count.
    /// </summary>
    public void SetHold(float seconds)
    {
        // The clamp keeps the stored and saved hold inside [minHold, maxHold] whatever the caller
        // passes, so the label and overlay never see a value outside the range.
        holdSeconds = Mathf.Clamp(seconds, minHold, maxHold);
        UserPreferences.SavePresentationHold(holdSeconds);
        if (overlay != null) overlay.SetHoldSeconds(holdSeconds);
        UpdateHoldLabel();
    }

    /// <summary>Maps a slider position t in [0,1] to seconds along the log-spaced range.</summary>
    public float TToSeconds(float t)
    {
        // Geometric interpolation: with the defaults, t = 0 gives 0.05 s, t = 1 gives 10 s, and t
        // = 0.5 gives 0.05 * sqrt(200), about 0.71 s, so half the slider covers sub-second holds.
        return minHold * Mathf.Pow(maxHold / minHold, Mathf.Clamp01(t));
    }

    /// <summary>Maps seconds back to a slider position t in [0,1] along the log-spaced range.</summary>
    public float SecondsToT(float seconds)
    {
        // Inverse of TToSeconds; the clamp keeps the log argument at 1 or more, so the result
        // stays in [0,1]. This assumes maxHold is greater than minHold, or the divisor is zero.
        return Mathf.Log(Mathf.Clamp(seconds, minHold, maxHold) / minHold) / Mathf.Log(maxHold / minHold);
    }

    /// <summary>
    /// Refreshes the hold readout. When the hold is under 1 s, the value is displayed as "S seconds (N frame(s))" using the primary display's refresh rate.
    /// </summary>
    private void UpdateHoldLabel()
    {
        if (holdValue == null) return;
        if (holdSeconds < 1f)
        {
            // Sub-second values read in stored seconds and are bound to the display frame rate.
            float hz = (float)Screen.currentResolution.refreshRateRatio.value;
            if (hz <= 1f) hz = 60f;                                     // fallback if the rate can't be read
            // At 60 Hz, 0.05 s rounds to 3 frames; the Max keeps a very short hold from reading as
            // 0 frames.
            int frames = Mathf.Max(1, Mathf.RoundToInt(holdSeconds * hz));
            holdValue.text = holdSeconds.ToString("0.00") + " s (" + frames + (frames == 1 ? " frame)" : " frames)");
        }
        else
        {
            holdValue.text = holdSeconds.ToString("0.0") + " s";
        }
    }

    /// <summary>
    /// Sets the overlay size (0 Small, 1 Medium, 2 Large), persisting it and passing it to the overlay.
    /// </summary>
    public void SetSize(int size)
    {
        sizeIndex = size;
        UserPreferences.SavePresentationSize(size);
        if (overlay != null) overlay.SetSize(size);
    }
}
