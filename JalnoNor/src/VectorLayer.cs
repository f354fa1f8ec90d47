using UnityEngine;
using System.Collections.Generic;
using System.Text;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.States;
using JalnoNor.PBR;

/// <summary>
/// ONE TOP LAYER THAT DRAWS ALL MESH OBJECTS: Tracks, Vines and Decals.
///
/// Those objects draw in bake space under a mask (the vector bake sits above the first
/// raster layer of a part, before the unmasked part of the stack). XD stripes distribute
/// over masked objects, so the moment a vein, vine or leaf overlaps one, the stripes only
/// follow the part that draws first and the rest keep orientation one. Gathering them onto
/// ONE top layer per part means nothing split-draws any more, so every object keeps its own
/// accumulating stripe orientation even where they overlap.
///
/// Objects only join this layer while it is switched ON (master + per-object join toggles).
/// Drawing mirrors PbrDecalBaker.Bake exactly: snapshot the whole target layer (untouched
/// targets come back byte-exact, touched ones keep their state anchor), wipe the first touch
/// to pristine, forbid per-draw Render, then allow exactly one consolidated Render per touched
/// target when everything is down.
/// </summary>
public class VectorLayer : MonoBehaviour
{
    public static VectorLayer Active;

    public bool enableVectorLayer = true;
    public bool newObjectsJoin = true;
    public string layerName = "Vector";

    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public RibbonPathTool trackTool;
    public VinePathTool vineTool;
    public PbrDecalTool decalTool;
    public SaveDirtySet saveDirty;

    public int draws, commits;
    public int lastMembers, lastTargets;
    public float lastMs;
    public string lastProblem = "";
    public string lastOrder = "";
    public bool pendingChannels;
    public string undoTag = "vector-layer";

    private bool drawing;
    private bool layoutKnown;
    // The channel targets drawn last time, neighbours included, so moving consolidates only
    // the stripes that actually changed and repaints the smallest target set possible.
    private HashSet<int> lastWritten = new HashSet<int>();
    private HashSet<int> lastTouched = new HashSet<int>();
    private float nextWireTry;

    void OnEnable() { Active = this; }
    void OnDisable() { if (Active == this) Active = null; }

    /// <summary>
    /// Eight slots per part: key 19 is part 2 (19 / 8) and channel 3 (19 % 8); LayerAt and the Draw
    /// loop decode it the same way, so a channel value of 8 or more would collide with the next
    /// part.
    /// </summary>
    public static int Key(int part, PaintChannel ch) { return part * 8 + (int)ch; }

    static bool SameName(string a, string b)
    {
        // Empty or null names never match, so an object with no layer is never counted as a member
        // even if layerName were empty.
        return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
               string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool Owns(string objectLayerName)
    {
        return Active != null && Active.enableVectorLayer && SameName(objectLayerName, Active.layerName);
    }

    /// <summary>Vector off: objects keep their own layer, not this one.</summary>
    public static bool NewObjectsJoin()
    {
        return Active != null && Active.enableVectorLayer && Active.newObjectsJoin;
    }

    public bool IsDrawing { get { return drawing; } }

    public void WireLate()
    {
        // Once all five references are set this returns at once; otherwise the scene search runs
        // at most once a second since FindObjectOfType is costly per frame.
        if (trackTool != null && vineTool != null && decalTool != null &&
            channelLayers != null && saveDirty != null) return;
        if (Time.unscaledTime < nextWireTry) return;
        nextWireTry = Time.unscaledTime + 1f;

        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (trackTool == null) trackTool = FindObjectOfType<RibbonPathTool>(true);
        if (vineTool == null) vineTool = FindObjectOfType<VinePathTool>(true);
        if (decalTool == null) decalTool = FindObjectOfType<PbrDecalTool>(true);
        if (saveDirty == null) saveDirty = FindObjectOfType<SaveDirtySet>(true);
    }

    /// <summary>
    /// Resetting the timer forces an immediate search, for calls that need the references now
    /// rather than in a second.
    /// </summary>
    void WireNow() { nextWireTry = 0f; WireLate(); }

    /// <summary>The model root, taken from any of the three tools that know it.</summary>
    public Transform ModelRoot()
    {
        WireNow();
        if (trackTool != null && trackTool.ModelRoot() != null) return trackTool.ModelRoot();
        if (decalTool != null && decalTool.ModelRoot() != null) return decalTool.ModelRoot();
        if (vineTool != null) return vineTool.ModelRoot();
        return null;
    }

    // ---------- objects: a shared interface over the three data classes ----------

    public static int OrderOf(object o)
    {
        if (o is RibbonPathData t) return t.vectorOrder;
        if (o is VinePathData v) return v.vectorOrder;
        if (o is PbrDecalData d) return d.vectorOrder;
        return 0;
    }

    public static void SetOrder(object o, int order)
    {
        if (o is RibbonPathData t) t.vectorOrder = order;
        else if (o is VinePathData v) v.vectorOrder = order;
        else if (o is PbrDecalData d) d.vectorOrder = order;
    }

    public static string LayerNameOf(object o)
    {
        if (o is RibbonPathData t) return t.layerName;
        if (o is VinePathData v) return v.layerName;
        if (o is PbrDecalData d) return d.layerName;
        return "";
    }

    public string LabelOf(object o)
    {
        string kind = KindOf(o);
        string label = NameOf(o);
        return label.Length > 0 ? kind + " " + label : kind;
    }

    public static string KindOf(object o)
    {
        // A non-empty mechaLine marks the ribbon as a Mecha Line rather than a plain Track.
        if (o is RibbonPathData t) return string.IsNullOrEmpty(t.mechaLine) ? "Track" : "Mecha Line";
        if (o is VinePathData) return "Vine";
        if (o is PbrDecalData d) return d.IsSkeleton ? "Biomech" : "Decal";
        return "?";
    }

    public static string NameOf(object o)
    {
        // The name the user picked in the tool wins over the generated Track N/Vine N/Decal N.
        string keep = UserNameOf(o);
        if (keep.Length > 0) return keep;
        if (o is RibbonPathData t) return t.Label();
        if (o is PbrDecalData d) return d.decalName ?? "";
        return "";
    }

    public static string UserNameOf(object o)
    {
        if (o is RibbonPathData t) return t.userName ?? "";
        if (o is VinePathData v) return v.userName ?? "";
        if (o is PbrDecalData d) return d.userName ?? "";
        return "";
    }

    /// <summary>Rename any of the three object types. Stored on the object only, no paint.</summary>
    public bool Rename(object o, string newName)
    {
        // Line breaks become spaces and the name is capped at 60 characters, so a label stays on
        // one row in the lists and in lastOrder.
        string clean = (newName ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
        if (clean.Length > 60) clean = clean.Substring(0, 60);
        // An unchanged name returns false before any undo is recorded or parts are marked dirty.
        if (clean == UserNameOf(o)) return false;

        RibbonPathData t = o as RibbonPathData;
        VinePathData v = o as VinePathData;
        PbrDecalData d = o as PbrDecalData;
        if (t != null) t.userName = clean;
        else if (v != null) v.userName = clean;
        else if (d != null) d.userName = clean;
        else return false;

        RecordObjectUndo();
        if (saveDirty != null && paintEngine != null)
            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++) saveDirty.MarkSubmesh(p);
        return true;
    }

    /// <summary>Every object that is a member of this layer, in drawing order: lowest order
    /// is drawn first, i.e. underneath what is above it.</summary>
    public List<object> Members()
    {
        WireNow();
        List<object> all = new List<object>();
        List<int> idx = new List<int>();
        // seq is the position across all three stores in the order decals, tracks, vines, used
        // only to break vectorOrder ties.
        int seq = 0;
        if (decalTool != null && decalTool.store != null)
            for (int i = 0; i < decalTool.store.items.Count; i++)
            {
                PbrDecalData d = decalTool.store.items[i];
                if (d == null || !SameName(d.layerName, layerName)) continue;
                all.Add(d); idx.Add(seq++);
            }
        if (trackTool != null && trackTool.store != null)
            for (int i = 0; i < trackTool.store.items.Count; i++)
            {
                RibbonPathData t = trackTool.store.items[i];
                if (t == null || !SameName(t.layerName, layerName)) continue;
                all.Add(t); idx.Add(seq++);
            }
        if (vineTool != null && vineTool.store != null)
            for (int i = 0; i < vineTool.store.items.Count; i++)
            {
                VinePathData v = vineTool.store.items[i];
                if (v == null || !SameName(v.layerName, layerName)) continue;
                all.Add(v); idx.Add(seq++);
            }
        // order by vectorOrder, ties by store position (keeps the old look for anything
        // that was never ordered)
        for (int i = 1; i < all.Count; i++)
        {
            object o = all[i];
            int key = OrderOf(o);
            int seqCur = idx[i];
            int j = i - 1;
            while (j >= 0 && (OrderOf(all[j]) > key ||
                              (OrderOf(all[j]) == key && idx[j] > seqCur)))
            { all[j + 1] = all[j]; idx[j + 1] = idx[j]; j--; }
            all[j + 1] = o;
            idx[j + 1] = seqCur;
        }
        return all;
    }

    public int NextOrder()
    {
        List<object> all = Members();
        int top = 0;
        // top starts at 0, so with no members, or only unordered ones, the next order is 1.
        for (int i = 0; i < all.Count; i++) top = Mathf.Max(top, OrderOf(all[i]));
        return top + 1;
    }

    /// <summary>Give the current order back as clean 1..N numbers (after drag reorders).</summary>
    public void Renumber(List<object> members)
    {
        // After this, orders are exactly 1..N in list order, so any earlier ties or gaps are gone.
        for (int i = 0; i < members.Count; i++) SetOrder(members[i], i + 1);
    }

    // ---------- the ONE color row, everywhere (the checkbox beside the name) ----------

    public int ColorRow(bool create)
    {
        if (layerManager == null || !layerManager.HasLayers()) return -1;
        int row = layerManager.FindLayerByName(layerName);
        if (row >= 0 || !create) return row;

        // A fresh mask arrives bare and the stack numbers it ON TOP of whatever existed; a
        // new top layer draws AFTER the whole stack, past an existing mask bottom. So the row
        // must be created BENEATH the existing content whenever there is any, exactly like
        // adding a normal paint layer does. This row is found by NAME, so wherever it sits in
        // the stack is fine as long as it draws beneath the model it covers.
        int target = layerManager.GetActiveLayerIndex();
        object keep = target >= 0 ? layerManager.GetLayerHandle(target) : null;
        layerManager.AddLayer();
        row = layerManager.GetActiveLayerIndex();
        if (row < 0) return -1;
        layerManager.RenameLayer(row, layerName);
        object mine = layerManager.GetLayerHandle(row);
        int want = keep != null ? layerManager.IndexOfLayer(keep) : -1;
        if (want >= 0 && want != row) layerManager.SetActiveLayer(want);
        // The new row's index is read from its handle after the reactivation, in case that step
        // moved indices.
        return layerManager.IndexOfLayer(mine);
    }

    // ---------- painting ----------

    bool PartUsable(int p, out PaintManager pm)
    {
        pm = null;
        if (paintEngine == null || p < 0 || p >= paintEngine.activePaintManagers.Count) return false;
        pm = paintEngine.activePaintManagers[p];
        if (pm == null || !pm.Initialized || pm.LayersController == null) return false;
        // Hidden or paint-blocked parts are left alone entirely: never wiped, drawn or rendered.
        if (layerManager.IsPositionalSubmeshHidden(p)) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        return true;
    }

    /// <summary>The row from the CURRENT layout for a part key, colour or channel.</summary>
    public ILayer LayerAt(int key, int colorRow, out PaintManager owner)
    {
        owner = null;
        int p = key / 8;
        PaintChannel ch = (PaintChannel)(key % 8);
        if (!PartUsable(p, out PaintManager pm)) return null;
        int row;
        if (ch == PaintChannel.Albedo)
        {
            owner = pm;
            row = colorRow;
        }
        else
        {
            owner = paintEngine.ChannelManagerFor(pm, ch);
            if (owner == null || !owner.Initialized || owner.LayersController == null ||
                channelLayers == null) return null;
            // Channel rows are found by name per part and channel; the colour row is one index
            // shared by all parts.
            row = channelLayers.FindLayerByName(p, ch, layerName);
        }
        var list = owner.LayersController.Layers;
        // A row with no RenderTexture counts as absent, so callers never clear or render a null
        // target.
        if (row < 0 || list == null || row >= list.Count || list[row] == null ||
            list[row].RenderTexture == null) return null;
        return list[row];
    }

    /// <summary>Every channel target that currently HAS our layer, wherever it sits.</summary>
    HashSet<int> AllExistingKeys(int colorRow)
    {
        HashSet<int> set = new HashSet<int>();
        if (paintEngine == null) return set;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
            for (int c = 0; c < PbrDecalData.Channels.Length; c++)
            {
                int key = Key(p, PbrDecalData.Channels[c]);
                if (LayerAt(key, colorRow, out PaintManager owner) != null) set.Add(key);
            }
        return set;
    }

    /// <summary>
    /// Rebuild the whole stack from scratch: wipe the vector content of every target that has
    /// it, then redraw Tracks, Vines and Decals in stored order. Works on the whole model at
    /// once, so it is self-correcting: whatever caused it, every object ends drawn once per
    /// target. Decals use the same Bake the decal tool itself uses (FIELD order, baked depth),
    /// tracks go through RibbonPathBaker like the track tool does, vines through
    /// VinePathBaker with stems OFF for the vine tool's "Vectors only" output.
    /// </summary>
    public bool Draw(object exclude)
    {
        // Re-entrant calls are refused: the bakers called below can trigger another rebuild, and a
        // nested Draw would snapshot and wipe targets that are half drawn.
        if (drawing) return false;
        WireNow();
        lastProblem = ""; pendingChannels = false;
        if (paintEngine == null || layerManager == null || !layerManager.HasLayers()) { lastProblem = "no model"; return false; }
        Transform root = ModelRoot();
        if (root == null) { lastProblem = "no model"; return false; }

        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        List<object> members = Members();
        if (exclude != null) members.Remove(exclude);

        // colour first, since the snapshot set depends on whether the row exists at all
        int colorRow = ColorRow(members.Count > 0);
        // No colour row means either nothing to draw (counted as success) or the row could not be
        // made (failure); the remembered sets are dropped either way.
        if (colorRow < 0)
        {
            lastTouched.Clear(); lastWritten.Clear(); lastMembers = 0;
            return members.Count == 0;
        }

        // Targets to snapshot and blank: everything drawn last time INSIDE the touched box
        // (which includes moved, resized and removed paths), on top of everything that still
        // carries the row anywhere. The saved/erased windows then hold exactly what they held
        // before. After the first draw this is a small set; before it, a full probe of the
        // model, since an old version may have left layers wherever it fancied.
        HashSet<int> keys = layoutKnown ? new HashSet<int>(lastWritten)
                                        : AllExistingKeys(colorRow);

        // snapshot everything first, every untouched target comes back byte for byte
        Dictionary<int, RenderTexture> tapes = new Dictionary<int, RenderTexture>();
        Dictionary<int, RenderTexture> targets = new Dictionary<int, RenderTexture>();
        foreach (int key in keys)
        {
            PaintManager pm;
            ILayer layer = LayerAt(key, colorRow, out pm);
            if (layer == null) continue;
            RenderTexture rt = layer.RenderTexture;
            targets[key] = rt;
            // The tape guard is taken before the wipe so the snapshot holds the pre-draw content;
            // EndTapeGuardByIndex in the finally needs both the tape and its target.
            tapes[key] = layerManager.BeginTapeGuard(rt);
            // wipe to the channel blank color with its alpha at 0, exactly what AddLayer makes
            Color blank = PaintEngine.GetChannelBlankColor((PaintChannel)(key % 8));
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // Clearing colour only (no depth) with alpha 0 keeps the blank invisible in the stack
            // while its rgb matches what a freshly added channel layer carries.
            GL.Clear(false, true, new Color(blank.r, blank.g, blank.b, 0f));
            RenderTexture.active = prev;
        }
        HashSet<int> drawn = new HashSet<int>();

        drawing = true;
        try
        {
            // walk the order, keeping DECALS of one run together: 2D decals are composited
            // at bake time and hatch only reacts to a bake, so an interleaved Render there
            // would show a just-drawn stroke without its hatch until the next rebuild
            HashSet<PbrDecalData> run = new HashSet<PbrDecalData>();
            // The loop runs one step past the end so the trailing null flushes a pending decal
            // run; without it, decals that end the order would never be drawn.
            for (int i = 0; i <= members.Count; i++)
            {
                object o = i < members.Count ? members[i] : null;
                // Consecutive decals gather into one run and are baked together; a track or vine
                // between them closes the run, so decals never jump over a non-decal in the
                // drawing order.
                if (o is PbrDecalData dec)
                {
                    run.Add(dec);
                    continue;
                }
                // A fresh set is made rather than cleared, so the set handed to the baker as
                // onlyDecals is never changed by the next run.
                if (run.Count > 0) { DrawDecals(run, root, drawn); run = new HashSet<PbrDecalData>(); }
                if (o == null) break;
                if (o is RibbonPathData track) DrawTrack(track, root, drawn);
                else if (o is VinePathData vine) DrawVine(vine, drawn);
            }
        }
        finally
        {
            drawing = false;
            // Tapes are closed even when a bake throws, so no target is left guarded; drawing is
            // reset first so a later Draw is not locked out.
            foreach (KeyValuePair<int, RenderTexture> kv in tapes)
                if (targets.TryGetValue(kv.Key, out RenderTexture rt)) layerManager.EndTapeGuardByIndex(kv.Key / 8, kv.Value, rt);
        }

        // exactly one Render per touched target, the bake's "hidden" move
        HashSet<int> touched = new HashSet<int>(keys);
        touched.UnionWith(drawn);
        HashSet<int> renderedColors = new HashSet<int>();
        foreach (int key in touched)
        {
            PaintManager owner;
            ILayer layer = LayerAt(key, colorRow, out owner);
            if (layer == null) continue;
            RenderTexture rt = layer.RenderTexture;
            // Mips are regenerated by hand only when the texture has mips but does not build them
            // itself, otherwise lower mips would show the old paint.
            if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
            int part = key / 8;
            PaintChannel ch = (PaintChannel)(key % 8);
            if (ch == PaintChannel.Albedo)
            {
                // Every colour key of one part shares the same PaintManager, so renderedColors
                // limits it to a single Render per part.
                if (renderedColors.Add(part) && owner.Initialized) owner.Render();
            }
            else if (channelLayers != null) channelLayers.Recomposite(part, ch);
            else if (owner.Initialized) owner.Render();
        }
        // The next Draw snapshots from lastWritten, so a removed object's area is wiped there next
        // time even though nothing draws into it now.
        lastWritten = drawn;
        lastTouched = touched;
        layoutKnown = true;
        draws++;
        lastMembers = members.Count;
        lastTargets = touched.Count;

        StringBuilder b = new StringBuilder();
        for (int i = 0; i < members.Count; i++) b.Append(i + 1).Append(' ').Append(LabelOf(members[i])).Append('\n');
        lastOrder = b.ToString();

        sw.Stop(); lastMs = (float)sw.Elapsed.TotalMilliseconds;
        return true;
    }

    void DrawTrack(RibbonPathData d, Transform root, HashSet<int> written)
    {
        if (trackTool == null || trackTool.baker == null) return;
        RibbonPathBaker tb = trackTool.baker;
        tb.sharedDraw = true; tb.sharedWritten = written;
        try { tb.Bake(d, trackTool.GetCurve(d), root, false); }
        finally { tb.sharedDraw = false; tb.sharedWritten = null; }
        if (tb.pendingChannels) pendingChannels = true;
    }

    void DrawVine(VinePathData d, HashSet<int> written)
    {
        // A vine with fewer than two points has nothing to grow along and is skipped.
        if (vineTool == null || vineTool.baker == null || d.Count < 2) return;
        VinePathBaker vb = vineTool.baker;
        vb.sharedDraw = true; vb.sharedWritten = written;
        // output 1 means Vectors only, which skips stems; the finally puts bakeStems back on for
        // the vine tool's own bakes.
        vb.bakeStems = d.output != 1;    // 1 = Vectors only
        try { vb.Bake(d, vineTool.GetGrowth(d), false); }
        finally { vb.sharedDraw = false; vb.sharedWritten = null; vb.bakeStems = true; }
        if (vb.pendingChannels) pendingChannels = true;
    }

    void DrawDecals(HashSet<PbrDecalData> run, Transform root, HashSet<int> written)
    {
        if (decalTool == null || decalTool.baker == null) return;
        PbrDecalBaker b = decalTool.baker;
        // Only this layer's group is baked, limited to the current run through onlyDecals.
        HashSet<string> groups = new HashSet<string> { layerName };
        b.sharedDraw = true; b.sharedWritten = written; b.onlyDecals = run;
        try { b.Bake(root, false, groups); }
        finally { b.sharedDraw = false; b.sharedWritten = null; b.onlyDecals = null; }
        if (b.pendingChannels) pendingChannels = true;
    }

    /// <summary>The drawing SAVES the targets it touches, channel rows too, so the editor
    /// grouping is on around it, same as the decal bake.</summary>
    public void SaveStates(List<PaintManager> grouped)
    {
        int colorRow = ColorRow(false);
        if (colorRow < 0) return;
        // only what the drawing actually touched, and only TOUCHED rows get their states
        // anchored, never what merely carries the row untouched (that snapshot is exactly
        // the state that must stay restorable)
        foreach (int key in lastTouched)
        {
            PaintManager owner;
            ILayer layer = LayerAt(key, colorRow, out owner);
            if (layer == null) continue;
            int ch = key % 8;
            // Channel 0 is colour; only channel owners are switched to grouping, each once, and
            // the caller must turn grouping off again.
            if (ch != 0 && owner.StatesController != null && !grouped.Contains(owner))
            {
                owner.StatesController.EnableGrouping(true);
                grouped.Add(owner);
            }
            layer.SaveState();
        }
    }

    /// <summary>The group commit: drawing plus the state anchors, undoable as one.</summary>
    public bool Rebuild(bool commit, object exclude)
    {
        if (drawing) return false;
        bool ok = Draw(exclude);
        // Without commit the drawing stays on screen but no undo step is written.
        if (!ok || !commit || paintEngine == null) return ok;

        List<PaintManager> grouped = new List<PaintManager>();
        paintEngine.BeginUndoGroup(true);
        paintEngine.BeginUndoCoalesce(undoTag);
        try { SaveStates(grouped); }
        finally
        {
            for (int i = 0; i < grouped.Count; i++)
                if (grouped[i] != null && grouped[i].StatesController != null)
                    grouped[i].StatesController.DisableGrouping(true);
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
        }
        commits++;
        return true;
    }

    // ---------- move/gather ----------

    public void RecordObjectUndo()
    {
        if (trackTool != null && trackTool.undo != null) trackTool.undo.Record();
        if (decalTool != null && decalTool.undo != null) decalTool.undo.AfterCommit();
    }

    public bool IsMember(object o) { return Owns(LayerNameOf(o)); }

    public string Describe(object o)
    {
        List<object> all = Members();
        int i = all.IndexOf(o);
        if (i < 0) return "";
        string s = (i + 1) + " of " + all.Count + " in " + layerName;
        if (i > 0) s += ", over " + LabelOf(all[i - 1]);
        if (i < all.Count - 1) s += ", under " + LabelOf(all[i + 1]);
        return s;
    }

    public string Move(object o, int dir)
    {
        List<object> all = Members();
        int i = all.IndexOf(o);
        int j = i + (dir > 0 ? 1 : -1);
        // Moving past either end, or an object that is not a member, returns an empty description
        // and changes nothing.
        if (i < 0 || j < 0 || j >= all.Count) return "";
        object swap = all[i]; all[i] = all[j]; all[j] = swap;
        Renumber(all);
        // The new order is stored before the rebuild, because Draw reads it back through Members.
        Rebuild(true, null);
        RecordObjectUndo();
        if (saveDirty != null)
            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++) saveDirty.MarkSubmesh(p);
        return Describe(o);
    }

    /// <summary>Drag reorder: put an object at a given position in the drawing order.</summary>
    public string MoveTo(object o, int toIndex)
    {
        List<object> all = Members();
        int i = all.IndexOf(o);
        if (i < 0) return "";
        // An out-of-range drop index is clamped to the first or last slot instead of being
        // rejected.
        toIndex = Mathf.Clamp(toIndex, 0, all.Count - 1);
        if (toIndex == i) return "";
        all.RemoveAt(i);
        all.Insert(toIndex, o);
        Renumber(all);
        Rebuild(true, null);
        RecordObjectUndo();
        if (saveDirty != null)
            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++) saveDirty.MarkSubmesh(p);
        return Describe(o);
    }

    /// <summary>
    /// Pull every object that has a layer onto this one. Candidates are sorted by their
    /// current layer, and the color layer they pick up is created at the topmost one they
    /// came from, so no object ends up below anything it used to be over.
    /// </summary>
    public int Gather(List<object> only)
    {
        WireNow();
        if (layerManager == null || !layerManager.HasLayers()) return 0;
        List<object> cand = new List<object>();
        List<int> rows = new List<int>();
        AddCandidates(only, cand, rows);
        if (cand.Count == 0) return 0;

        // stable sort by current row, topmost last (those take over the stacking)
        for (int i = 1; i < cand.Count; i++)
        {
            object o = cand[i]; int r = rows[i];
            int j = i - 1;
            while (j >= 0 && rows[j] > r) { cand[j + 1] = cand[j]; rows[j + 1] = rows[j]; j--; }
            cand[j + 1] = o; rows[j + 1] = r;
        }

        // When the row does not exist yet, it is made from the topmost source row so it sits under
        // every object it takes in.
        if (ColorRow(false) < 0)
        {
            int top = -1;
            for (int i = 0; i < rows.Count; i++) top = Mathf.Max(top, rows[i]);
            if (top >= 0)
            {
                // mirror the existing arrangement: the new row is found by NAME, so it just
                // has to sit under every object it covers
                int keep = layerManager.GetActiveLayerIndex();
                object keepH = keep >= 0 ? layerManager.GetLayerHandle(keep) : null;
                layerManager.SetActiveLayer(top);
                ColorRow(true);
                // The user's active row is put back by handle, since creating the row shifted
                // indices.
                int restore = keepH != null ? layerManager.IndexOfLayer(keepH) : -1;
                if (restore >= 0) layerManager.SetActiveLayer(restore);
            }
        }

        // Gathered objects get orders above every current member, so they stack over what is
        // already on this layer.
        int order = NextOrder();
        List<string> groups = new List<string>();
        // Undo recording is paused around the move so layer removal and redraw do not become
        // separate steps; the undo stores are resynced afterwards instead.
        List<StatesController> paused = paintEngine.PauseUndoRecording();
        try
        {
            for (int i = 0; i < cand.Count; i++)
            {
                object o = cand[i];
                if (o is RibbonPathData t && trackTool != null && trackTool.baker != null)
                {
                    trackTool.baker.RemoveLayersOf(t);
                    t.layerName = layerName; t.colorLayerHandle = null;
                }
                else if (o is VinePathData v && vineTool != null && vineTool.baker != null)
                {
                    vineTool.baker.RemoveLayersOf(v);
                    v.layerName = layerName; v.colorLayerHandle = null;
                }
                else if (o is PbrDecalData d && decalTool != null && decalTool.baker != null)
                {
                    string g = decalTool.baker.GroupOf(d);
                    if (!groups.Contains(g)) groups.Add(g);
                    d.layerName = layerName;
                }
                // order counts up by one for each object, so gathered objects keep their sorted
                // order within the layer.
                SetOrder(o, order++);
            }
            if (decalTool != null && decalTool.baker != null)
                for (int i = 0; i < groups.Count; i++)
                    if (!decalTool.baker.IsGroupName(groups[i])) decalTool.baker.RemoveGroupLayers(groups[i]);
            Draw(null);
        }
        finally { paintEngine.ResumeUndoRecording(paused); }
        if (trackTool != null && trackTool.undo != null) trackTool.undo.Resync();
        if (decalTool != null && decalTool.undo != null) decalTool.undo.Resync();
        if (saveDirty != null)
            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++) saveDirty.MarkSubmesh(p);
        return cand.Count;
    }

    void AddCandidates(List<object> only, List<object> cand, List<int> rows)
    {
        if (trackTool != null && trackTool.store != null && trackTool.baker != null)
            for (int i = 0; i < trackTool.store.items.Count; i++)
            {
                RibbonPathData t = trackTool.store.items[i];
                // Tracks and vines without a layer name are skipped; decals are taken whatever
                // their name, via their group.
                if (t == null || IsMember(t) || string.IsNullOrEmpty(t.layerName)) continue;
                if (only != null && !only.Contains(t)) continue;
                cand.Add(t); rows.Add(trackTool.baker.ResolveColorLayer(t, false));
            }
        if (vineTool != null && vineTool.store != null && vineTool.baker != null)
            for (int i = 0; i < vineTool.store.items.Count; i++)
            {
                VinePathData v = vineTool.store.items[i];
                if (v == null || IsMember(v) || string.IsNullOrEmpty(v.layerName)) continue;
                if (only != null && !only.Contains(v)) continue;
                cand.Add(v); rows.Add(vineTool.baker.ResolveColorLayer(v, false));
            }
        if (decalTool != null && decalTool.store != null && decalTool.baker != null)
            for (int i = 0; i < decalTool.store.items.Count; i++)
            {
                PbrDecalData d = decalTool.store.items[i];
                if (d == null || IsMember(d)) continue;
                if (only != null && !only.Contains(d)) continue;
                cand.Add(d); rows.Add(decalTool.baker.ResolveColorLayer(decalTool.baker.GroupOf(d), false));
            }
    }
}
