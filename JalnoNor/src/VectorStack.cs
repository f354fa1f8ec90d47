using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using XDPaint.States;
using XDPaint.Trackers;

/// <summary>
/// The vector tools, taken together, as one stack of layered edits.
///
/// Each tool keeps its own stroke list and knows how to redraw its own items. Together
/// they form one picture built in layer order, so this works out, from all of them at
/// once, what order they are in. VectorStackPropagator uses this to keep the picture in
/// order when paint changes.
///
/// Membership is by layer alone. Track, vine, or decal, it makes no difference: put a
/// vine on a layer a track already occupies and the two sit together.
///
/// Each tool keeps its own item list and undo stack, so this does not merge them. It reads
/// what each one already knows and asks it to redraw its own part of the picture.
/// </summary>
public class VectorStack : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    public PbrDecalTool decalTool;
    public RibbonPathTool trackTool;
    public VinePathTool vineTool;

    public SaveDirtySet saveDirty;

    public int lastEntries;
    public int lastSkipped;
    public int repaints;
    public float lastRebakeMs;
    public string lastOrder = "";

    // The tools reach for one another in Awake, and any one of them can wake first. Ask
    // again later rather than once at start.
    float nextWireTry;

    public void WireLate()
    {
        // Once all four are found, return before the timer check. PaintEngine and LayerManager are
        // still looked up if they are missing, but only while one of these four is also missing.
        if (decalTool != null && trackTool != null && vineTool != null && saveDirty != null)
        {
            return;
        }
        if (Time.unscaledTime < nextWireTry)
        {
            return;
        }
        // The lookup scans the scene, so it is tried at most once a second while something is
        // still missing.
        nextWireTry = Time.unscaledTime + 1f;
        if (decalTool == null) decalTool = FindObjectOfType<PbrDecalTool>(true);
        if (trackTool == null) trackTool = FindObjectOfType<RibbonPathTool>(true);
        if (vineTool == null) vineTool = FindObjectOfType<VinePathTool>(true);
        if (saveDirty == null) saveDirty = FindObjectOfType<SaveDirtySet>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
    }

    public Transform ModelRoot()
    {
        WireLate();
        // Each tool is asked in turn and the first non-null root wins; the vine tool is the last
        // resort.
        if (trackTool != null && trackTool.ModelRoot() != null)
        {
            return trackTool.ModelRoot();
        }
        if (decalTool != null && decalTool.ModelRoot() != null)
        {
            return decalTool.ModelRoot();
        }
        if (vineTool != null)
        {
            return vineTool.ModelRoot();
        }
        return null;
    }

    public bool ToolsBusy()
    {
        WireLate();
        if (decalTool != null && decalTool.baker != null)
        {
            if (decalTool.storeDirty || decalTool.baker.HasUncommitted())
            {
                return true;
            }
        }
        if (trackTool != null && trackTool.baker != null && trackTool.baker.HasUncommitted())
        {
            return true;
        }
        if (vineTool != null && vineTool.baker != null && vineTool.baker.HasUncommitted())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The row a layer is in, 0 at the bottom. Looked up on every pass, rather than
    /// remembered, because the rows can be rebuilt while the app is running.
    /// </summary>
    public int RowOf(string layerName)
    {
        WireLate();
        if (layerManager == null || !layerManager.HasLayers() || string.IsNullOrEmpty(layerName))
        {
            return -1;
        }
        // The name is trimmed before lookup, so stray spaces do not change which row is found.
        // Empty names and a layer-less manager give -1.
        return layerManager.FindLayerByName(layerName.Trim());
    }

    /// <summary>
    /// Every edit that owns layers, in the order those layers sit, bottom first.
    /// </summary>
    public List<VectorStackEntry> Build()
    {
        WireLate();
        List<VectorStackEntry> entries = new List<VectorStackEntry>();
        Transform root = ModelRoot();
        if (root == null || layerManager == null || !layerManager.HasLayers())
        {
            lastOrder = "(no model)";
            return entries;
        }

        if (trackTool != null && trackTool.store != null && trackTool.baker != null)
        {
            RibbonPathBaker baker = trackTool.baker;
            for (int i = 0; i < trackTool.store.items.Count; i++)
            {
                RibbonPathData track = trackTool.store.items[i];
                if (track == null || string.IsNullOrEmpty(track.layerName))
                {
                    continue;
                }
                VectorStackEntry e = new VectorStackEntry();
                e.kind = VectorStackEntry.KindTrack;
                e.track = track;
                e.layerName = track.layerName;
                // The log is taken from the baker and cached on it the first time, so every entry
                // from that baker shares one record.
                e.log = baker.reachLog != null ? baker.reachLog : (baker.reachLog = VectorReachLog.On(baker.gameObject));
                e.row = baker.ResolveColorLayer(track, false);
                // A layer that does not resolve to a row cannot be placed in the stack and is left
                // out of the list entirely, not just skipped.
                if (e.row < 0)
                {
                    continue;
                }
                e.blends = baker.BlendsBelow(track);
                // A revision that differs from the baked one means the shown stroke has not been
                // baked yet. Repainting now would draw a stale or half-done edit.
                if (track.revision != track.bakedRevision || baker.HasUncommitted(track))
                {
                    // Its bake is behind what is shown; leave it until its own edit
                    // has been committed.
                    e.skip = true;
                    e.skipWhy = "edit in flight";
                }
                Bounds reach;
                e.hasBounds = baker.ReachOf(track, trackTool.GetCurve(track), root, out reach);
                e.bounds = reach;
                // Only the first reason to skip is kept, so "edit in flight" is never overwritten
                // by "cannot draw now".
                if (!e.hasBounds && !e.skip)
                {
                    e.skip = true;
                    e.skipWhy = "cannot draw now";
                }
                entries.Add(e);
            }
        }

        if (vineTool != null && vineTool.store != null && vineTool.baker != null)
        {
            VinePathBaker baker = vineTool.baker;
            for (int i = 0; i < vineTool.store.items.Count; i++)
            {
                VinePathData vine = vineTool.store.items[i];
                if (vine == null || string.IsNullOrEmpty(vine.layerName))
                {
                    continue;
                }
                VectorStackEntry e = new VectorStackEntry();
                e.kind = VectorStackEntry.KindVine;
                e.vine = vine;
                e.layerName = vine.layerName;
                e.log = baker.reachLog != null ? baker.reachLog : (baker.reachLog = VectorReachLog.On(baker.gameObject));
                e.row = baker.ResolveColorLayer(vine, false);
                if (e.row < 0)
                {
                    continue;
                }
                e.blends = baker.BlendsBelow(vine);
                if (vine.revision != vine.bakedRevision || baker.HasUncommitted(vine))
                {
                    e.skip = true;
                    e.skipWhy = "edit in flight";
                }
                Bounds reach = new Bounds();
                if (vine.Count >= 2)
                {
                    // Stems are part of the reach only when the vine's output bakes them.
                    baker.bakeStems = vine.output != VinePathData.OutputLeaves;
                    e.hasBounds = baker.ReachOf(vine, vineTool.GetGrowth(vine), out reach);
                    baker.bakeStems = true;
                }
                e.bounds = reach;
                if (!e.hasBounds && !e.skip)
                {
                    e.skip = true;
                    e.skipWhy = "cannot draw now";
                }
                entries.Add(e);
            }
        }

        if (decalTool != null && decalTool.store != null && decalTool.baker != null)
        {
            PbrDecalBaker baker = decalTool.baker;
            List<string> groups = baker.GroupNames();
            for (int i = 0; i < groups.Count; i++)
            {
                VectorStackEntry e = new VectorStackEntry();
                e.kind = VectorStackEntry.KindDecalSet;
                e.decalGroup = groups[i];
                e.layerName = groups[i];
                e.log = baker.reachLog != null ? baker.reachLog : (baker.reachLog = VectorReachLog.On(baker.gameObject));
                e.row = baker.ResolveColorLayer(groups[i], false);
                if (e.row < 0)
                {
                    continue;
                }
                Bounds reach;
                bool belongs;
                e.hasBounds = baker.GroupReach(groups[i], root, out reach, out belongs);
                e.bounds = reach;
                e.blends = belongs;
                // The decal baker's uncommitted state and the tool's store flag cover all groups,
                // so one pending decal edit skips every decal set.
                if (decalTool.storeDirty || baker.HasUncommitted())
                {
                    e.skip = true;
                    e.skipWhy = "edit in flight";
                }
                else if (!e.hasBounds)
                {
                    e.skip = true;
                    e.skipWhy = "a decal is not loaded";
                }
                entries.Add(e);
            }
        }

        // Entries on layers owned by a vector layer fold into one, the last in the list,
        // which keeps the union of their bounds and the skip of any of them.
        VectorStackEntry setEntry = null;
        // Walking from the end makes the last owned entry the one that survives, and RemoveAt(i)
        // never shifts an index still to be visited.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            VectorStackEntry e = entries[i];
            if (!VectorLayer.Owns(e.layerName))
            {
                continue;
            }
            if (setEntry == null)
            {
                setEntry = e;
                continue;
            }
            // The union takes only entries that have bounds, so one entry without bounds cannot
            // shrink or clear the set's region.
            setEntry.bounds = e.hasBounds
                ? (setEntry.hasBounds ? VectorReachLog.Union(setEntry.bounds, e.bounds) : e.bounds)
                : setEntry.bounds;
            setEntry.hasBounds |= e.hasBounds;
            setEntry.blends |= e.blends;
            if (e.skip && !setEntry.skip)
            {
                setEntry.skip = true;
                setEntry.skipWhy = e.skipWhy;
            }
            entries.RemoveAt(i);
        }
        // If no member of the folded set has bounds, it cannot be drawn. It is marked skipped
        // here, after the merge, because one member's bounds are enough to draw the whole set.
        if (setEntry != null && !setEntry.skip && !setEntry.hasBounds)
        {
            setEntry.skip = true;
            setEntry.skipWhy = "cannot draw now";
        }

        // Bottom first, and within a row keep the order they came in. Insertion sort:
        // the list is short and stable order matters.
        for (int i = 1; i < entries.Count; i++)
        {
            VectorStackEntry e = entries[i];
            int j = i - 1;
            while (j >= 0 && entries[j].row > e.row)
            {
                entries[j + 1] = entries[j];
                j--;
            }
            entries[j + 1] = e;
        }

        StringBuilder sb = new StringBuilder();
        int skipped = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            VectorStackEntry e = entries[i];
            if (e.skip)
            {
                skipped++;
            }
            sb.Append("row ").Append(e.row).Append(' ').Append(e.layerName)
              .Append(" (").Append(e.KindName()).Append(e.blends ? ", blends" : "")
              .Append(e.skip ? ", skip: " + e.skipWhy : "").Append(")\n");
        }
        lastOrder = sb.ToString();
        lastEntries = entries.Count;
        lastSkipped = skipped;
        return entries;
    }

    /// <summary>
    /// Bakes one entry's tool exactly as that tool bakes itself.
    /// </summary>
    public bool Repaint(VectorStackEntry e)
    {
        if (e == null || e.skip)
        {
            return false;
        }
        Transform root = ModelRoot();
        if (root == null)
        {
            return false;
        }
        if (e.kind == VectorStackEntry.KindTrack)
        {
            if (trackTool == null || trackTool.baker == null || e.track == null)
            {
                return false;
            }
            RibbonPathBaker baker = trackTool.baker;
            baker.Bake(e.track, trackTool.GetCurve(e.track), root, false);
            baker.ForgetUncommitted(e.track);
            repaints++;
            return true;
        }
        if (e.kind == VectorStackEntry.KindVine)
        {
            if (vineTool == null || vineTool.baker == null || e.vine == null)
            {
                return false;
            }
            VinePathBaker baker = vineTool.baker;
            // Same as in Build: bake stems only when the vine's output includes them, then put the
            // flag back to true for other callers.
            baker.bakeStems = e.vine.output != VinePathData.OutputLeaves;
            baker.Bake(e.vine, vineTool.GetGrowth(e.vine), false);
            baker.bakeStems = true;
            baker.ForgetUncommitted(e.vine);
            repaints++;
            return true;
        }
        if (e.kind == VectorStackEntry.KindDecalSet)
        {
            if (decalTool == null || decalTool.baker == null)
            {
                return false;
            }
            PbrDecalBaker baker = decalTool.baker;
            // The bake is limited to this one group, so other decal sets are not redrawn when only
            // this entry needs it.
            HashSet<string> names = new HashSet<string>();
            names.Add(e.decalGroup);
            baker.Bake(root, false, names);
            baker.ForgetUncommitted();
            repaints++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The record each baker keeps of what it last drew, each one once.
    /// </summary>
    public List<VectorReachLog> Logs()
    {
        WireLate();
        List<VectorReachLog> logs = new List<VectorReachLog>();
        if (trackTool != null && trackTool.baker != null)
        {
            // Tools can share one baker GameObject, so their logs are deduplicated and each record
            // is listed only once.
            logs.Add(VectorReachLog.On(trackTool.baker.gameObject));
        }
        if (vineTool != null && vineTool.baker != null)
        {
            VectorReachLog l = VectorReachLog.On(vineTool.baker.gameObject);
            if (!logs.Contains(l))
            {
                logs.Add(l);
            }
        }
        if (decalTool != null && decalTool.baker != null)
        {
            VectorReachLog l = VectorReachLog.On(decalTool.baker.gameObject);
            if (!logs.Contains(l))
            {
                logs.Add(l);
            }
        }
        return logs;
    }

    /// <summary>
    /// Pauses undo recording across the model, however many submeshes it has. Split out
    /// so a caller can time the passes themselves.
    /// </summary>
    public List<StatesController> BeginRepaints()
    {
        WireLate();
        return paintEngine == null ? null : paintEngine.PauseUndoRecording();
    }

    /// <summary>
    /// Puts back what <see cref="BeginRepaints"/> stopped, and marks what the passes
    /// changed for saving.
    /// </summary>
    public void EndRepaints(List<StatesController> paused, int count)
    {
        if (paintEngine != null && paused != null)
        {
            paintEngine.ResumeUndoRecording(paused);
        }
        // Every active submesh is marked dirty, not just the ones touched, because the bakes do
        // not report which submesh they wrote to.
        if (count > 0 && saveDirty != null && paintEngine != null && paintEngine.activePaintManagers != null)
        {
            for (int m = 0; m < paintEngine.activePaintManagers.Count; m++)
            {
                saveDirty.MarkSubmesh(m);
            }
        }
    }

    /// <summary>
    /// Bakes every edit in the stack, lowest first, so the picture ends in order.
    /// Returns how many were baked.
    /// </summary>
    public int RepaintAllInOrder(bool blendedOnly)
    {
        Stopwatch sw = Stopwatch.StartNew();
        List<VectorStackEntry> entries = Build();
        int count = 0;
        List<StatesController> paused = BeginRepaints();
        try
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (blendedOnly && !entries[i].blends)
                {
                    continue;
                }
                if (Repaint(entries[i]))
                {
                    count++;
                }
            }
        }
        finally
        {
            // Runs in finally so undo recording always resumes, even when a bake throws partway
            // through the loop.
            EndRepaints(paused, count);
        }
        sw.Stop();
        lastRebakeMs = (float)sw.Elapsed.TotalMilliseconds;
        return count;
    }

    /// <summary>
    /// Where a layer sits now, and which overlapping layers are under and over it, in
    /// one line.
    /// </summary>
    public string Describe(string layerName)
    {
        List<VectorStackEntry> entries = Build();
        string key = VectorReachLog.KeyOf(layerName);
        VectorStackEntry mine = null;
        for (int i = 0; i < entries.Count && mine == null; i++)
        {
            if (VectorReachLog.KeyOf(entries[i].layerName) == key)
            {
                mine = entries[i];
            }
        }
        int layers = layerManager != null ? layerManager.GetLayerCount() : 0;
        if (mine == null)
        {
            // An empty string means the layer is not in the stack now, either because it has no
            // edit or because its layer did not resolve.
            return "";
        }
        List<string> over = new List<string>();
        List<string> under = new List<string>();
        for (int i = 0; i < entries.Count; i++)
        {
            VectorStackEntry e = entries[i];
            // Only entries that overlap this one are listed, with no padding. Rows below go under
            // "on" and equal or higher rows go under "under".
            if (e == mine || !e.hasBounds || !mine.hasBounds || !e.Overlaps(mine.bounds, 0f))
            {
                continue;
            }
            if (e.row < mine.row)
            {
                under.Add(e.layerName);
            }
            else
            {
                over.Add(e.layerName);
            }
        }
        string s = "layer " + (mine.row + 1) + " of " + layers;
        if (under.Count > 0)
        {
            s += ", on " + string.Join(", ", under.ToArray());
        }
        if (over.Count > 0)
        {
            s += ", under " + string.Join(", ", over.ToArray());
        }
        return s;
    }
}

public class VectorStackEntry
{
    public const int KindTrack = 0;
    public const int KindVine = 1;
    public const int KindDecalSet = 2;

    public int kind;
    public Bounds bounds;
    public bool hasBounds;

    public bool blends;
    public bool skip;
    public VectorReachLog log;
    public RibbonPathData track;
    public VinePathData vine;
    public string layerName = "";
    public int row = -1;
    public string skipWhy = "";

    // The decal group this entry stands for.
    public string decalGroup = "";

    public string KindName()
    {
        if (kind == KindTrack)
        {
            // A track that carries a mecha line is shown under that name in the order listing, but
            // it is still ordered and repainted as a track.
            return track != null && track.mechaLine != null ? "Mecha Line" : "Track";
        }
        return kind == KindVine ? "Vine" : "Decal set";
    }

    /// <summary>
    /// Whether this entry's bounds, padded, meet the given region.
    /// </summary>
    public bool Overlaps(Bounds other, float pad)
    {
        // An entry without bounds, or an empty region, never overlaps anything, so it can never
        // trigger a repaint.
        if (!hasBounds || VectorReachLog.IsEmpty(other))
        {
            return false;
        }
        Bounds mine = bounds;
        // Expand grows the total size, so pad * 2 adds pad on each side.
        mine.Expand(pad * 2f);
        return mine.Intersects(other);
    }
}

/// <summary>
/// Keeps the vector stack in order when paint beneath it changes.
///
/// Changes are noted with the layer and the region they touched. Once input has been
/// quiet for <see cref="settleSeconds"/>, nothing is loading and no tool has an edit in
/// flight, every blended entry above a change that overlaps it is repainted, bottom
/// first. Undo and redo ask for a pass over the whole stack.
/// </summary>
public class VectorStackPropagator : MonoBehaviour
{
    public bool enablePropagation = true;

    public static VectorStackPropagator Active;

    public VectorStack stack;
    public PaintEngine paintEngine;
    public ProjectManager projectManager;
    public AppManager appManager;

    public bool repaintEvenIfNotBlended;

    public float settleSeconds = 0.15f;

    /// <summary>
    /// How far an entry's bounds are padded, as a fraction of the model's size, when
    /// testing whether it overlaps a change.
    /// </summary>
    public float overlapPadFraction = 0.002f;

    public bool logRuns = true;

    public int pendingCount;
    public bool pendingAll;
    public int runs;
    public int lastRepaints;
    public int totalRepaints;
    public float lastMs;

    public string lastReport = "";

    // What changed since the last pass: which layer, and where on the model. An unknown
    // region is carried as a bound over everything reachable; see NoteChanged.
    readonly List<Change> pending = new List<Change>();
    float lastActivity;
    PaintEngine hookedEngine;
    float nextWireTry;

    // A bound large enough that nothing reachable is outside it.
    static Bounds Everywhere()
    {
        // Centred on the origin with a size of ten million, it reaches five million units in every
        // direction.
        return new Bounds(Vector3.zero, Vector3.one * 10000000f);
    }

    void OnEnable()
    {
        Active = this;
        Hook();
    }

    void OnDisable()
    {
        if (hookedEngine != null)
        {
            // Unhooked on disable so a disabled propagator is not called back by undo or redo, and
            // so a later OnEnable does not subscribe twice.
            hookedEngine.AfterUndoRedo -= OnUndoRedo;
        }
        hookedEngine = null;
        // Only clear Active when it is this instance, so disabling an older propagator does not
        // unset a newer one.
        if (Active == this)
        {
            Active = null;
        }
    }

    void Hook()
    {
        // Hooks at most once. Update calls this every frame to catch a paint engine found late.
        if (hookedEngine != null || paintEngine == null)
        {
            return;
        }
        hookedEngine = paintEngine;
        hookedEngine.AfterUndoRedo += OnUndoRedo;
    }

    void OnUndoRedo()
    {
        NoteAll();
    }

    /// <summary>
    /// Notes that the paint on a layer changed, and where. Pass <paramref name="known"/>
    /// false when the region cannot be told, and the whole model is assumed.
    /// </summary>
    public static void Notify(string layerName, Bounds region, bool known)
    {
        if (Active != null)
        {
            Active.NoteChanged(layerName, region, known);
        }
    }

    public void NoteChanged(string layerName, Bounds region, bool known)
    {
        if (!enablePropagation)
        {
            return;
        }
        if (string.IsNullOrEmpty(layerName))
        {
            return;
        }

        Change c = new Change();
        c.layerName = layerName;
        // An empty or unknown region becomes the whole model, so a change that cannot be placed is
        // treated as touching everything above it.
        c.region = known && !VectorReachLog.IsEmpty(region) ? region : Everywhere();
        pending.Add(c);
        pendingCount = pending.Count;
        // Every note restarts the settle timer, so a burst of changes is handled in one pass once
        // input goes quiet.
        lastActivity = Time.unscaledTime;
    }

    /// <summary>
    /// Asks for a pass over the whole stack rather than a named layer's pass. Also
    /// available from the component's context menu.
    /// </summary>
    [ContextMenu("Re-check Whole Vector Stack")]
    public void NoteAll()
    {
        if (!enablePropagation)
        {
            return;
        }
        pendingAll = true;
        lastActivity = Time.unscaledTime;
    }

    public bool IsLoading()
    {
        // Asked every frame, so look the managers up at most once a second.
        if (projectManager == null || appManager == null)
        {
            if (Time.unscaledTime >= nextWireTry)
            {
                nextWireTry = Time.unscaledTime + 1f;
                if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>(true);
                if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
            }
        }
        if (projectManager != null && projectManager.busy)
        {
            return true;
        }
        // Repainting into textures that are about to be replaced wastes the work.
        return appManager != null && appManager.currentState == AppManager.AppState.Loading;
    }

    void Update()
    {
        // Clearing the queue while disabled means turning propagation back on does not repaint for
        // changes made while it was off.
        if (!enablePropagation)
        {
            // Drop whatever is waiting, so switching it back on does not repaint for
            // changes made while off.
            pending.Clear();
            pendingAll = false;
            pendingCount = 0;
            return;
        }
        if (pending.Count == 0 && !pendingAll)
        {
            return;
        }
        if (paintEngine == null)
        {
            paintEngine = FindObjectOfType<PaintEngine>(true);
        }
        Hook();
        if (stack == null)
        {
            stack = FindObjectOfType<VectorStack>(true);
        }
        if (stack == null)
        {
            return;
        }
        // Holding a pointer counts as activity, so the settle time is measured from when the drag
        // ends, not from its last noted change.
        if (PointerInput.HasDevice() && PointerInput.IsPressed())
        {
            // Mid-stroke: wait for the drag to end.
            lastActivity = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - lastActivity < settleSeconds)
        {
            return;
        }
        if (IsLoading())
        {
            return;
        }
        // A tool with an edit not yet committed is left alone until it is.
        if (stack.ToolsBusy())
        {
            return;
        }
        Run();
    }

    public int Run()
    {
        if (stack == null)
        {
            return 0;
        }
        Stopwatch sw = Stopwatch.StartNew();
        bool all = pendingAll;
        // The queue is copied and cleared before Build and the repaints, so changes noted while
        // this pass runs wait for the next pass instead of being lost or looked at twice.
        List<Change> changes = new List<Change>(pending);
        pending.Clear();
        pendingAll = false;
        pendingCount = 0;

        List<VectorStackEntry> entries = stack.Build();
        Transform root = stack.ModelRoot();

        // Pad scales with model size so the overlap test works at any model scale; e.g. a model of
        // size 2 with 0.002 pads each bound by 0.004 on every side. The 0.0001 floor keeps a
        // degenerate size from giving a zero pad, and with no root there is no pad at all.
        float pad = root != null ? Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root)) * overlapPadFraction : 0f;

        // What each entry is checked against. On a whole-stack pass that is every span
        // the reach logs hold, plus every entry's current bounds; then the noted changes.
        List<Source> sources = new List<Source>();
        StringBuilder why = new StringBuilder();
        if (all)
        {
            Dictionary<string, VectorStackEntry> byLayer = new Dictionary<string, VectorStackEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                byLayer[VectorReachLog.KeyOf(entries[i].layerName)] = entries[i];
            }
            List<VectorReachLog> logs = stack.Logs();
            for (int l = 0; l < logs.Count; l++)
            {
                List<string> keys = logs[l].Keys();
                for (int k = 0; k < keys.Count; k++)
                {
                    Bounds place;
                    if (!logs[l].PlaceOfKey(keys[k], out place) || VectorReachLog.IsEmpty(place))
                    {
                        continue;
                    }
                    VectorStackEntry found;
                    bool has = byLayer.TryGetValue(keys[k], out found);
                    // A logged span whose layer no entry owns anymore gets row -1, which is below
                    // every row, so anything above the old drawing's place is still checked
                    // against it before the key is dropped.
                    sources.Add(MakeSource(has ? found.row : -1, place, keys[k], keys[k]));
                    if (!has)
                    {
                        // No entry owns this layer any more; drop it from the record.
                        logs[l].RemoveKey(keys[k]);
                    }
                }
            }
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].hasBounds)
                {
                    sources.Add(MakeSource(entries[i].row, entries[i].bounds, VectorReachLog.KeyOf(entries[i].layerName), entries[i].layerName));
                }
            }
            why.Append("undo / redo");
        }
        for (int c = 0; c < changes.Count; c++)
        {
            Change ch = changes[c];
            sources.Add(MakeSource(stack.RowOf(ch.layerName), ch.region, VectorReachLog.KeyOf(ch.layerName), ch.layerName));
            if (why.Length > 0)
            {
                why.Append(", ");
            }
            why.Append(ch.layerName);
        }

        List<string> redone = new List<string>();
        int count = 0;
        List<StatesController> paused = stack.BeginRepaints();
        try
        {
            for (int i = 0; i < entries.Count; i++)
            {
                VectorStackEntry e = entries[i];
                if (e.skip || !e.hasBounds)
                {
                    continue;
                }
                if (!e.blends && !repaintEvenIfNotBlended)
                {
                    continue;
                }
                string key = VectorReachLog.KeyOf(e.layerName);

                // The first source on another, lower layer that this entry overlaps.
                Source over = null;
                for (int s = 0; s < sources.Count && over == null; s++)
                {
                    Source src = sources[s];
                    // Only sources on a strictly lower row, and not on this entry's own layer, can
                    // put paint under it; a change on its own layer or above never forces a
                    // repaint of this entry.
                    if (src.key == key || src.row >= e.row)
                    {
                        continue;
                    }
                    if (!e.Overlaps(src.region, pad))
                    {
                        continue;
                    }
                    over = src;
                }
                if (over == null)
                {
                    continue;
                }
                if (stack.Repaint(e))
                {
                    count++;
                    redone.Add(e.layerName + " (on " + over.name + ")");

                    // A repainted entry is itself a change for the entries above it.
                    sources.Add(MakeSource(e.row, e.bounds, key, e.layerName));
                }
            }
        }
        finally
        {
            // Undo recording is resumed even if a repaint throws. Otherwise the paint engine would
            // stay paused and stop recording user strokes.
            stack.EndRepaints(paused, count);
        }
        if (all)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].skip || !entries[i].hasBounds || entries[i].log == null)
                {
                    continue;
                }
                // Only after a whole-stack pass does each log take its entry's current bounds as
                // committed, so the next undo or redo compares against where things sit now.
                // Skipped entries keep their old record.
                entries[i].log.SetCommitted(entries[i].layerName, entries[i].bounds);
            }
        }
        sw.Stop();
        runs++;
        lastRepaints = count;
        totalRepaints += count;
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        lastReport = "after " + why
                   + ": " + (count == 0 ? "nothing sits on it" : "repainted " + string.Join(", ", redone.ToArray()))
                   + " (" + lastMs.ToString("0") + " ms)";
        if (logRuns && count > 0)
        {
            UnityEngine.Debug.Log("[VectorStack] " + lastReport + "\n" + stack.lastOrder);
        }

        return count;
    }

    static Source MakeSource(int row, Bounds region, string key, string name)
    {
        Source s = new Source();
        s.row = row;
        s.region = region;
        s.key = key;
        s.name = name;
        return s;
    }

    class Change
    {
        public string layerName;
        public Bounds region;
    }

    // A region on a layer that entries above it are checked against.
    class Source
    {
        public int row;
        public Bounds region;
        public string key;
        public string name;
    }
}
