/*
 * Measures where per-frame time goes once a model is displayed, then logs one summary line. Update
 * drives three phases in turn. First, WaitForModel holds until the app has stayed in Viewing or
 * Painting for startDelay seconds. Second, Sample reads profiler recorders and frame timings into
 * an idle or a painting bucket, depending on whether the pointer is pressed. Third, the UI split
 * hides drawn top-level UI children one at a time, then the children of the costliest of those.
 * Report builds the sampled text and StartBisect begins the split; Finish appends the split
 * results, logs, releases the recorders and destroys the object.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Profiling;
using UnityEngine.UIElements;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;

/// One-shot measurement: where does time go per frame, idle and while painting.
///
/// Once a model is on screen, every script, UI and player-loop marker is sampled for a number of
/// idle frames and a number of painting frames, together with the engine's own frame timing.
/// Afterwards the UI tree is split: chunks of it are hidden in turn and the UI draw time each one
/// saves is measured. Everything is written to the log as one line.
///
/// Armed is set from outside, or the command line carries -mpupdatecost.
public class UpdateCostProbe : MonoBehaviour {
    /// <summary>
    /// Read by AutoCreate together with the -mpupdatecost command-line argument.
    /// </summary>
    public static bool Armed = false;
    public static UpdateCostProbe instance;

    /// <summary>
    /// Seconds the app must stay in Viewing or Painting without a break before the recorders start.
    /// </summary>
    public float startDelay = 3f;
    /// <summary>
    /// Target frame counts per bucket. Sampling reports once both are reached, or after
    /// giveUpSeconds if at least idleFrames idle frames are in.
    /// </summary>
    public int   idleFrames = 300;
    public int   paintFrames = 120;
    public float giveUpSeconds = 45f;
    /// <summary>
    /// How many entries each list in a bucket's report shows, taken from the highest average cost
    /// down.
    /// </summary>
    public int   topScripts = 15;
    public int   topUi = 6;
    public int   topLoop = 14;
    /// <summary>
    /// Counts of recorders by class, filled in StartRecorders and printed at the head of the
    /// report.
    /// </summary>
    public int   loopMarkers;
    public int   scriptMarkers;
    public int   uiMarkers;
    /// <summary>
    /// Frames stored per bucket. Each stops growing at its target while the other keeps filling.
    /// </summary>
    public int   idleSampled;
    public int   paintSampled;
    public string state = "waiting for a model";
    public string lastReport = "";

    /// <summary>
    /// Found on first use and cached; its state decides when sampling may start.
    /// </summary>
    AppManager appManager;
    bool       sampling;
    /// <summary>
    /// -1 means no model seen yet or the view was left; otherwise it holds the realtime at which
    /// viewing began.
    /// </summary>
    float      modelSeenAt = -1f;
    float      samplingSince = -1f;

    /// <summary>
    /// Parallel to recorders: entry i names and classifies recorder i, so all of these lists must
    /// keep the same length and order.
    /// </summary>
    readonly List<string>              names = new List<string>();
    readonly List<bool>                isUi  = new List<bool>();
    readonly List<bool>                isLoop = new List<bool>();

    // Nested timers: several of them run inside one another, so their numbers do not add.
    // What they add up to is the loop the game is running, so it is reported once, whole.
    static readonly string[] LoopPrefixes = { "Initialization.", "EarlyUpdate.", "FixedUpdate.", "PreUpdate.", "Update.", "PreLateUpdate.", "PostLateUpdate." };
    /// <summary>
    /// Exact marker names treated as loop markers; IsLoopName also accepts any name starting with
    /// one of LoopPrefixes.
    /// </summary>
    static readonly string[] LoopNames    = { "PlayerLoop", "BehaviourUpdate", "LateBehaviourUpdate", "CoroutinesDelayedCalls", "Gfx.WaitForPresentOnGfxThread", "WaitForTargetFPS", "RenderPipelineManager.DoRenderLoop_Internal()", "Inl_UniversalRenderPipeline.RenderSingleCameraInternal", "UniversalRenderPipeline.RenderSingleCamera", "Camera.Render", "Physics.Raycast", "GC.Collect", "GC.Alloc", "Canvas.SendWillRenderCanvases", "EditorLoop", "Profiler.CollectEditorStats" };
    readonly List<ProfilerRecorder>    recorders = new List<ProfilerRecorder>();

    // The machine's own clock for how long a frame takes: the recorders only see the script callback itself,
    // not the UI toolkit drawing, the frame buffer, or anything else the render thread does.
    ProfilerRecorder   mainThread;
    /// <summary>
    /// One-entry buffer reused for every GetLatestTimings call.
    /// </summary>
    readonly FrameTiming[] timing = new FrameTiming[1];
    readonly double[]  idleFt = new double[4];   // main cpu, waiting, render thread, gpu — accumulated over the idle runs
    readonly double[]  paintFt = new double[4];
    /// <summary>
    /// Sums, in nanoseconds, of the Main Thread recorder's last value for each stored frame.
    /// </summary>
    double             idleMainNs, paintMainNs;
    int                idleFtN, paintFtN;
    string             pendingReport = "";
    /// <summary>
    /// Frames seen while the application lacked focus; none of them enter either bucket.
    /// </summary>
    public  int        unfocusedSkipped;

    // UI-element bisect: after the script pass, re-run with chunks of the UI tree hidden and see what each one saves
    readonly List<int>                    uiCost = new List<int>();                 // recorder indices for UI drawing
    readonly List<VisualElement>          targets = new List<VisualElement>();
    readonly List<string>                 targetNames = new List<string>();
    readonly List<string>                 resultNames = new List<string>();
    readonly List<double>                 resultMs = new List<double>();
    /// <summary>
    /// -1 while the baseline is measured with nothing hidden; otherwise the index into targets of
    /// the element hidden now.
    /// </summary>
    int                                   targetIdx = -1;
    bool                                  bisecting;
    /// <summary>
    /// 1 while the root's top-level children are split, 2 while the children of the costliest of
    /// those are.
    /// </summary>
    int                                   bisectLevel;
    VisualElement                         hidden;
    /// <summary>
    /// The inline display style of the hidden element before it was set to None, put back by
    /// RestoreHidden.
    /// </summary>
    StyleEnum<DisplayStyle>               hiddenWas;
    int                                   frameInTarget;
    double                                accUi;
    int                                   accN;
    double                                baseUi;
    /// <summary>
    /// After each change, bisectSettle frames are dropped and then bisectFrames frames are
    /// averaged. Level 2 opens only elements saving at least bisectMinMs, and at most bisectDeeper
    /// of them.
    /// </summary>
    public int bisectFrames = 20;
    public int bisectSettle = 4;
    public int bisectDeeper = 2;
    public float bisectMinMs = 0.3f;

    /// <summary>
    /// Tries an exact match against LoopNames first, then a prefix match against LoopPrefixes, so a
    /// name such as Update.ScriptRunBehaviourUpdate matches through the Update. prefix.
    /// </summary>
    static bool IsLoopName(string n) {
        foreach (string l in LoopNames) if (n == l) return true;
        foreach (string l in LoopPrefixes) if (n.StartsWith(l)) return true;
        return false;
    }

    // -----------------------------------------------------------------

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate() {
        // Creates the probe only when Armed or the argument asks for it, and only in the editor or
        // a debug build; an existing instance blocks a second one.
        bool requested = Armed || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-mpupdatecost") >= 0;
        if (!requested) return;
        if (!Application.isEditor && !Debug.isDebugBuild) return;
        if (instance != null) return;
        GameObject go = new GameObject("UpdateCostProbe");
        // Survives scene loads, so a scene change does not cut the measurement short.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<UpdateCostProbe>();
    }

    /// <summary>
    /// bisecting is tested first because sampling stays true after Report; in any other order
    /// Sample would keep running during the UI split.
    /// </summary>
    public void Update() {
        if (bisecting) { BisectStep(); return; }
        if (!sampling) { WaitForModel(); return; }
        Sample();
    }

    void WaitForModel() {
        if (appManager == null) appManager = FindAnyObjectByType<AppManager>(FindObjectsInactive.Include);
        if (appManager == null) return;

        bool viewing = appManager.currentState == AppManager.AppState.Viewing
                    || appManager.currentState == AppManager.AppState.Painting;

        // Wait for a model to be on screen, then let it settle for a few seconds before sampling.
        if (!viewing) { modelSeenAt = -1f; return; }
        // Leaving Viewing or Painting resets this timer, so startDelay must pass in one unbroken
        // stretch.
        if (modelSeenAt < 0f) {
            modelSeenAt = Time.realtimeSinceStartup;
            state = "model in, waiting " + startDelay.ToString() + " s";
        }
        if (Time.realtimeSinceStartup - modelSeenAt < startDelay) return;

        StartRecorders();
    }

    /// <summary>
    /// Creates a recorder for each available marker that is a script callback, a UI marker or a
    /// loop marker, and skips all others.
    /// </summary>
    void StartRecorders() {
        List<ProfilerRecorderHandle> available = new List<ProfilerRecorderHandle>();
        ProfilerRecorderHandle.GetAvailable(available);

        for (int i = 0; i < available.Count; i++) {
            ProfilerRecorderDescription desc = ProfilerRecorderHandle.GetDescription(available[i]);
            string n = desc.Name;
            if (string.IsNullOrEmpty(n)) continue;

            // A script's own update, late update or GUI callback.
            bool frameLoop = n.EndsWith(".Update() [Invoke]") || n.EndsWith(".LateUpdate() [Invoke]") || n.EndsWith(".OnGUI() [Invoke]") || n.EndsWith(".Update()") || n.EndsWith(".LateUpdate()");

            // Classification is exclusive and ordered: script callback beats UI, and UI beats
            // loop. For example, UIDocument.Update() counts as a script callback because its
            // suffix is checked first.
            bool isUi    = !frameLoop && (n.StartsWith("UIElements") || n.StartsWith("UIR.") || n.StartsWith("UI.") || n.Contains("Panel.Update") || n.Contains("Layout.") || n.Contains("UpdateStyles") || n.Contains("UIDocument"));
            bool isLoop  = !frameLoop && !isUi && IsLoopName(n);
            if (!frameLoop && !isUi && !isLoop) continue;

            // A capacity of 1 keeps only the latest frame's sample, which is all LastValue needs.
            ProfilerRecorder r = new ProfilerRecorder(available[i], 1, ProfilerRecorderOptions.StartImmediately | ProfilerRecorderOptions.Default);
            recorders.Add(r);
            // Names are reported without the " [Invoke]" suffix.
            names.Add(n.Replace(" [Invoke]", ""));
            this.isUi.Add(isUi);
            this.isLoop.Add(isLoop);
            if (isUi) uiMarkers++; else if (isLoop) loopMarkers++; else scriptMarkers++;
        }
        // Total main-thread time per frame, printed next to the per-marker sums, which can
        // overlap.
        mainThread = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread", 1);

        // Per-recorder sums in nanoseconds, and counts of frames in which each marker had a
        // positive value. These are sized here because the recorder count is now known.
        idleNs  = new double[recorders.Count];
        paintNs = new double[recorders.Count];
        idleRuns  = new int[recorders.Count];
        paintRuns = new int[recorders.Count];

        sampling = true;
        // Start time for both the 0.1 s warm-up in Sample and the giveUpSeconds limit.
        samplingSince = Time.realtimeSinceStartup;
        state = "sampling (" + scriptMarkers.ToString() + " scripts, " + uiMarkers.ToString() + " UI markers)";
    }

    double[] idleNs, paintNs;
    int[]    idleRuns, paintRuns;

    void Sample() {
        // Skips the first 0.1 s so the newly started recorders have a frame behind them before
        // LastValue is read.
        if (Time.realtimeSinceStartup - samplingSince < 0.1f) return;

        // A frame rendered while this window is not in front is not idle work; it is counted and skipped.
        if (!Application.isFocused) { unfocusedSkipped++; return; }

        // A frame counts as painting only while a pointer device exists and is pressed; every
        // other frame goes to the idle bucket.
        bool painting = PointerInput.HasDevice() && PointerInput.IsPressed();
        double[] into = painting ? paintNs : idleNs;
        int[]    runs = painting ? paintRuns : idleRuns;

        // Stores data only while the chosen bucket is below its target, but the completion check
        // below still runs on every focused frame.
        if (painting ? paintSampled < paintFrames : idleSampled < idleFrames) {
            for (int i = 0; i < recorders.Count; i++) {
                long v = recorders[i].LastValue;
                // Zero means the marker did not run this frame. It adds nothing and is not counted
                // as a run, which is why some markers end with fewer runs than frames.
                if (v > 0) { into[i] += v; runs[i]++; }
            }
            FrameTimingManager.CaptureFrameTimings();
            // Timings are stored only when the manager returns one, so idleFtN can be smaller than
            // idleSampled.
            if (FrameTimingManager.GetLatestTimings(1u, timing) > 0u) {
                double[] ftInto = painting ? paintFt : idleFt;
                ftInto[0] += timing[0].cpuMainThreadFrameTime;
                ftInto[1] += timing[0].cpuMainThreadPresentWaitTime;
                ftInto[2] += timing[0].cpuRenderThreadFrameTime;
                ftInto[3] += timing[0].gpuFrameTime;
                if (painting) paintFtN++; else idleFtN++;
            }
            // An invalid Main Thread recorder adds 0, but the frame still counts.
            long mt = mainThread.Valid ? mainThread.LastValue : 0;
            if (painting) { paintMainNs += mt; paintSampled++; } else { idleMainNs += mt; idleSampled++; }
        }

        bool done = idleSampled >= idleFrames && paintSampled >= paintFrames;
        // The time limit applies only once idle is full. If little or no painting happens within
        // giveUpSeconds, the report goes out with whatever painting frames exist, possibly none.
        bool giveUp = Time.realtimeSinceStartup - samplingSince > giveUpSeconds && idleSampled >= idleFrames;
        if (done || giveUp) Report();
    }

    void Report() {
        StringBuilder sb = new StringBuilder(2048);
        sb.Append("[UpdateCost] scripts=").Append(scriptMarkers).Append(" uiMarkers=").Append(uiMarkers).Append(" loopMarkers=").Append(loopMarkers);
        // UI and OnGUI counts are taken at report time, not while sampling.
        UiCensus(sb);
        // Clock is the context a per-frame sum is read against: at 60 that total is nearly the whole frame.
        sb.Append(" | vSyncCount=").Append(QualitySettings.vSyncCount).Append(" targetFrameRate=").Append(Application.targetFrameRate).Append(" displayHz=");
        // Two different displays answer the question: mainWindowDisplayInfo is what the window was created on,
        // currentResolution is what the desktop is set to now.
        sb.Append(Screen.mainWindowDisplayInfo.refreshRate.value.ToString("F0"))
          .Append(" (primary ").Append(Screen.currentResolution.refreshRateRatio.value.ToString("F0")).Append(")")
          .Append(" unfocusedFramesSkipped=").Append(unfocusedSkipped)
          .Append(Application.isEditor ? " EDITOR (UI draw numbers include editor overhead)" : " PLAYER");
        Bucket(sb, "IDLE", idleNs, idleRuns, idleSampled, idleMainNs);
        Timing(sb, idleFt, idleFtN);
        Bucket(sb, "PAINTING", paintNs, paintRuns, paintSampled, paintMainNs);
        Timing(sb, paintFt, paintFtN);
        pendingReport = sb.ToString();
        // The text waits in pendingReport and is logged by Finish only after the UI split.
        StartBisect();
    }

    /// <summary>
    /// FrameTiming values are summed in milliseconds and divided by the frame count, so 300 frames
    /// summing 5000 ms of main work print 16.67.
    /// </summary>
    static void Timing(StringBuilder sb, double[] ft, int n) {
        sb.Append(" | frame timing");
        if (n <= 0) { sb.Append(": none (FrameTimingManager gave nothing)"); return; }
        double f = 1.0 / n;
        double cpu = ft[0] * f, wait = ft[1] * f;
        sb.Append(": CPU main work ").Append(cpu.ToString("F2"))
          .Append(" ms, waiting ").Append(wait.ToString("F2"))
          .Append(", render thread ").Append((ft[2] * f).ToString("F2"))
          .Append(", GPU ").Append((ft[3] * f).ToString("F2"))
          .Append(" (").Append(n).Append(" frames)");
    }

    /// <summary>
    /// Three UI drawing markers make up the measured UI cost. Without any of them, or without a
    /// document and root, the split is skipped and Finish still logs the report.
    /// </summary>
    void StartBisect() {
        uiCost.Clear();
        for (int i = 0; i < names.Count; i++) {
            string n = names[i];
            if (n == "UIR.DrawChain" || n.StartsWith("UIElementsUtility.DoDispatch(Repaint") || n == "UIElements.UpdateRenderData")
                uiCost.Add(i);
        }
        // Only one document is split, whichever FindAnyObjectByType returns.
        UIDocument doc = FindAnyObjectByType<UIDocument>();
        if (uiCost.Count == 0 || doc == null || doc.rootVisualElement == null) { Finish("UI split skipped (no UI markers / document)"); return; }
        targets.Clear(); targetNames.Clear(); AddDrawnChildren(doc.rootVisualElement, "");
        // A targetIdx of -1 makes the first measurement a baseline with nothing hidden.
        bisectLevel = 1; bisecting = true; targetIdx = -1; frameInTarget = 0; accUi = 0; accN = 0;
        state = "UI split: baseline";
    }

    /// <summary>
    /// Only displayed, non-hidden children become targets. Each label carries its subtree size: a
    /// child named toolbar with 11 descendants is labelled #toolbar(12).
    /// </summary>
    void AddDrawnChildren(VisualElement parent, string prefix) {
        int c = parent.hierarchy.childCount;
        for (int i = 0; i < c; i++) {
            VisualElement ch = parent.hierarchy[i];
            if (ch.resolvedStyle.display != DisplayStyle.None && ch.resolvedStyle.visibility != Visibility.Hidden) {
                targets.Add(ch);
                targetNames.Add(prefix + NameOf(ch) + "(" + CountAll(ch) + ")");
            }
        }
    }

    /// <summary>
    /// Prefers the element name, then its first class, then its type name.
    /// </summary>
    static string NameOf(VisualElement e) {
        if (!string.IsNullOrEmpty(e.name)) return "#" + e.name;
        foreach (string k in e.GetClasses()) return "." + k;
        return e.GetType().Name;
    }

    /// <summary>
    /// Counts the element and all its descendants, including undisplayed ones.
    /// </summary>
    static int CountAll(VisualElement e) {
        int n = 1;
        int c = e.hierarchy.childCount;
        for (int i = 0; i < c; i++) n += CountAll(e.hierarchy[i]);
        return n;
    }

    /// <summary>
    /// Sum of the last-frame values of the chosen UI markers, in nanoseconds; markers that did not
    /// run add nothing.
    /// </summary>
    double UiNow() {
        double t = 0;
        for (int j = 0; j < uiCost.Count; j++) {
            long v = recorders[uiCost[j]].LastValue;
            if (v > 0) t += v;
        }
        return t;
    }

    void BisectStep() {
        double ui = UiNow();
        frameInTarget++;
        // With settle 4 and 20 frames, frames 1 to 4 after a change are discarded and frames 5 to
        // 24 averaged; the step completes on frame 24.
        if (frameInTarget > bisectSettle) { accUi += ui; accN++; }
        if (frameInTarget < bisectSettle + bisectFrames) return;

        double measured = accN > 0 ? accUi / accN : 0;
        // Only the first pass sets baseUi; level-2 savings are measured against the same baseline,
        // since it is not retaken.
        if (targetIdx < 0) { baseUi = measured; }
        else {
            // The element is restored before the next one is hidden, so one element at most is
            // hidden at a time.
            RestoreHidden();
            resultNames.Add(targetNames[targetIdx]);
            // Saving is the baseline minus this average, converted from nanoseconds to
            // milliseconds. It is negative when drawing took longer with the element hidden.
            resultMs.Add((baseUi - measured) / 1e6);
        }
        targetIdx++;
        // At the end of level 1, NextLevel swaps in the children of the costliest elements. If it
        // finds none, or level 2 has ended, the split finishes.
        if (targetIdx >= targets.Count) {
            if (bisectLevel < 2 && NextLevel()) { /* second level selected */ }
            else { int after = targets.Count; if (bisectLevel >= 2 && targetIdx >= after) { Finish(null); return; } }
        }
        if (targetIdx >= 0 && targetIdx < targets.Count) {
            // Hide also resets the frame counters, so the settle period starts again.
            Hide(targets[targetIdx]);
            state = "UI split: " + targetNames[targetIdx];
        }
    }

    /// <summary>
    /// Ranks level-1 results by saving, highest first, and takes up to bisectDeeper of them,
    /// stopping at the first below bisectMinMs. With the defaults, savings of 1.2, 0.5 and 0.1 ms
    /// select the first two.
    /// </summary>
    bool NextLevel() {
        List<int> order = new List<int>();
        for (int i = 0; i < resultMs.Count; i++) order.Add(i);
        order.Sort((a, b) => resultMs[b].CompareTo(resultMs[a]));
        List<VisualElement> subs = new List<VisualElement>();
        List<string> subprefix = new List<string>();
        for (int k = 0; k < order.Count && subs.Count < bisectDeeper; k++) {
            int i = order[k];
            if (resultMs[i] < bisectMinMs) break;
            // Results are matched back to elements by label; if two labels are identical, IndexOf
            // returns the first.
            int idx = targetNames.IndexOf(resultNames[i]);
            if (idx < 0) continue;
            subs.Add(targets[idx]); subprefix.Add(resultNames[i] + " > ");
        }
        targets.Clear(); targetNames.Clear();
        for (int i = 0; i < subs.Count; i++) AddDrawnChildren(subs[i], subprefix[i]);
        // Level becomes 2 even when no children were found, which lets BisectStep finish on its
        // next pass.
        bisectLevel = 2; targetIdx = 0;
        return targets.Count > 0;
    }

    void Hide(VisualElement e) { hidden = e; hiddenWas = e.style.display; e.style.display = DisplayStyle.None; frameInTarget = 0; accUi = 0; accN = 0; }
    void RestoreHidden() { if (hidden != null) hidden.style.display = hiddenWas; hidden = null; }

    /// <summary>
    /// Receives a note when the split was skipped, or null to list the results.
    /// </summary>
    void Finish(string note) {
        RestoreHidden();
        bisecting = false;
        StringBuilder sb = new StringBuilder(pendingReport.Length + 1024);
        sb.Append(pendingReport);
        sb.Append(" || UI SPLIT (base ").Append((baseUi / 1e6).ToString("F2")).Append(" ms UI draw; ms saved when hidden, (n) = elements)");
        if (note != null) sb.Append(": ").Append(note);
        else {
            List<int> ix = new List<int>();
            for (int i = 0; i < resultMs.Count; i++) ix.Add(i);
            ix.Sort((a, b) => resultMs[b].CompareTo(resultMs[a]));
            int n = 0;
            // Lists at most 25 results, largest saving first, and stops at the first below 0.05
            // ms; n counts only the results actually written.
            for (int k = 0; k < ix.Count && n < 25; k++, n++) {
                int i = ix[k];
                if (resultMs[i] < 0.05) break;
                sb.Append(n == 0 ? ": " : ", ").Append(resultNames[i]).Append(' ').Append(resultMs[i].ToString("F2"));
            }
            if (n == 0) sb.Append(": nothing saved more than 0.05 ms");
        }
        lastReport = sb.ToString();
        // NoStacktrace keeps the log entry to the single report line.
        Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", lastReport);
        state = "reported";

        foreach (ProfilerRecorder r in recorders) r.Dispose();
        recorders.Clear();
        if (mainThread.Valid) mainThread.Dispose();
        // Destroying the object also runs OnDestroy, which finds the recorder list already empty.
        Destroy(gameObject);
    }

    /// <summary>
    /// Averages cover every frame in the bucket, not only the frames a marker ran in. toMs turns a
    /// nanosecond sum into ms per frame: 600,000,000 ns over 300 frames gives 2.00.
    /// </summary>
    void Bucket(StringBuilder sb, string label, double[] ns, int[] runs, int frames, double mainNs) {
        sb.Append(" || ").Append(label).Append(' ').Append(frames).Append(" frames");
        if (frames <= 0) { sb.Append(" (none - hold a button while painting to fill it)"); return; }
        double toMs = 1.0 / frames / 1e6;

        double gameMs = 0;
        int gameN = 0;
        List<int> game = new List<int>();
        List<int> ui   = new List<int>();
        List<int> loop = new List<int>();
        for (int i = 0; i < ns.Length; i++) {
            // Markers that never ran in this bucket are left out of every list.
            if (ns[i] <= 0) continue;
            if (isUi[i]) { ui.Add(i); continue; }
            if (isLoop[i]) { loop.Add(i); continue; }
            // Only script callbacks add to the all-scripts total; UI and loop markers are listed
            // separately.
            gameMs += ns[i]; gameN++;
            game.Add(i);
        }
        game.Sort((a, b) => ns[b].CompareTo(ns[a]));
        ui.Sort((a, b) => ns[b].CompareTo(ns[a]));
        loop.Sort((a, b) => ns[b].CompareTo(ns[a]));

        // The main-thread clock is the number that matches the frame rate: it is roughly the whole frame at 60,
        // where the per-marker sum below passes the frame and looks wrong. Marker names overlap (a script's update
        // contains its UI calls), so the sum can total more than what the game does.
        sb.Append(": main thread ").Append((mainNs * toMs).ToString("F2")).Append(" ms/frame");
        sb.Append(", all scripts ").Append((gameMs * toMs).ToString("F2")).Append(" ms/frame (").Append(gameN).Append(" ran)");

        // Each list is cut to its top count after the descending sort.
        int loopN = Mathf.Min(topLoop, loop.Count);
        sb.Append(" | loop (nested):");
        for (int k = 0; k < loopN; k++) {
            int i = loop[k];
            sb.Append(k == 0 ? " " : ", ").Append(names[i]).Append(' ').Append((ns[i] * toMs).ToString("F2"));
        }

        int gameN2 = Mathf.Min(topScripts, game.Count);
        sb.Append(" | top scripts:");
        for (int k = 0; k < gameN2; k++) {
            int i = game[k];
            sb.Append(k == 0 ? " " : ", ").Append(names[i]).Append(' ').Append((ns[i] * toMs).ToString("F3"));
            if (runs[i] < frames) sb.Append(" (").Append(runs[i]).Append("f)");   // not on for EVERY frame
        }

        int uiN = Mathf.Min(topUi, ui.Count);
        sb.Append(" | top UI:");
        for (int k = 0; k < uiN; k++) {
            int i = ui[k];
            sb.Append(k == 0 ? " " : ", ").Append(names[i]).Append(' ').Append((ns[i] * toMs).ToString("F3"));
        }
    }

    /// <summary>
    /// Counts are per active UIDocument; a panel shared by several documents is counted once in
    /// panels.
    /// </summary>
    void UiCensus(StringBuilder sb) {
        // Everything the UI toolkit has to process every frame, and what the CPU "UI" marker therefore costs.
        UIDocument[] docs = FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        sb.Append(" | UI: ").Append(docs.Length).Append(" doc(s)");

        HashSet<PanelSettings> panels = new HashSet<PanelSettings>();
        for (int d = 0; d < docs.Length; d++) {
            UIDocument doc = docs[d];
            if (doc == null || doc.rootVisualElement == null) continue;
            if (doc.panelSettings != null) panels.Add(doc.panelSettings);
            // vectors is static, so it is reset for each document here and read after Count
            // returns.
            int total = 0, drawn = 0, pictured = 0, texts = 0, chars = 0; vectors = 0;
            HashSet<Object> pics = new HashSet<Object>();
            Count(doc.rootVisualElement, true, ref total, ref drawn, ref pictured, ref texts, ref chars, pics);
            sb.Append(" [").Append(doc.gameObject.name).Append(": ").Append(total).Append(" el, ").Append(drawn).Append(" drawn, ")
              .Append(pictured).Append(" w/ picture, ").Append(pics.Count).Append(" distinct pictures, ")
              .Append(texts).Append(" texts / ").Append(chars).Append(" chars, ")
              .Append(vectors).Append(" vector]");
        }
        sb.Append(" panels=").Append(panels.Count);

        // OnGUI IMGUI controls run through the immediate-mode GUI system, which redraws every frame and is a
        // separate cost from the retained UI toolkit above.
        int guis = 0;
        MonoBehaviour[] behaviours = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        List<string> guiNames = new List<string>();
        for (int i = 0; i < behaviours.Length; i++) {
            MonoBehaviour b = behaviours[i];
            if (b == null || !b.isActiveAndEnabled) continue;
            System.Type t = b.GetType();
            // A behaviour counts if its type has an instance OnGUI method, public or not; only the
            // first eight type names are printed.
            if (t.GetMethod("OnGUI", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) == null) continue;
            guis++;
            if (guiNames.Count < 8) guiNames.Add(t.Name);
        }
        sb.Append(" | OnGUI behaviours ").Append(guis);
        if (guiNames.Count > 0) sb.Append(" (").Append(string.Join(", ", guiNames.ToArray())).Append(")");
    }

    /// <summary>
    /// Counter shared with Count, whose other tallies travel through ref parameters.
    /// </summary>
    static int vectors;
    static void Count(VisualElement e, bool parentDrawn, ref int total, ref int drawn, ref int pictured, ref int texts, ref int chars, HashSet<Object> pics) {
        total++;
        IResolvedStyle rs = e.resolvedStyle;
        // display None on any ancestor keeps every descendant from counting as drawn, while
        // visibility and opacity affect only the element itself.
        bool shown = parentDrawn && rs.display != DisplayStyle.None;
        if (shown && rs.visibility == Visibility.Visible && rs.opacity > 0f) {
            drawn++;
            // The element's background picture, whichever kind it is.
            Background bg = rs.backgroundImage;
            // Texture, sprite, render texture and vector image are tried in that order; the set
            // counts each picture once, however many elements use it.
            Object pic = bg.texture != null ? (Object)bg.texture
                       : bg.sprite != null ? bg.sprite
                       : bg.renderTexture != null ? (Object)bg.renderTexture
                       : bg.vectorImage;
            if (pic != null) { pictured++; pics.Add(pic); }
            // generateVisualContent runs code each repaint instead of (or as well as) sampling a picture.
            if (e.generateVisualContent != null) vectors++;
            TextElement te = e as TextElement;
            // Only text elements with non-empty text count, and chars adds up the lengths of their
            // strings.
            if (te != null && !string.IsNullOrEmpty(te.text)) { texts++; chars += te.text.Length; }
        }
        int c = e.hierarchy.childCount;
        for (int i = 0; i < c; i++) Count(e.hierarchy[i], shown, ref total, ref drawn, ref pictured, ref texts, ref chars, pics);
    }

    /// <summary>
    /// Covers destruction before Finish has run: the hidden element gets its display back and the
    /// recorders are released.
    /// </summary>
    public void OnDestroy() {
        RestoreHidden();
        foreach (ProfilerRecorder r in recorders) r.Dispose();
        recorders.Clear();
        if (mainThread.Valid) mainThread.Dispose();
        // Clears instance so that a later AutoCreate call can make a new probe.
        if (instance == this) instance = null;
    }
}
