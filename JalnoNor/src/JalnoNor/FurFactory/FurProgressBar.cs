using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.TextureFactory;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// A small progress readout for Fur Factory's bake, drawn at the left end of the bottom footer bar:
    /// a framed track with an accent fill, a percentage and time-left readout, and a Stop button. Shown,
    /// reset and removed by FurFactoryManager while mask parts bake on it. The time-left reading is an
    /// honest estimate (elapsed x remaining at the reported mask rate) held back at the start until the
    /// bake has done part of a part, when the mask rate has stabilised.
    /// </summary>
    public class FurProgressBar : MonoBehaviour
    {
        /// <summary>
        /// The theme supplies the fill's accent colour; with none set the fill keeps its stylesheet
        /// colour.
        /// </summary>
        public UIThemeController theme;
        public float barWidth = 140;
        /// <summary>
        /// Share of the bake that must be done before a time-left figure appears.
        /// </summary>
        public float etaMinFraction = 0.03f;
        public float etaMinSeconds = 0.5f;

        public bool shown, compact;
        public float progress;       // the highest work fraction reported this bake
        /// <summary>The bake's time left in seconds; negative while the estimate is held back.</summary>
        public float secondsLeft = -1;
        public float elapsedSeconds; // the bake's wall clock

        public VisualElement root, bar, fill;
        public Label readout;
        public Button stopButton;

        private readonly Stopwatch clock = new Stopwatch();
        private Action onStop;

        /// <summary>
        /// Builds the element tree once; the caller adds the returned root to the footer. It starts
        /// hidden, with an empty fill.
        /// </summary>
        public VisualElement Build(UIThemeController themeController, Action stop)
        {
            theme = themeController;
            onStop = stop;

            root = new VisualElement();
            root.name = "furfactory-progress";
            root.style.flexDirection = FlexDirection.Row;
            root.style.alignItems = Align.Center;
            root.style.flexShrink = 0;
            root.style.marginLeft = 10;
            root.style.display = DisplayStyle.None;

            bar = new VisualElement();
            bar.AddToClassList("calib-bar");   // the Calibration factory's track frame
            bar.style.flexGrow = 0;
            bar.style.width = barWidth;
            root.Add(bar);

            fill = new VisualElement();
            fill.AddToClassList("calib-bar-fill");
            bar.Add(fill);

            readout = new Label("");
            readout.style.color = TfWidgets.TextMid;
            readout.style.fontSize = 11;
            readout.style.marginLeft = 8;
            readout.style.minWidth = 96;
            readout.style.unityTextAlign = TextAnchor.MiddleLeft;
            root.Add(readout);

            // The button calls onStop at click time, so the handler passed to Build is the one
            // invoked.
            stopButton = TfWidgets.Button("Stop", delegate
            {
                if (onStop != null) onStop();
            }, theme);
            stopButton.style.flexGrow = 0;
            stopButton.style.width = 52;
            stopButton.style.height = 20;
            stopButton.style.marginTop = 0;
            stopButton.style.marginRight = 0;
            stopButton.tooltip = "Stop growing fur. Parts already finished keep their fur.";
            root.Add(stopButton);

            SetFraction(0);
            return root;
        }

        /// <summary>
        /// Repeated calls with the same state do nothing, so the clock is not reset by a second
        /// Show(true). Showing restarts the clock and clears progress and the estimate; hiding
        /// stops the clock but keeps the last readings.
        /// </summary>
        public void Show(bool on)
        {
            if (on == shown) return;
            shown = on;
            if (root != null) root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on) { clock.Reset(); clock.Start(); progress = 0; secondsLeft = -1; SetFraction(0); }
            else clock.Stop();
            // Re-enables Stop on every show or hide, undoing any earlier MarkStopping.
            if (stopButton != null) stopButton.SetEnabled(true);
        }

        /// <summary>Fill the available width or park as a fixed track slot. The readout and the
        /// Stop button hide while compact.</summary>
        public void SetCompact(bool on)
        {
            // Does nothing before Build, since the styled elements do not exist yet.
            if (root == null || on == compact) return;
            compact = on;
            root.style.flexGrow = on ? 1 : 0;
            root.style.marginLeft = on ? 0 : 10;
            bar.style.flexGrow = on ? 1 : 0;
            // Compact lets the track stretch to fill the row; otherwise it returns to its fixed
            // barWidth slot.
            bar.style.width = on ? (StyleLength)StyleKeyword.Auto : (StyleLength)barWidth;
            readout.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            stopButton.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Disables Stop and shows "Stopping..."; SetProgress then leaves the readout alone until
        /// Show re-enables the button.
        /// </summary>
        public void MarkStopping()
        {
            if (stopButton != null) stopButton.SetEnabled(false);
            if (readout != null) readout.text = "Stopping...";
        }

        /// <summary>
        /// Ignored while hidden. Progress only rises, so a lower report never moves the fill back.
        /// Time left = elapsed x (1 - p) / p; for example, 20 s at 0.25 gives 60 s left.
        /// </summary>
        public void SetProgress(float p)
        {
            if (!shown) return;
            progress = Mathf.Max(progress, Mathf.Clamp01(p));
            elapsedSeconds = (float)clock.Elapsed.TotalSeconds;
            SetFraction(progress);
            // The readout holds back until the bake has done enough work for the rate to be steady.
            if (progress >= etaMinFraction && elapsedSeconds >= etaMinSeconds)
                secondsLeft = elapsedSeconds * (1f - progress) / progress;
            else secondsLeft = -1;
            // A disabled Stop button means a stop is pending, so the "Stopping..." text is kept.
            if (readout != null && (stopButton == null || stopButton.enabledSelf))
            {
                // Floors the percentage, so 99.9% reads 99% until the bake finishes.
                string pct = Mathf.FloorToInt(progress * 100f) + "%";
                readout.text = secondsLeft < 0 ? pct : pct + " - " + FormatSeconds(secondsLeft) + " left";
            }
        }

        private void SetFraction(float f)
        {
            if (fill == null) return;
            fill.style.width = Length.Percent(Mathf.Clamp01(f) * 100f);
            if (theme != null) fill.style.backgroundColor = theme.GetAccent();
        }

        /// <summary>
        /// Negative values become 0, and fractions round up, so 0.2 reads "1 s". For example, 125
        /// reads "2 min 05 s".
        /// </summary>
        public static string FormatSeconds(float s)
        {
            int sec = Mathf.CeilToInt(Mathf.Max(0f, s));
            if (sec < 60) return sec + " s";
            return (sec / 60) + " min " + (sec % 60).ToString("00") + " s";
        }
    }
}
