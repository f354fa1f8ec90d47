/*
 * Works out which paint channels a generate run will write, turns that choice into a readable
 * sentence, and builds the dock that starts a run and reports its progress. Every channel check
 * needs both the engine's PBR display flag and the mask's chip for that channel. Height also needs
 * the stroke's height to sit at least 0.0005 away from 0.5. Build creates the dock once and leaves
 * it idle. During a run, repeated ShowRunning calls swap the button for the progress row and
 * update it, MarkCancelling locks the cancel button, and ShowIdle restores the button and
 * description. Build has to come before the first ShowRunning, since that call uses the button,
 * run row and cancel button directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using JalnoNor.FactoryWindow;

namespace JalnoNor.FactoryWindow
{
    /// <summary>
    /// A null engine or null mask reads as off instead of throwing, so every Want check and Plan
    /// accept nulls.
    /// </summary>
    public static class FactoryChannels
    {
        public static bool PbrOn(PaintEngine pe)
        {
            return pe != null && pe.useSmpPbrDisplay;
        }

        public static bool Chip(ChannelWriteMask mask, PaintChannel ch)
        {
            return mask != null && mask.IsWriting(ch);
        }

        /// <summary>
        /// Height is stored centred on 0.5, so 0.5 means no change: 0.75 gives +0.25, 0.2 gives
        /// -0.3, and a null plain gives 0.
        /// </summary>
        public static float HeightAmount(PlainStrokeChannels plain)
        {
            return plain != null ? plain.height - 0.5f : 0f;
        }

        public static bool WantNormal(PaintEngine pe, ChannelWriteMask mask)
        {
            return PbrOn(pe) && Chip(mask, PaintChannel.Normal);
        }

        public static bool WantHeight(PaintEngine pe, ChannelWriteMask mask, PlainStrokeChannels plain)
        {
            // An offset under 0.0005 either way counts as no height; for example 0.5004 gives
            // 0.0004 and is skipped, which Plan reports as the chip being at +0.00.
            return PbrOn(pe) && Chip(mask, PaintChannel.Height) && Math.Abs(HeightAmount(plain)) >= 0.0005f;
        }

        public static bool WantChannel(PaintEngine pe, ChannelWriteMask mask, PaintChannel ch)
        {
            return PbrOn(pe) && Chip(mask, ch);
        }

        /// <summary>
        /// Color is always in the result, and one " + Name" is appended for each channel the caller
        /// allows that is also wanted. A channel that is allowed but not wanted adds one reason to
        /// why, when why is given. Example: PBR on, Norm chip lit, Rough chip dark, with canNormal
        /// and canRough set, gives "Color + Normal" and the reason "Rough: the Rough chip is dark".
        /// </summary>
        public static string Plan(PaintEngine pe, ChannelWriteMask mask, PlainStrokeChannels plain,
                                  bool canNormal, bool canHeight, bool canRough, bool canMetal, List<string> why)
        {
            bool pbr = PbrOn(pe);
            string got = "Color";
            if (canNormal)
            {
                if (WantNormal(pe, mask)) got += " + Normal";
                else if (why != null) why.Add(!pbr ? "Normal: PBR is off" : "Normal: the Norm chip is dark");
            }
            if (canHeight)
            {
                if (WantHeight(pe, mask, plain)) got += " + Height";
                else if (why != null) why.Add(!pbr ? "Height: PBR is off"
                    : !Chip(mask, PaintChannel.Height) ? "Height: the Height chip is dark"
                    : "Height: the Height chip is at +0.00");
            }
            if (canRough)
            {
                if (WantChannel(pe, mask, PaintChannel.Rough)) got += " + Rough";
                else if (why != null) why.Add(!pbr ? "Rough: PBR is off" : "Rough: the Rough chip is dark");
            }
            if (canMetal)
            {
                if (WantChannel(pe, mask, PaintChannel.Metallic)) got += " + Metal";
                else if (why != null) why.Add(!pbr ? "Metal: PBR is off" : "Metal: the Metal chip is dark");
            }
            return got;
        }

        /// <summary>
        /// Example: ("Painted", "Base", "Color + Normal", 2, "it flows") gives: Painted into the
        /// "Base" layer: Color + Normal. It flows down 2 Hair Brush lines. Zero lines gives
        /// "straight down", and one line uses the singular.
        /// </summary>
        public static string Sentence(string verbNoun, string layerName, string plan, int hairLines, string follows)
        {
            string then = hairLines == 0 ? follows + " straight down (no Hair Brush lines)"
                : follows + " down " + hairLines + (hairLines == 1 ? " Hair Brush line" : " Hair Brush lines");
            return verbNoun + " into the \"" + layerName + "\" layer: " + plan + ". " + Capital(then) + ".";
        }

        public static string Capital(string s)
        {
            // Null or empty strings come back unchanged; otherwise only the first character is
            // upper-cased with the invariant culture.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
    public class FactoryGenerateDock : MonoBehaviour
    {
        public static readonly Color DockFill = new Color(0.078f, 0.09f, 0.114f);
        public UIThemeController theme;
        public string buttonLabel = "Generate On Model";
        public float slotHeight = 36f;
        /// <summary>
        /// A time-left estimate appears only once this fraction is done and etaMinSeconds have
        /// passed; until then the readout shows elapsed time.
        /// </summary>
        public float etaMinFraction = 0.03f;
        public float etaMinSeconds = 0.5f;

        public bool running;
        public bool cancelling;
        public float progress;   /* 0-1, what the readout shows */
        public float secondsLeft = -1f;  /* negative until it's earned */
        public float elapsedSeconds;
        public string description = "";
        public string stage = "";
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

        public VisualElement root;
        public Label statusLabel;
        public Label infoLabel;
        public VisualElement slot;
        public Button generateButton;
        public VisualElement runRow;
        public VisualElement bar;
        public VisualElement fill;
        public Label readout;
        public Button cancelButton;
        /// <summary>
        /// Set by Build and called from the button click handlers; a null callback makes its click
        /// do nothing.
        /// </summary>
        System.Action onGenerate, onCancel;

        public VisualElement Build(UIThemeController th, string label, System.Action generate, System.Action cancel)
        {
            theme = th;
            if (!string.IsNullOrEmpty(label)) buttonLabel = label;
            onGenerate = generate;
            onCancel = cancel;

            root = new VisualElement();
            root.name = "factory-generate-dock";
            root.style.flexShrink = 0;
            root.style.flexDirection = FlexDirection.Column;
            root.style.backgroundColor = DockFill;
            root.style.borderTopWidth = 1;
            root.style.borderTopColor = TfWidgets.LineStrong;
            root.style.paddingLeft = 14;
            root.style.paddingRight = 22;
            root.style.paddingTop = 8;
            root.style.paddingBottom = 12;

            /* result of the last run - empty until there is one */
            statusLabel = new Label("");
            statusLabel.style.color = TfWidgets.TextDim;
            statusLabel.style.fontSize = 11;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            statusLabel.style.minHeight = 14;
            root.Add(statusLabel);

            infoLabel = new Label("");
            infoLabel.style.color = TfWidgets.TextMid;
            infoLabel.style.fontSize = 11;
            infoLabel.style.whiteSpace = WhiteSpace.Normal;
            infoLabel.style.marginTop = 3;
            infoLabel.style.minHeight = 14;
            root.Add(infoLabel);

            slot = new VisualElement();
            slot.style.flexDirection = FlexDirection.Row;
            slot.style.alignItems = Align.Center;
            slot.style.height = slotHeight;
            slot.style.marginTop = 6;
            root.Add(slot);

            // The handler checks running itself, so this button cannot start a second run while
            // one is in progress.
            generateButton = new Button(() => { if (!running && onGenerate != null) onGenerate(); });
            generateButton.text = buttonLabel;
            generateButton.AddToClassList("tbtn");
            generateButton.AddToClassList("btn-green");
            generateButton.style.flexGrow = 1;
            generateButton.style.height = slotHeight;
            generateButton.style.marginRight = 0;
            generateButton.style.marginLeft = 0;
            generateButton.style.marginTop = 0;
            generateButton.style.marginBottom = 0;
            generateButton.style.fontSize = 13;
            slot.Add(generateButton);

            runRow = new VisualElement();                   /* shown in the button's place while it runs */
            runRow.style.flexDirection = FlexDirection.Row;
            runRow.style.alignItems = Align.Center;
            runRow.style.flexGrow = 1;
            // Hidden at first; ShowRunning and ShowIdle toggle this row and the generate button so
            // that only one of them fills the slot.
            runRow.style.display = DisplayStyle.None;
            slot.Add(runRow);

            bar = new VisualElement();
            bar.AddToClassList("calib-bar");
            bar.style.flexGrow = 1;
            bar.style.height = 14;
            TfWidgets.Round(bar, 7);
            runRow.Add(bar);
            fill = new VisualElement();
            fill.AddToClassList("calib-bar-fill");
            bar.Add(fill);

            readout = new Label("");
            readout.style.color = TfWidgets.Text;
            readout.style.fontSize = 12;
            readout.style.marginLeft = 10;
            readout.style.minWidth = 118;
            readout.style.unityTextAlign = TextAnchor.MiddleLeft;
            runRow.Add(readout);

            cancelButton = TfWidgets.Button("Cancel", () => { if (onCancel != null) onCancel(); }, theme);
            cancelButton.style.flexGrow = 0;
            cancelButton.style.width = 84;
            cancelButton.style.height = 28;
            cancelButton.style.marginTop = 0;
            cancelButton.style.marginRight = 0;
            cancelButton.tooltip = "Stop generating. Parts already finished keep what they got; the part in progress is thrown away.";
            runRow.Add(cancelButton);

            SetFraction(0f);
            ShowIdle();
            return root;
        }

        public void SetTooltip(string tip)
        {
            if (generateButton != null) generateButton.tooltip = tip;
        }

        public void SetDescription(string text)
        {
            description = text ?? "";
            // While running, the info label shows the stage instead, so a new description is only
            // stored and appears at ShowIdle.
            if (!running && infoLabel != null) infoLabel.text = description;
        }

        public void Status(string msg)
        {
            // Null or empty messages keep the previous status, so this method never clears the
            // label.
            if (statusLabel != null && !string.IsNullOrEmpty(msg)) statusLabel.text = msg;
        }

        /* p is 0-1 - the whole run, not the bar under it */
        public void ShowRunning(float p, string what)
        {
            // The first call of a run switches the layout and restarts the clock, progress and
            // estimate; later calls skip this block.
            if (!running)
            {
                running = true;
                cancelling = false;
                clock.Reset();
                clock.Start();
                progress = 0f;
                secondsLeft = -1f;
                generateButton.style.display = DisplayStyle.None;
                runRow.style.display = DisplayStyle.Flex;
                cancelButton.SetEnabled(true);
                cancelButton.text = "Cancel";
            }

            // Progress never goes back within a run: 0.4 reported after 0.5 keeps 0.5.
            progress = Mathf.Max(progress, Mathf.Clamp01(p));
            elapsedSeconds = (float)clock.Elapsed.TotalSeconds;
            SetFraction(progress);

            /* nothing is shown until the run has been watched for a moment and a fraction of it done */
            if (progress >= etaMinFraction && elapsedSeconds >= etaMinSeconds)
            {
                // Elapsed time scaled by the remaining share: 20 s at 0.25 done gives 20 * 0.75 /
                // 0.25 = 60 s left.
                float eta = elapsedSeconds * (1f - progress) / progress;
                // A new estimate is taken when there is none yet, when it is lower, or when it is
                // above 1.25 times the shown value plus 1 s. Otherwise the shown value counts down
                // by the frame's unscaled time. Example: while 10 s is shown, 12 s is ignored
                // because the limit is 13.5 s, but 14 s replaces it.
                if (secondsLeft < 0f || eta < secondsLeft || eta > secondsLeft * 1.25f + 1f) secondsLeft = eta;
                else secondsLeft = Mathf.Max(0f, secondsLeft - Time.unscaledDeltaTime);
            }

            // After MarkCancelling, the cancelling message replaces the caller's stage text for
            // the rest of the run.
            stage = cancelling ? "Cancelling - waiting for the worker threads to finish their rows..."
                : (what ?? "");
            if (infoLabel != null) infoLabel.text = stage;

            if (readout != null)
            {
                // The percentage is floored, so 0.999 shows 99%.
                string pct = Mathf.FloorToInt(progress * 100f) + "%";
                readout.text = cancelling ? pct + "  stopping"
                    : secondsLeft < 0f ? pct + "  " + FormatSeconds(elapsedSeconds) + " in"
                    : pct + "  " + FormatSeconds(secondsLeft) + " left";
            }
        }

        /// <summary>
        /// Only flags the state and locks the cancel button; the running layout stays until the
        /// caller calls ShowIdle.
        /// </summary>
        public void MarkCancelling()
        {
            cancelling = true;
            if (cancelButton != null)
            {
                cancelButton.SetEnabled(false);
                cancelButton.text = "Stopping";
            }
        }

        /* the button comes back afterwards */
        public void ShowIdle()
        {
            // Clearing running here makes the next ShowRunning count as a new run.
            running = false;
            cancelling = false;
            clock.Stop();
            if (generateButton != null) generateButton.style.display = DisplayStyle.Flex;
            if (runRow != null) runRow.style.display = DisplayStyle.None;
            if (infoLabel != null) infoLabel.text = description;
        }

        void SetFraction(float f)
        {
            if (fill == null) return;
            // The width is a percentage of the bar, and the theme accent is reapplied on every
            // update.
            fill.style.width = Length.Percent(Mathf.Clamp01(f) * 100f);
            if (theme != null) fill.style.backgroundColor = theme.GetAccent();
        }

        public static string FormatSeconds(float s)
        {
            // Rounds up to whole seconds and treats negative input as 0: 4.1 gives "5 s", 59.2
            // gives "1 min 00 s" and 125 gives "2 min 05 s".
            int t = Mathf.CeilToInt(Mathf.Max(0f, s));
            return t < 60 ? t + " s" : (t / 60) + " min " + (t % 60).ToString("00") + " s";
        }
    }
}
