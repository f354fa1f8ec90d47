using System;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Thread-safe progress state for long-running blocking jobs.
///
/// Call <see cref="Begin"/> at job start, <see cref="SetStage"/> as phases complete,
/// <see cref="SetLive"/> from worker threads, and <see cref="End"/> when done.
/// A generation counter increments with every job so a renderer can safely
/// reset its smoothed display when a new job begins.
/// </summary>
public static class CWProgressModel
{
    /// <summary>
    /// All state is guarded by gate, because Snapshot, SetLive and the other setters may be called
    /// from different threads.
    /// </summary>
    static readonly object gate = new object();
    /// <summary>
    /// A monotonic clock, so wall-clock changes do not distort elapsed time.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static bool active;
    static int generation;
    static double runStart, stageStart, pausedTotal, stagePausedTotal, pauseStart;
    static int pauseDepth;
    static string title = "", context = "", detail = "", pauseReason = "";
    static string[] labels = new string[0];
    static double[] expected = new double[0];
    static double[] actual = new double[0];
    static bool guess;
    static int current = -1;
    static double live = -1;
    static bool cancelable, cancelRequested;
    static uint accent = 0xC9E62Eu;
    /// <summary>
    /// Highest fraction shown so far. Snapshot only ever raises it until Begin resets it, so the
    /// bar never moves backwards.
    /// </summary>
    static double shownFraction;

    static double Now() { return clock.Elapsed.TotalSeconds; }

    /// <summary>Begin progress. generation increments so UI can reset smoothing.</summary>
    public static void Begin(string jobTitle, string jobContext, string[] stageLabels, double[] expectedSeconds, bool isGuess)
    {
        lock (gate)
        {
            // Missing expected times default to 1 s, and each is floored at 0.05 s so later
            // divisions stay bounded. An estimate of 0 becomes 0.05.
            int n = stageLabels != null ? stageLabels.Length : 0;
            labels = new string[n];
            expected = new double[n];
            actual = new double[n];
            for (int i = 0; i < n; i++)
            {
                labels[i] = stageLabels[i] ?? "";
                double e = expectedSeconds != null && i < expectedSeconds.Length ? expectedSeconds[i] : 1.0;
                expected[i] = Math.Max(0.05, e);
                actual[i] = -1;
            }
            title = jobTitle ?? "";
            context = jobContext ?? "";
            detail = "";
            pauseReason = "";
            current = -1;
            stageStart = runStart = Now();
            pausedTotal = 0;
            stagePausedTotal = 0;
            pauseDepth = 0;
            live = -1;
            guess = isGuess;
            cancelable = false;
            cancelRequested = false;
            shownFraction = 0;
            // generation changes with every Begin, so a renderer can tell a new job from the same
            // one.
            generation++;
            active = true;
        }
    }

    public static void SetStage(int index)
    {
        lock (gate)
        {
            // Stages only move forward. An out-of-range index or a repeated or earlier index is
            // ignored.
            if (!active || index < 0 || index >= labels.Length || index <= current)
                return;
            double now = Now();
            CloseCurrentStage(now);
            current = index;
            stageStart = now;
            stagePausedTotal = 0;
            // If paused across a stage change, the pause so far is booked to the run total now and
            // restarted. That way stagePausedTotal for the new stage counts only its own pause
            // time.
            if (pauseDepth > 0)
            {
                pausedTotal += now - pauseStart;
                pauseStart = now;
            }
            live = -1;
            detail = "";
        }
    }

    public static void End()
    {
        lock (gate)
        {
            if (!active)
                return;
            CloseCurrentStage(Now());
            active = false;
            pauseDepth = 0;
            cancelable = false;
        }
    }

    /// <summary>
    /// Records the current stage's wall time minus its pauses, including a pause still open. Caller
    /// must hold gate.
    /// </summary>
    static void CloseCurrentStage(double now)
    {
        if (current < 0 || current >= actual.Length)
            return;
        double stillPaused = pauseDepth > 0 ? now - pauseStart : 0;
        actual[current] = Math.Max(0, now - stageStart - stagePausedTotal - stillPaused);
    }

    public static double GetActual(int index)
    {
        lock (gate) return index >= 0 && index < actual.Length ? actual[index] : -1;
    }

    /// <summary>
    /// Report worker-thread progress as a fraction 0..1 within the CURRENT stage.
    /// Pass -1 to clear the reading (the renderer then falls back to its time curve).
    /// Safe from any thread.
    /// </summary>
    public static void SetLive(double fraction01)
    {
        lock (gate)
        {
            if (fraction01 < 0)
            {
                live = -1;
                return;
            }
            // Fractions are capped at 1. Any negative value clears the reading.
            live = Math.Min(1.0, fraction01);
        }
    }

    public static void SetDetail(string text) { lock (gate) detail = text ?? ""; }
    public static void SetContext(string text) { lock (gate) context = text ?? ""; }
    public static void SetCancelable(bool on)
    {
        lock (gate)
        {
            cancelable = on;
            if (!on) cancelRequested = false;
        }
    }
    public static void SetAccent(uint colorRef)
    {
        lock (gate) accent = colorRef;
    }

    public static void RequestCancel()
    {
        lock (gate)
        {
            if (active && cancelable)
                cancelRequested = true;
        }
    }

    /// <summary>
    /// Returns true once per request, and also turns off cancel until SetCancelable is called
    /// again.
    /// </summary>
    public static bool ConsumeCancel()
    {
        lock (gate)
        {
            if (!cancelRequested)
                return false;
            cancelRequested = false;
            cancelable = false;
            return true;
        }
    }

    /// <summary>
    /// Pauses nest. Only the outermost Pause starts timing, and only the matching last Resume books
    /// the gap. The latest reason wins.
    /// </summary>
    public static void Pause(string reason)
    {
        lock (gate)
        {
            if (!active)
                return;
            if (pauseDepth == 0)
                pauseStart = Now();
            pauseDepth++;
            pauseReason = reason ?? "";
        }
    }

    public static void Resume()
    {
        lock (gate)
        {
            if (!active || pauseDepth == 0)
                return;
            pauseDepth--;
            if (pauseDepth > 0)
                return;
            double gap = Now() - pauseStart;
            pausedTotal += gap;
            stagePausedTotal += gap;
            pauseReason = "";
        }
    }

    public static bool IsActive() { lock (gate) return active; }

    public static bool IsPaused() { lock (gate) return active && pauseDepth > 0; }

    public struct View
    {
        public bool active;
        public bool paused;
        public int generation;
        public string title, context, stageText, detail;
        public double fraction;
        public double elapsed;
        public double remaining;
        public bool overrun;
        public bool guess;
        public bool cancelable;
        public bool cancelRequested;
        public string elapsedText;
        public string etaText;
        public uint accentColorRef;
    }

    /// <summary>Compute a wall-smoothed fraction and ETA from the blended expectation.</summary>
    public static View Snapshot()
    {
        lock (gate)
        {
            View v = new View();
            v.active = active;
            v.paused = active && pauseDepth > 0;
            v.generation = generation;
            v.title = title;
            v.context = context;
            v.detail = detail;
            v.cancelable = cancelable;
            v.cancelRequested = cancelRequested;
            v.guess = guess;
            v.accentColorRef = accent;
            int n = labels.Length;
            // When inactive or with no stages, the last shown fraction is kept and the text is
            // blank.
            if (!active || n == 0)
            {
                v.stageText = "";
                v.elapsedText = "";
                v.etaText = "";
                v.remaining = -1;
                v.fraction = shownFraction;
                return v;
            }

            double now = Now();
            double stillPaused = pauseDepth > 0 ? now - pauseStart : 0;
            v.elapsed = Math.Max(0, now - runStart - pausedTotal - stillPaused);

            double all = 0;
            for (int i = 0; i < n; i++) all += expected[i];

            int cur = current < 0 ? 0 : current;

            // --- CALIBRATE: how is THIS machine running vs the shipped estimates?
            // We measure the wall-vs-estimate ratio on FINISHED stages and apply
            // it to the current and later ones. Clamped so one freak stage can't
            // misjudge the rest.
            double expDone = 0, actDone = 0, expAhead = 0;
            for (int i = 0; i < cur; i++)
            {
                expAhead += expected[i];
                if (actual[i] >= 0) { expDone += expected[i]; actDone += actual[i]; }
            }
            double factor = 1.0;
            // Calibration starts only after more than 0.5 s of estimated finished work. It is
            // limited to 0.33 to 3 times the estimate, so one ratio of 10 counts as 3.
            if (expDone > 0.5) factor = Clamp(actDone / expDone, 0.33, 3.0);

            double expCur = expected[cur];
            double curWall = current < 0 ? 0 : Math.Max(0, now - stageStart - stagePausedTotal - stillPaused);
            double sub;
            if (live >= 0) sub = live;
            else sub = TimeCurve(curWall / Math.Max(0.05, expCur * factor));

            // Monotonic display fraction.
            double raw = all > 0 ? (expAhead + sub * expCur) / all : 0;
            if (raw > shownFraction) shownFraction = Math.Min(1.0, raw);
            v.fraction = shownFraction;

            // OVERRUN: still here past the expected time. Show it plainly rather
            // than letting the estimate silently slide under the user.
            bool overrun = false;

            // REMAINING in the current stage:
            //   1. worker-reported fraction large enough -> its actual pace extrapolated
            //   2. else, any worker-reported fraction    -> calibrated estimate times
            //      the part still left
            //   3. else                                  -> the calibrated estimate less
            //      wall already spent here (floored at 0, flagged overrun well past it)
            double remainInCur;
            // Pace is extrapolated only past 8% and 0.5 s of wall time, so tiny early readings
            // cannot give huge estimates. Example: 2 s at 0.25 gives 6 s remaining.
            bool haveMeasured = live > 0.08 && curWall > 0.5;
            if (haveMeasured)
                remainInCur = curWall * (1.0 - live) / live;
            else if (live >= 0)
                remainInCur = Math.Max(0, expCur * factor * (1.0 - live));
            else
            {
                remainInCur = expCur * factor - curWall;
                // Overrun needs more than 10% of the estimate plus 1 s beyond it. Example: a 10 s
                // estimate flags overrun after 12 s.
                if (remainInCur < -0.1 * expCur * factor - 1.0) overrun = true;
                if (remainInCur < 0) remainInCur = 0;
            }
            double remainLater = 0;
            for (int i = cur + 1; i < n; i++) remainLater += expected[i];
            // Later stages are scaled by the same calibration factor as the current one.
            v.remaining = remainInCur + remainLater * factor;
            v.overrun = overrun;

            v.stageText = "Step " + (cur + 1) + " of " + n + ": " + labels[cur];
            v.elapsedText = Duration(v.elapsed) + " elapsed";
            // Text priority: pause reason, then overrun, then under 1 s, then the rounded
            // estimate.
            if (v.paused)
                v.etaText = string.IsNullOrEmpty(pauseReason) ? "Paused" : pauseReason;
            else if (overrun)
                v.etaText = "taking longer than usual";
            else if (v.remaining < 1)
                v.etaText = "almost done";
            else
                v.etaText = "about " + Duration(v.remaining) + " left" + (guess ? " (first run, rough guess)" : "");
            return v;
        }
    }

    /// <summary>
    /// Maps elapsed time relative to the calibrated estimate to a stage fraction.
    /// Linear up to 0.8; past that the bar creeps from 0.8 toward an asymptote
    /// of 0.98, never reaching 1, because the stage isn't truly done at the
    /// estimate. The last stretch is paced by worker-reported fractions.
    /// </summary>
    static double TimeCurve(double x)
    {
        if (x <= 0) return 0;
        if (x <= 0.8) return x;
        // At x = 0.8 both branches give 0.8, so the curve is continuous. At x = 1.4 it gives about
        // 0.91.
        return 0.8 + 0.18 * (1.0 - Math.Exp(-(x - 0.8) / 0.6));
    }

    static double Clamp(double v, double lo, double hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }

    /// <summary>
    /// Rounds to whole seconds and treats negatives as 0. 59.6 shows as "1 min 00 s" and 3725 as "1
    /// h 02 min".
    /// </summary>
    public static string Duration(double s)
    {
        if (s < 0) s = 0;
        int t = (int)Math.Round(s);
        if (t < 60) return t + " s";
        if (t < 3600) return (t / 60) + " min " + (t % 60).ToString("00") + " s";
        return (t / 3600) + " h " + ((t % 3600) / 60).ToString("00") + " min";
    }
}
