/*
 * Bakes a ribbon path into per-part paint layers, one layer per part and channel. Bake finds the
 * path's brush and active channels, then builds strip draw passes (segment windows, kit middle
 * ranges, kit pieces and an optional mirrored copy) or a fill preparation. It then lists one
 * Target per part and channel to draw or clear, renders each into its layer's render texture
 * through scratch ping-pong and a resolve blit, and on commit saves undo states inside one
 * coalesced undo group. The written and uncommitted dictionaries carry each path's part/channel
 * keys from one bake to the next. The passes list and uploadedCurve are shared, so a Prepare call
 * must run before any draw reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using PaintIn3D;
using XDPaint;
using XDPaint.Core.Layers;
using JalnoNor.PBR;
using Debug = UnityEngine.Debug;

/// <summary>
/// Paints a ribbon path into the mesh. A pass emits the strip once per part and
/// channel; each active channel writes its own layer with its own brush map and
/// settings.
///
/// Layers per part:
///   - the path's own Albedo layer;
///   - one layer per PBR channel the brush writes.
/// A channel this path wrote before but no longer writes is cleared to its blank
/// colour.
///
/// Self-overlapping strips are drawn in windows of segments so that each window
/// reads what the previous ones accumulated.
///
/// Middle and endpoints can use different brushes (brush kit).
/// </summary>
public class RibbonPathBaker : MonoBehaviour
{
    /// <summary>
    /// Source of activePaintManagers. A part number everywhere in this class (keys, Target.part,
    /// channel stacks) is an index into that list.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Albedo layer stack. Bake stops with "not wired" when it is null and with "no model" when it
    /// has no layers.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// In fill mode a part counts as reached only where Owns(part) is true. Ownership is recomputed
    /// in PrepareFill after each successful fill preparation.
    /// </summary>
    public RibbonPathFillOwners fillOwners;
    /// <summary>
    /// Found by ResolveWiring when unset. Non-albedo layers are looked up here by part, channel and
    /// the path's layer name, and recomposited after a non-shared bake.
    /// </summary>
    public ChannelLayerManager channelLayers;
    /// <summary>
    /// Looked up lazily the first time ResolveChannelLayer adds a layer, then asked to align that
    /// part/channel stack.
    /// </summary>
    public LayerChannelLink channelLink;
    /// <summary>
    /// Read only by NameTaken, so that a new layer name avoids the names of other stored paths.
    /// </summary>
    public RibbonPathStore store;
    /// <summary>
    /// Brushes are found here by name: the path's brushName and its kit brush names. Without it
    /// every bake ends with "no brush".
    /// </summary>
    public RibbonBrushLibrary library;

    /// <summary>
    /// Found by ResolveWiring when unset. MirrorCurve needs it enabled and able to mirror before it
    /// builds a mirrored curve.
    /// </summary>
    public SymmetrySettings symmetry;
    /// <summary>
    /// Taken from this GameObject on the first PrepareFill if unset.
    /// </summary>
    public RibbonPathFillRenderer fill;
    /// <summary>
    /// Builds kit pieces and the kit's middle arc ranges in BuildMiddle. Without it every path
    /// draws plain passes.
    /// </summary>
    public RibbonKitBuilder kit;
    /// <summary>
    /// Kit pieces built by the last PreparePasses, counting the original and the mirrored curve
    /// together.
    /// </summary>
    public int lastKitPieces;

    /// <summary>
    /// Sent as _EdgeBand on every strip draw, including stamp opacity and the coverage dry run.
    /// </summary>
    [Range(0.001f, 0.95f)] public float stripEdgeBand = 0.5f;

    /// <summary>Restricts a bake to the pieces the stroke may still touch.</summary>
    public PathPieceLock pieceLock;

    /// <summary>Steep reach, computed for the strip pass being drawn.</summary>
    public RibbonSteepReach steepReach;

    /// <summary>Pieces the current bake may draw; empty leaves every piece open.</summary>
    public System.Collections.Generic.HashSet<long> bakeAllowed =
        new System.Collections.Generic.HashSet<long>();

    /// <summary>Parts skipped by the steep rule, last bake.</summary>
    public int lastPartsSteepOut;
    /// <summary>
    /// Reset at each Bake, then counted once for each part the piece lock leaves with no allowed
    /// piece.
    /// </summary>
    public int lastPartsLockedOut;

    /// <summary>
    /// Created on this GameObject on first use. Bake logs each layer's reach as Live, commits it on
    /// commit, and RemoveLayersOf removes it. The bounds handed back feed VectorStackPropagator.
    /// </summary>
    public VectorReachLog reachLog;

    /// <summary>Drawing into layers that VectorLayer owns: no per-target refresh
    /// and no own vector hand-off.</summary>
    public bool sharedDraw;

    /// <summary>Every layer key the current shared draw drew on.</summary>
    public HashSet<int> sharedWritten;

    /// <summary>
    /// Prepended to the path label the first time a bake names the path's layer, before
    /// UniqueLayerName de-duplicates it.
    /// </summary>
    public string layerPrefix = "Track: ";
    /// <summary>
    /// Passed to BeginUndoCoalesce for every committed bake.
    /// </summary>
    public string undoTag = "ribbon-path";

    /// <summary>
    /// After a bake that drew any non-albedo channel, this turns the engine's PBR display on if it
    /// is off.
    /// </summary>
    public bool showPbrOnBake = true;

    // ---------------------------------------------------------------------
    // Shaping.

    [Range(2, 32)] public int maxWindows = 16;


    /// <summary>Floor on a window's segment span.</summary>
    public int minWindowSegments = 8;

    // ---------------------------------------------------------------------
    // State.

    const int StripMaxSeg = 256;

    /// <summary>
    /// StripMaxSeg caps the curve samples uploaded to the shader. StripChunk splits them into 16
    /// chunks of 256/16 = 16 samples, each with its own grown bounding box.
    /// </summary>
    const int StripChunk = 16;
    /// <summary>
    /// Cleared at the start of every Bake and set by whichever step fails. The fill renderer's
    /// problem can also be copied here.
    /// </summary>
    public string lastProblem = "";
    /// <summary>
    /// Display names of the last bake's active channels, comma separated. It is empty when none
    /// were active.
    /// </summary>
    public string lastChannels = "";

    /// <summary>
    /// Counts every Bake that passed the wiring checks, vector hand-offs included. commits counts
    /// only commit bakes.
    /// </summary>
    public int bakes;
    public int commits;
    /// <summary>
    /// Distinct parts that received at least one drawn target in the last bake.
    /// </summary>
    public int lastPartsDrawn;
    /// <summary>
    /// Targets drawn and targets cleared to blank in the last bake. A target whose render failed
    /// counts in neither.
    /// </summary>
    public int lastLayersWritten;
    public int lastLayersCleared;
    /// <summary>
    /// Strip pass count, or the fill renderer's outline count in fill mode. It is 0 whenever
    /// preparation failed.
    /// </summary>
    public int lastPasses;
    /// <summary>
    /// Set from the self-overlap test on the original curve. Fill preparation always sets it false.
    /// </summary>
    public bool lastHadOverlap;
    public bool lastMirrored;

    /// <summary>True while a channel paintable the bake wanted was not ready yet.</summary>
    public bool pendingChannels;
    /// <summary>
    /// Wall time of the last Bake or vector hand-off, taken from its stopwatch.
    /// </summary>
    public float lastMs;

    /// <summary>
    /// Strip material, created by EnsureMaterials, hidden and never saved, destroyed in OnDestroy.
    /// Its pass 0 rasterises the strip over a part's mesh in UV space.
    /// </summary>
    private Material bakeMat;
    /// <summary>
    /// Resolve material. Pass 0 composites one layer over an accumulator in BelowComposite, and
    /// pass 1 resolves a drawn scratch into the target layer.
    /// </summary>
    private Material resolveMat;

    // Per-draw work arrays, allocated once.
    readonly Vector4[] pathPos = new Vector4[StripMaxSeg];
    /// <summary>
    /// pathNrm.w carries the sharp-corner flag (only in corner modes 1 and 2). pathAux.x carries
    /// the taper envelope at that sample.
    /// </summary>
    readonly Vector4[] pathNrm = new Vector4[StripMaxSeg];
    readonly Vector4[] pathAux = new Vector4[StripMaxSeg];
    /// <summary>
    /// Per-chunk sample bounds grown by the reach. A chunk with no samples gets an inverted box
    /// that no point can fall inside.
    /// </summary>
    readonly Vector4[] chunkMin = new Vector4[StripChunk];
    readonly Vector4[] chunkMax = new Vector4[StripChunk];
    /// <summary>
    /// Curve whose arrays are currently set on bakeMat, compared by reference to skip a re-upload.
    /// Bake, PrepareStampOpacity, the dry run and the end of the stamp draw set it to null, so the
    /// next draw uploads again.
    /// </summary>
    RibbonPathCurve uploadedCurve;

    // Per path, the part/channel keys it has written so far.
    readonly Dictionary<RibbonPathData, HashSet<int>> written =
        new Dictionary<RibbonPathData, HashSet<int>>();

    // Per path, the keys drawn but not yet committed.
    readonly Dictionary<RibbonPathData, HashSet<int>> uncommitted =
        new Dictionary<RibbonPathData, HashSet<int>>();

    /// <summary>
    /// One shader draw over samples segFrom..segTo of a curve. pieceFrom/pieceTo give the piece
    /// bounds to the shader, and bmin/bmax are the samples' bounding box grown by the reach.
    /// </summary>
    private class DrawPass
    {
        public RibbonPathCurve curve;
        public int segFrom;
        public int segTo;
        public int pieceFrom;
        public int pieceTo;
        public bool closedLoop;
        public RibbonPathLayout layout;
        public Vector3 bmin, bmax;

        /// <summary>Brush this pass draws, set by brush kit. Null = the active brush.</summary>
        public RibbonBrush brush;
    }

    /// <summary>
    /// One part/channel layer to touch. pm is the part's albedo manager (mesh, transform, submesh),
    /// and chPm owns the layer list; both are the same manager for Albedo. When draw is false, the
    /// layer is cleared to the channel's blank colour.
    /// </summary>
    private class Target
    {
        public int part;
        public PaintChannel ch;
        public PaintManager pm;
        public PaintManager chPm;
        public int layerIndex;
        public ILayer layer;
        public bool draw;
    }

    /// <summary>
    /// Refilled by PreparePasses and read by RenderChannel, DrawStampOpacityScratch, ComputeSteep
    /// and DryRunCoverage.
    /// </summary>
    readonly List<DrawPass> passes = new List<DrawPass>();
    readonly List<Target> targets = new List<Target>();
    /// <summary>
    /// Arc-length ranges filled by kit.Build, with x as start and y as end.
    /// </summary>
    readonly List<Vector2> kitRanges = new List<Vector2>();

    // ---------------------------------------------------------------------
    // Lifecycle and resources.

    void OnDestroy()
    {
        // Releases the two materials this component created; they are hidden and never saved.
        if (bakeMat != null) Destroy(bakeMat);
        if (resolveMat != null) Destroy(resolveMat);
    }

    /// <summary>
    /// Each shader is loaded from Resources first, then by name. On failure it sets lastProblem,
    /// logs and returns false, and a material created before the failure is kept for the next call.
    /// </summary>
    bool EnsureMaterials()
    {
        if (bakeMat == null)
        {
            Shader s = Resources.Load<Shader>("Shaders/RibbonPathBake");
            if (s == null) s = Shader.Find("Hidden/SMP/RibbonPathBake");
            if (s == null)
            {
                lastProblem = "bake shader missing";
                Debug.LogError("[RibbonPath] Shader Hidden/SMP/RibbonPathBake not found (Assets/Resources/Shaders/RibbonPathBake.shader).");
                return false;
            }
            bakeMat = new Material(s);
            bakeMat.hideFlags = HideFlags.HideAndDontSave;
        }
        if (resolveMat == null)
        {
            Shader s = Resources.Load<Shader>("Shaders/RibbonPathResolve");
            if (s == null) s = Shader.Find("Hidden/SMP/RibbonPathResolve");
            if (s == null)
            {
                lastProblem = "resolve shader missing";
                Debug.LogError("[RibbonPath] Shader Hidden/SMP/RibbonPathResolve not found (Assets/Resources/Shaders/RibbonPathResolve.shader).");
                return false;
            }
            resolveMat = new Material(s);
            resolveMat.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    /// <summary>
    /// Fills unset references from the scene, inactive objects included. References already set are
    /// left alone.
    /// </summary>
    void ResolveWiring()
    {
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
    }

    /// <summary>One part/channel index, for the written set and the stack.</summary>
    public static int Key(int part, PaintChannel ch)
    {
        // Example: part 3, channel value 2 gives 26, and the commit loop decodes it as 26 / 8 = 3
        // and 26 % 8 = 2. Channel values must therefore stay below 8.
        return part * 8 + (int)ch;
    }

    // ---------------------------------------------------------------------
    // Brushes each channel actually draws.

    /// <summary>
    /// Channels a path will write: on AND its brush supplies them.
    /// Fill brushes (pbrControls) use the fill renderer's channel set.
    /// </summary>
    public List<PaintChannel> ActiveChannels(RibbonPathData d, RibbonBrush brush)
    {
        // An empty list makes Bake fail with "no channel is on" and makes ReachOf return false.
        List<PaintChannel> list = new List<PaintChannel>();
        if (d == null || brush == null) return list;

        // Fill brushes take their channel set from the fill renderer and ignore the kit.
        if (brush.pbrControls)
            return RibbonPathFillRenderer.FillChannels(d);

        // Any brush of the kit drawing the channel counts, not just the active one:
        // a channel only an end uses must still be allocated and cleared.
        List<RibbonBrush> brushes = BrushesOf(d, brush);
        // Keeps the order of RibbonPathData.Channels. The break adds each channel at most once,
        // however many brushes write it.
        for (int i = 0; i < RibbonPathData.Channels.Length; i++)
        {
            PaintChannel ch = RibbonPathData.Channels[i];
            for (int b = 0; b < brushes.Count; b++)
            {
                if (BrushWrites(d, brushes[b], ch)) { list.Add(ch); break; }
            }
        }
        return list;
    }

    /// <summary>Does THIS brush write the channel with a meaningful strength?</summary>
    public static bool BrushWrites(RibbonPathData d, RibbonBrush brush, PaintChannel ch)
    {
        // Chip-driven brushes take their strength from the path's dials; others take strip amount
        // times path amount. Height and Normal are signed, so only their magnitude must reach
        // 1e-4. Example: pbrHeight 0.2 with amount 1 gives -0.6, which still writes (it carves). A
        // scalar channel must be positive.
        if (!WritesChannel(d, brush, ch)) return false;
        float amt = brush.chipDriven ? ChipAmount(d, ch)
                                     : StripAmount(brush, ch) * d.ChannelAmount(ch);
        if (ch == PaintChannel.Height || ch == PaintChannel.Normal)
            return Mathf.Abs(amt) >= 1e-4f;
        return amt >= 1e-4f;
    }

    /// <summary>Every brush this path draws - the active one plus the kit's own.</summary>
    public List<RibbonBrush> BrushesOf(RibbonPathData d, RibbonBrush brush)
    {
        // The active brush comes first. A kit brush is added only when it is found, usable, not a
        // fill brush and not already listed by reference.
        List<RibbonBrush> list = new List<RibbonBrush>();
        if (brush != null) list.Add(brush);
        if (d == null || !d.HasKit || library == null) return list;
        string[] names = { d.kitStart, d.kitEnd, d.kitCornerL, d.kitCornerR, d.kitAccent };
        for (int i = 0; i < names.Length; i++)
        {
            if (string.IsNullOrEmpty(names[i])) continue;
            RibbonBrush k = library.Find(names[i]);
            if (k != null && k.IsUsable() && !k.pbrControls && !list.Contains(k)) list.Add(k);
        }
        return list;
    }

    /// <summary>Does the brush write this channel at all?</summary>
    public static bool WritesChannel(RibbonPathData d, RibbonBrush brush, PaintChannel ch)
    {
        // A chip-driven brush writes every channel the path has switched on, whether or not it has
        // a map for it.
        if (d == null || brush == null) return false;
        if (brush.chipDriven) return d.ChannelOn(ch);
        if (brush.Has(ch)) return d.ChannelOn(ch);
        // No albedo map, but Color Fill is on and this is Albedo: paint it with the tint.
        return ch == PaintChannel.Albedo && d.colorFill;
    }

    /// <summary>Albedo from the tint colour, rather than an albedo texture.</summary>
    public static bool IsColorFill(RibbonPathData d, RibbonBrush brush)
    {
        // True when the brush has no albedo map and the path has colorFill on. WritesChannel then
        // lets Albedo be painted from the tint.
        return d != null && brush != null && !brush.Has(PaintChannel.Albedo) && d.colorFill;
    }

    // ---------------------------------------------------------------------
    // Value contract, per channel.

    // Dial value for a chip-driven channel. Height and Normal keep a SIGN:
    // a negative dial carves rather than raises.
    public static float ChipAmount(RibbonPathData d, PaintChannel ch)
    {
        // Example: pbrHeight 0.75 with amount 1 gives 2 × 0.25 = 0.5, and 0.5 gives 0, so the
        // dial's midpoint writes nothing. Normal is clamped to -1..1, and other channels return
        // the amount unchanged.
        float on = d.ChannelAmount(ch);

        if (ch == PaintChannel.Height)
            return 2f * (Mathf.Clamp01(d.pbrHeight) - 0.5f) * on;
        if (ch == PaintChannel.Normal)
            return Mathf.Clamp(d.pbrNormal, -1f, 1f) * on;
        return on;
    }

    // Chip-driven scalar fill, or -1 to use the brush strip.
    public static float ChipScalar(RibbonPathData d, PaintChannel ch)
    {
        // Only Metallic, Rough and AO have a flat chip value, clamped to 0..1. The -1 tells the
        // shader to sample the strip texture instead.
        if (ch == PaintChannel.Metallic) return Mathf.Clamp01(d.pbrMetal);
        if (ch == PaintChannel.Rough) return Mathf.Clamp01(d.pbrRough);
        if (ch == PaintChannel.AO) return Mathf.Clamp01(d.pbrAO);
        return -1f;
    }

    static float StripAmount(RibbonBrush brush, PaintChannel ch)
    {
        // Without the channel's map the factor is 1, so a colour-fill Albedo keeps the path's full
        // amount.
        return brush.Has(ch) ? brush.Amount(ch) : 1f;
    }

    /// <summary>Shader mode for a channel: Albedo 2, Height 3, Normal 4, scalars 1.</summary>
    public static int ModeOf(PaintChannel ch)
    {
        // Sent as _Mode to both the strip and resolve materials. Both shaders pick their
        // per-channel handling from this one number.
        if (ch == PaintChannel.Albedo) return 2;
        if (ch == PaintChannel.Height) return 3;
        if (ch == PaintChannel.Normal) return 4;
        return 1;
    }

    // Layer name that does not collide with any other path or any surviving layer.
    public string UniqueLayerName(string wanted, RibbonPathData self)
    {
        // Example: if "Track: A" is taken and "Track: A 2" is free, the second is returned. It
        // tries suffixes 2 to 998 and returns the wanted name unchanged if all are taken.
        if (!NameTaken(wanted, self)) return wanted;
        for (int i = 2; i < 999; i++)
        {
            string candidate = wanted + " " + i;
            if (!NameTaken(candidate, self)) return candidate;
        }
        return wanted;
    }

    /// <summary>
    /// A name counts as taken by any other path in the store or by any layer
    /// in the albedo stack.
    /// </summary>
    bool NameTaken(string name, RibbonPathData self)
    {
        // The path itself is skipped by reference, so re-baking keeps its own name.
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                RibbonPathData o = store.items[i];
                if (o == null || ReferenceEquals(o, self)) continue;
                if (o.layerName == name) return true;
            }
        }
        if (layerManager != null && layerManager.HasLayers() &&
            layerManager.FindLayerByName(name) >= 0) return true;
        return false;
    }

    // ---------------------------------------------------------------------
    // Layers.

    // The path's own layer in the albedo stack, identified by handle, then by name.
    // -1 when there is none and none may be created.
    public int ResolveColorLayer(RibbonPathData d, bool create)
    {
        // Lookup goes by the stored handle first, because indices shift as layers move. A hit by
        // name rebinds the handle so later lookups use it.
        if (d == null || layerManager == null || !layerManager.HasLayers()) return -1;

        int idx = d.colorLayerHandle != null ? layerManager.IndexOfLayer(d.colorLayerHandle) : -1;
        if (idx < 0 && !string.IsNullOrEmpty(d.layerName))
        {
            int byName = layerManager.FindLayerByName(d.layerName);
            if (byName >= 0)
            {
                idx = byName;
                d.colorLayerHandle = layerManager.GetLayerHandle(idx);
            }
        }
        if (idx >= 0 || !create) return idx;

        // The active layer's handle, not its index, is kept, because inserting a layer can shift
        // indices.
        int previous = layerManager.GetActiveLayerIndex();
        object wanted = previous >= 0 ? layerManager.GetLayerHandle(previous) : null;
        layerManager.AddLayer();
        // The controller clamps the insert position, so ask where the new layer
        // actually landed.
        idx = layerManager.GetActiveLayerIndex();
        if (idx < 0) return -1;
        layerManager.RenameLayer(idx, d.layerName);
        d.colorLayerHandle = layerManager.GetLayerHandle(idx);

        // AddLayer selects the new layer; put the user's selection back.
        int restore = wanted != null ? layerManager.IndexOfLayer(wanted) : -1;
        if (restore >= 0 && restore != idx) layerManager.SetActiveLayer(restore);

        // The final index is re-read from the handle, because restoring the selection above may
        // have moved the new layer.
        return layerManager.IndexOfLayer(d.colorLayerHandle);
    }

    // The path's own layer in one channel's stack, identified by name.
    public int ResolveChannelLayer(RibbonPathData d, int part, PaintChannel ch, bool create)
    {
        // Channel layers are found by the path's layer name only, so an unnamed path has none.
        // Creation also needs the part/channel stack to exist already.
        if (d == null || channelLayers == null || string.IsNullOrEmpty(d.layerName)) return -1;

        int idx = channelLayers.FindLayerByName(part, ch, d.layerName);
        if (idx >= 0 || !create) return idx;
        if (!channelLayers.HasStack(part, ch)) return -1;

        int previous = channelLayers.GetActiveLayerIndex(part, ch);
        object wanted = previous >= 0 ? channelLayers.GetLayerHandle(part, ch, previous) : null;

        int added = channelLayers.AddLayer(part, ch);
        if (added < 0) return -1;
        // The new layer's handle is kept because renaming, aligning and restoring the selection
        // can move its index. The returned index is read back from that handle.
        object fresh = channelLayers.GetLayerHandle(part, ch, added);

        channelLayers.RenameLayer(part, ch, added, d.layerName);
        if (channelLink == null) channelLink = FindObjectOfType<LayerChannelLink>(true);
        if (channelLink != null) channelLink.AlignStackNow(part, ch);

        int restore = wanted != null ? channelLayers.IndexOfLayer(part, ch, wanted) : -1;
        if (restore >= 0) channelLayers.SetActiveLayer(part, ch, restore);

        return channelLayers.IndexOfLayer(part, ch, fresh);
    }

    // ---------------------------------------------------------------------
    // Removing a path.

    public void RemoveLayersOf(RibbonPathData d)
    {
        // The records go before any checks, so a null or unnamed path still loses its bookkeeping.
        written.Remove(d);
        uncommitted.Remove(d);
        if (d == null || string.IsNullOrEmpty(d.layerName)) return;

        if (VectorLayer.Owns(d.layerName))
        {
            // A layer owned by the vector layer is rebuilt there and announced with empty bounds.
            // This method then removes nothing itself.
            VectorLayer.Active.Rebuild(true, d);
            VectorStackPropagator.Notify(d.layerName, default(Bounds), false);
            return;
        }

        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        // Removing the logged reach returns its last bounds. Those bounds, and whether there were
        // any, go to the propagator.
        bool had = reachLog.Remove(d.layerName, out Bounds reach);
        VectorStackPropagator.Notify(d.layerName, reach, had);

        ResolveWiring();

        int idx = ResolveColorLayer(d, false);
        // The albedo layer is removed only when the manager allows it. The handle is dropped
        // either way.
        if (idx >= 0 && layerManager != null && layerManager.CanRemoveLayer())
            layerManager.RemoveLayer(idx);
        d.colorLayerHandle = null;

        if (paintEngine == null || channelLayers == null) return;

        // Every part's non-albedo stacks are searched by name, because they are not in the written
        // record once it has been removed above.
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            for (int i = 0; i < RibbonPathData.Channels.Length; i++)
            {
                PaintChannel ch = RibbonPathData.Channels[i];
                if (ch == PaintChannel.Albedo) continue;

                // Removed, or cleared where the stack refuses to remove it.
                int li = channelLayers.FindLayerByName(p, ch, d.layerName);
                if (li >= 0 && !channelLayers.RemoveLayer(p, ch, li))
                    channelLayers.ClearLayer(p, ch, li);
            }
        }
    }

    public bool HasUncommitted()
    {
        // True when any path holds drawn-but-uncommitted keys.
        foreach (KeyValuePair<RibbonPathData, HashSet<int>> kvp in uncommitted)
            if (kvp.Value != null && kvp.Value.Count > 0) return true;
        return false;
    }

    /// <summary>Drop a path's uncommitted marks.</summary>
    public void ForgetUncommitted(RibbonPathData d)
    {
        HashSet<int> c;
        // Empties the set but keeps the entry, so HasRecord and the written keys are unaffected.
        if (d != null && uncommitted.TryGetValue(d, out c) && c != null) c.Clear();
    }

    public bool HasUncommitted(RibbonPathData d)
    {
        HashSet<int> c;
        return d != null && uncommitted.TryGetValue(d, out c) && c != null && c.Count > 0;
    }

    /// <summary>
    /// True once anything has been baked for this path in this run, committed
    /// or not.
    /// </summary>
    public bool HasRecord(RibbonPathData d)
    {
        // Records are kept in memory only, so this reflects bakes in this run.
        return d != null && written.ContainsKey(d);
    }

    /// <summary>How many layers the path currently marks as carrying its paint.</summary>
    public int LayersCarrying(RibbonPathData d)
    {
        // Counts keys, including the -1 mark a vector hand-off adds.
        HashSet<int> keys;
        if (d == null || !written.TryGetValue(d, out keys) || keys == null) return 0;
        return keys.Count;
    }

    /// <summary>
    /// Drops both records without touching any layer. The next bake then counts as a first bake.
    /// </summary>
    public void Forget(RibbonPathData d)
    {
        written.Remove(d);
        uncommitted.Remove(d);
    }

    public void ForgetAll()
    {
        written.Clear();
        uncommitted.Clear();
    }

    // Drop every record whose path is not in the given live set; pass null to
    // drop all.
    public void Prune(List<RibbonPathData> live)
    {
        // Dead keys are gathered into a list first, because removing from a Dictionary while
        // enumerating it throws. A path in either dictionary but not in live is dropped from both.
        List<RibbonPathData> dead = new List<RibbonPathData>();
        foreach (KeyValuePair<RibbonPathData, HashSet<int>> kvp in written)
            if (live == null || !live.Contains(kvp.Key)) dead.Add(kvp.Key);
        foreach (KeyValuePair<RibbonPathData, HashSet<int>> kvp in uncommitted)
            if (live == null || !live.Contains(kvp.Key)) if (!dead.Contains(kvp.Key)) dead.Add(kvp.Key);
        for (int i = 0; i < dead.Count; i++)
        {
            written.Remove(dead[i]);
            uncommitted.Remove(dead[i]);
        }
    }

    // ---------------------------------------------------------------------
    // Numbers in metres.

    // Stroke width in world units: the path width scaled by the curve's model size.
    public static float WidthWorld(RibbonPathData d, RibbonPathCurve curve)
    {
        // A stamp carries its own width.
        if (curve != null && curve.stampWidth > 0f) return curve.stampWidth;

        // Example: width 0.02 with modelSize 2 gives 0.04. Without a curve the model size counts
        // as 1, and the result never falls below 1e-6.
        return Mathf.Max(1e-6f, d.width * (curve != null ? curve.modelSize : 1f));
    }

    public static float DepthWorld(RibbonPathData d, RibbonPathCurve curve)
    {
        // Example: width 0.04 and depthLimit 0.5 give 0.02; with modelSize 2 the floor is 0.008,
        // so 0.02 is used. depthLimit itself is floored at 0.05.
        return Mathf.Max(WidthWorld(d, curve) * Mathf.Max(0.05f, d.depthLimit),
            (curve != null ? curve.modelSize : 1f) * 0.004f);
    }

    // How far a pixel may be from the curve and still be worth rasterising: half the
    // width (double for corner modes) plus the depth window plus a small margin.
    public static float ReachWorld(RibbonPathData d, RibbonPathCurve curve)
    {
        // Example: width 0.04, depth 0.02, corner 0 gives 0.02 + 0.02 + 0.002 = 0.042. Corner 1 or
        // 2 gives 0.08 + 0.02 + 0.002 = 0.102.
        float width = WidthWorld(d, curve);
        return (d.corner == 1 || d.corner == 2 ? width * 2 : width * 0.5f)
             + DepthWorld(d, curve) + width * 0.05f;
    }

    // ---------------------------------------------------------------------
    // Passes.

    public static RibbonPathLayout PieceLayout(RibbonPathData d, RibbonBrush brush, RibbonPathCurve curve, int piece)
    {
        // Null means the piece is skipped: missing inputs, a piece index out of range, an empty
        // span or an invalid layout.
        if (d == null || brush == null || curve == null) return null;
        if (piece < 0 || piece >= curve.pieceFrom.Count) return null;

        bool loop = curve.IsClosedLoop();
        float total = curve.length;

        // Span is normalised; arc stays world. Outside the span nothing of the piece is drawn.
        float band0 = curve.arc[curve.pieceFrom[piece]];
        float band1 = curve.arc[curve.pieceTo[piece]];
        // Example: an open curve of length 10 with span 0.1..0.9 and a piece covering arcs 0..4
        // gives a0 = 1 and a1 = 4. A closed loop ignores the span.
        float a0 = loop ? band0 : Mathf.Max(band0, d.spanStart * total);
        float a1 = loop ? band1 : Mathf.Min(band1, d.spanEnd * total);
        if (a1 - a0 <= 1e-6f) return null;

        RibbonPathLayout lay = RibbonPathLayout.Compute(d, brush, a0, a1 - a0,
            WidthWorld(d, curve), loop);
        return lay.valid ? lay : null;
    }

    /// <summary>
    /// One draw pass per curve piece, or several windows of segments per piece
    /// when the strip overlaps itself.
    /// </summary>
    void BuildPasses(RibbonPathData d, RibbonBrush brush, RibbonPathCurve curve,
        List<DrawPass> into, bool overlap)
    {
        // Every pass of the curve shares one reach, so every window is grown by the same margin.
        float reach = ReachWorld(d, curve);
        bool loop = curve.IsClosedLoop();

        for (int piece = 0; piece < curve.pieceFrom.Count; piece++)
        {
            RibbonPathLayout lay = PieceLayout(d, brush, curve, piece);
            if (lay == null) continue;

            int pieceFrom = curve.pieceFrom[piece];
            int pieceTo = curve.pieceTo[piece];
            int pieceSegs = pieceTo - pieceFrom;

            // Example with overlap: 100 segments and maxWindows 16 give ceil(6.25) = 7, raised to
            // minWindowSegments 8, so 13 windows (0-8 … 96-100). Without overlap the piece is one
            // pass.
            int groupSegs = pieceSegs;
            if (overlap)
                groupSegs = Mathf.Max(Mathf.Max(1, minWindowSegments),
                    Mathf.CeilToInt((float)pieceSegs / Mathf.Max(1, maxWindows)));

            for (int s = pieceFrom; s < pieceTo; s += groupSegs)
            {
                DrawPass p = new DrawPass();
                p.curve = curve;
                p.segFrom = s;
                p.segTo = Mathf.Min(pieceTo, s + groupSegs);
                p.pieceFrom = pieceFrom;
                p.pieceTo = pieceTo;
                p.closedLoop = loop;
                p.layout = lay;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 hi = -lo;
                // The end sample segTo is included, and each window shares its boundary sample
                // with the next.
                for (int i = p.segFrom; i <= p.segTo; i++)
                {
                    lo = Vector3.Min(lo, curve.pos[i]);
                    hi = Vector3.Max(hi, curve.pos[i]);
                }
                p.bmin = lo - Vector3.one * reach;
                p.bmax = hi + Vector3.one * reach;
                into.Add(p);
            }
        }
    }

    /// <summary>
    /// Kit middle ranges as separate draws when the kit splits the curve;
    /// otherwise the plain passes. Kit ranges are arc lengths.
    /// </summary>
    void BuildMiddle(RibbonPathData d, RibbonBrush brush, RibbonPathCurve curve,
        bool overlap, List<RibbonKitPiece> pieces)
    {
        kitRanges.Clear();
        // kit.Build runs only when the path has a kit. A successful build fills kitRanges and adds
        // the end and corner pieces to pieces.
        bool haveKit = kit != null && d.HasKit && kit.Build(d, curve, pieces, kitRanges);
        // One kit range covering a closed loop from 0 to its full length counts as no split, and
        // the plain passes with their loop handling are used.
        bool wholeLoop = curve.IsClosedLoop() && kitRanges.Count == 1
            && kitRanges[0].x <= 1e-5f && kitRanges[0].y >= curve.length - 1e-5f;

        if (!haveKit || wholeLoop)
        {
            BuildPasses(d, brush, curve, passes, overlap);
            return;
        }

        float width = WidthWorld(d, curve);
        float reach = ReachWorld(d, curve);

        for (int i = 0; i < kitRanges.Count; i++)
        {
            Vector2 range = kitRanges[i];
            RibbonPathLayout lay = RibbonPathLayout.Compute(d, brush, range.x,
                range.y - range.x, width, false);
            if (!lay.valid) continue;

            // lo is the last sample at or before the range start. The descending loop leaves hi at
            // the first sample at or after the end. Example: arcs 0,1,2,3 with range 1.5..2.5 give
            // lo 1 and hi 3. If hi ≤ lo, the pass spans one sample.
            int lo = 0, hi = curve.Count - 1;
            for (int j = 0; j < curve.Count; j++)
                if (curve.arc[j] <= range.x) lo = j;
            for (int j = curve.Count - 1; j >= 0; j--)
                if (curve.arc[j] >= range.y) hi = j;
            if (hi <= lo) hi = Mathf.Min(curve.Count - 1, lo + 1);

            // Middle passes are always open and carry no brush, so they draw with the active
            // brush.
            passes.Add(MakePass(curve, lo, hi, lay, false, reach));
        }
    }

    static DrawPass MakePass(RibbonPathCurve curve, int from, int to, RibbonPathLayout lay,
        bool loop, float grow)
    {
        // The piece bounds equal the sample range, so the shader treats the pass as a whole piece.
        // The box is grown by the given reach.
        DrawPass p = new DrawPass();
        p.curve = curve;
        p.segFrom = from;
        p.segTo = to;
        p.pieceFrom = from;
        p.pieceTo = to;
        p.closedLoop = loop;
        p.layout = lay;

        Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 hi = -lo;
        for (int i = from; i <= to; i++)
        {
            lo = Vector3.Min(lo, curve.pos[i]);
            hi = Vector3.Max(hi, curve.pos[i]);
        }
        p.bmin = lo - Vector3.one * grow;
        p.bmax = hi + Vector3.one * grow;
        return p;
    }

    public RibbonPathCurve MirrorCurve(RibbonPathData d, Transform root)
    {
        ResolveWiring();

        // Null unless the path asks for symmetry and the settings are enabled and able to mirror.
        // Sharp-corner splitting (corner 3) applies to the mirror too.
        if (d == null || root == null || !d.symmetry || symmetry == null) return null;
        if (!symmetry.enabled || !symmetry.CanMirror()) return null;

        RibbonPathCurve m = RibbonPathCurve.Build(d, root,
            OrientationGizmo.PaintRaycastMask(), true, symmetry, splitAtSharp: d.corner == 3);
        return m.Usable ? m : null;
    }

    bool PreparePasses(RibbonPathData d, RibbonBrush brush, RibbonPathCurve curve,
        Transform root, out Bounds reach)
    {
        // Resets passes and the overlap/mirror flags first, so a failed preparation leaves no
        // passes from an earlier one.
        passes.Clear();
        reach = new Bounds();
        lastHadOverlap = false;
        lastMirrored = false;
        if (d == null || brush == null || curve == null || !curve.Usable) return false;
        RibbonPathCurve mirror = MirrorCurve(d, root);

        // Overlap is tested on the original curve only, and that result also sets window sizes for
        // the mirrored middle.
        bool overlap = curve.HasSelfOverlap(WidthWorld(d, curve));
        lastHadOverlap = overlap;

        List<RibbonKitPiece> pieces = new List<RibbonKitPiece>();
        BuildMiddle(d, brush, curve, overlap, pieces);
        if (mirror != null)
        {
            lastMirrored = true;
            BuildMiddle(d, brush, mirror, overlap, pieces);
        }
        // Kit pieces from both curves are appended after all middle passes, each with its own
        // brush, layout and reach. They therefore draw on top and are never windowed.
        lastKitPieces = pieces.Count;
        for (int i = 0; i < pieces.Count; i++)
        {
            RibbonKitPiece pc = pieces[i];
            DrawPass p = MakePass(pc.curve, 0, pc.curve.Count - 1, pc.layout, false,
                ReachWorld(d, pc.curve));
            p.brush = pc.brush;
            passes.Add(p);
        }

        if (passes.Count == 0) return false;
        // The returned reach is the union of every pass box. It drives the part rejection, the
        // reach log and the propagator.
        Vector3 lo = passes[0].bmin;
        Vector3 hi = passes[0].bmax;
        for (int i = 1; i < passes.Count; i++)
        {
            lo = Vector3.Min(lo, passes[i].bmin);
            hi = Vector3.Max(hi, passes[i].bmax);
        }
        reach.SetMinMax(lo, hi);
        return true;
    }

    // ---------------------------------------------------------------------
    // Bake.

    /// <param name="commit">false renders visibly but records nothing - for drags</param>
    public bool Bake(RibbonPathData d, RibbonPathCurve curve, Transform root, bool commit)
    {
        // Resets lastProblem and pendingChannels before the early returns. A failed wiring check
        // returns false before any counters change.
        lastProblem = "";
        pendingChannels = false;

        if (d == null || paintEngine == null || layerManager == null)
        { lastProblem = "not wired"; return false; }
        if (!layerManager.HasLayers()) { lastProblem = "no model"; return false; }
        if (!EnsureMaterials()) return false;

        ResolveWiring();

        Stopwatch clock = Stopwatch.StartNew();

        // Vector path: VectorLayer draws into its own layers and owns the
        // record, clear and commit.
        if (!sharedDraw && string.IsNullOrEmpty(d.layerName) && VectorLayer.NewObjectsJoin())
        {
            // An unnamed path, when new objects join the active vector layer, takes that layer's
            // name and the next order. The ownership check below then routes it there.
            d.layerName = VectorLayer.Active.layerName;
            d.vectorOrder = VectorLayer.Active.NextOrder();
        }

        // Hands off only outside a shared draw and while the vector layer is not drawing. During
        // such a draw the path renders here into the shared layers.
        if (!sharedDraw && VectorLayer.Owns(d.layerName) && !VectorLayer.Active.IsDrawing)
            return BakeViaVectorLayer(d, commit, clock);

        RibbonBrush brush = library != null ? library.Find(d.brushName) : null;
        // A missing or unusable brush gives no active channels, so ok is false. Channels recorded
        // earlier are still cleared below.
        List<PaintChannel> active = (brush != null && brush.IsUsable())
            ? ActiveChannels(d, brush) : new List<PaintChannel>();

        Bounds reach = new Bounds();
        bool fillMode = brush != null && brush.pbrControls;
        bool ok = active.Count > 0 && (fillMode
            ? PrepareFill(d, curve, root, out reach)
            : PreparePasses(d, brush, curve, root, out reach));
        // Read after preparation: strip pass count, or the fill renderer's outline count in fill
        // mode.
        lastPasses = ok ? (fillMode ? (fill != null ? fill.lastOutlines : 0) : passes.Count) : 0;

        if (pieceLock == null) pieceLock = PathPieceLock.Active;
        bakeAllowed.Clear();
        lastPartsLockedOut = 0;
        // With the piece lock on, the allowed set comes from the distinct non-stamp curves among
        // the passes. An empty set leaves every piece open.
        if (ok && !fillMode && pieceLock != null && pieceLock.On)
        {
            List<RibbonPathCurve> cs = new List<RibbonPathCurve>();
            for (int i = 0; i < passes.Count; i++)
                if (passes[i].curve != null && !passes[i].curve.stampPiece
                    && !cs.Contains(passes[i].curve)) cs.Add(passes[i].curve);
            bakeAllowed = pieceLock.BakeSet(cs);
        }
        // Resets the steep counter and recomputes coverage for strip bakes only. It runs after
        // bakeAllowed so the lock can narrow the steep set.
        ComputeSteep(d, ok && !fillMode);

        bool first;
        HashSet<int> already;
        HashSet<int> undrew;
        if (sharedDraw)
        {
            // Shared layers are not this stroke's to bookkeep.
            first = false;
            // Fresh throwaway sets mean nothing is cleared as previously written, and nothing is
            // recorded for this path.
            already = new HashSet<int>();
            undrew = new HashSet<int>();
        }
        else
        {
            // A path with no record is a first bake, so every channel whose layer already exists
            // is either drawn or cleared, removing leftovers carrying this name.
            first = !written.TryGetValue(d, out already);
            if (first) { already = new HashSet<int>(); written[d] = already; }
            if (!uncommitted.TryGetValue(d, out undrew)) { undrew = new HashSet<int>(); uncommitted[d] = undrew; }
        }

        // A name is given only when preparation succeeded, so a failed first bake does not create
        // a layer.
        if (ok && string.IsNullOrEmpty(d.layerName))
            d.layerName = UniqueLayerName(layerPrefix + d.Label(), d);

        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        // A failed bake logs empty bounds, which marks nothing reached for this layer.
        reachLog.Live(d.layerName, ok ? reach : new Bounds());

        targets.Clear();
        // The albedo layer is created only when ok. Otherwise an existing one is only found, so it
        // can be cleared.
        int colorLayer = ResolveColorLayer(d, ok);

        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(p)) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;

            // Does this path reach the part at all? In fill mode, only where the
            // fill owns the part.
            bool partReached = ok && PartReaches(pm, reach);
            // partReached is false when preparation failed, so every target from this part becomes
            // a clear. Fill mode also needs the fill to own the part.
            if (partReached && fillMode && fillOwners != null
                && !fillOwners.Owns(p)) partReached = false;
            // A part with no allowed piece is treated as unreached and counted as locked out.
            if (partReached && bakeAllowed.Count > 0
                && !pieceLock.PartHasAny(pm, bakeAllowed))
            {
                partReached = false;
                lastPartsLockedOut++;
            }
            // With steep limiting, a part whose posed mesh has no allowed steep coverage is
            // treated as unreached and counted.
            if (partReached && steepReach != null && steepReach.limiting
                && !steepReach.PartHasAny(pm, PaintEngine.GetPaintManagerPosedMesh(pm)))
            {
                partReached = false;
                lastPartsSteepOut++;
            }

            for (int c = 0; c < RibbonPathData.Channels.Length; c++)
            {
                PaintChannel ch = RibbonPathData.Channels[c];

                // Example: a previous bake wrote Height on part 0 but Height is now off. doDraw is
                // false and doClear is true, so the layer is cleared and the key removed. A
                // channel neither drawn now nor recorded is skipped.
                bool doDraw = partReached && active.Contains(ch);
                bool doClear = first || already.Contains(Key(p, ch));
                if (!doDraw && !doClear) continue;

                PaintManager chPm;
                int layerIndex;
                if (ch == PaintChannel.Albedo)
                {
                    chPm = pm;
                    layerIndex = colorLayer;
                }
                else
                {
                    // A channel paintable is created only for drawing. A clear uses an existing
                    // one or skips.
                    chPm = doDraw ? paintEngine.EnsureChannelManager(pm, ch)
                                  : paintEngine.ChannelManagerFor(pm, ch);
                    if (chPm == null || !chPm.Initialized || chPm.LayersController == null)
                    {
                        // Paintable still growing: the checker must try again.
                        if (doDraw) pendingChannels = true;
                        continue;
                    }
                    // A channel layer is created only when drawing. A clear that finds none is
                    // skipped at the next check.
                    layerIndex = ResolveChannelLayer(d, p, ch, doDraw);
                }
                if (layerIndex < 0) continue;

                var list = chPm.LayersController.Layers;
                // A target is built only when the index is valid and the layer has a render
                // texture.
                if (list == null || layerIndex >= list.Count || list[layerIndex] == null
                    || list[layerIndex].RenderTexture == null) continue;

                Target t = new Target();
                t.part = p;
                t.ch = ch;
                t.pm = pm;
                t.chPm = chPm;
                t.layerIndex = layerIndex;
                t.layer = list[layerIndex];
                t.draw = doDraw;
                targets.Add(t);
            }
        }

        // Channel managers whose undo grouping was switched on; the finally block switches each
        // one back off.
        List<PaintManager> touched = new List<PaintManager>();
        bool undoing = false;
        // The undo group and coalescing open only on commit. Drags write layers without undo
        // states.
        if (commit)
        {
            paintEngine.BeginUndoGroup(true);
            paintEngine.BeginUndoCoalesce(undoTag);
            undoing = true;
        }

        int written_ = 0, cleared = 0;
        HashSet<int> parts = new HashSet<int>();
        // A non-albedo channel was drawn, so the PBR display is worth showing.
        bool pbrDrawn = false;
        // The active render target is saved here and restored in finally, since the draws below
        // change it.
        RenderTexture savedRT = RenderTexture.active;
        try
        {
            uploadedCurve = null; // strip pass textures and sample count are per curve

            for (int i = 0; i < targets.Count; i++)
            {
                Target t = targets[i];
                RenderTexture rt = t.layer.RenderTexture;
                int key = Key(t.part, t.ch);

                // The tape guard wraps each single write, and its end runs in finally even when
                // rendering throws.
                RenderTexture guard = layerManager.BeginTapeGuard(rt);
                bool rendered = true;
                try
                {
                    if (t.draw)
                    {
                        rendered = fillMode ? RenderFillChannel(t, d, rt)
                                            : RenderChannel(t, d, brush, rt);
                    }
                    else
                    {
                        ClearTo(rt, PaintEngine.GetChannelBlankColor(t.ch));
                    }
                }
                finally { layerManager.EndTapeGuardByIndex(t.part, guard, rt); }
                // A failed render (no posed mesh, or fill draw failed) leaves the key, counters
                // and undo state as they were.
                if (!rendered) continue;

                if (t.draw)
                {
                    // Drawn keys enter the path's record and, in a shared draw, the caller's set
                    // as well.
                    already.Add(key);
                    if (sharedWritten != null) sharedWritten.Add(key);
                    written_++;
                    parts.Add(t.part);
                    if (t.ch != PaintChannel.Albedo) pbrDrawn = true;
                }
                else
                {
                    // A cleared layer no longer carries this path, so its key leaves the record
                    // and the next bake will not clear it again.
                    already.Remove(key);
                    cleared++;
                }

                // A commit saves the layer's undo state and removes it from uncommitted. A drag
                // marks it uncommitted so a later commit banks it.
                if (commit)
                {
                    if (t.ch != PaintChannel.Albedo && !touched.Contains(t.chPm) && t.chPm.StatesController != null) { t.chPm.StatesController.EnableGrouping(true); touched.Add(t.chPm); }
                    t.layer.SaveState();
                    undrew.Remove(key);
                }
                else undrew.Add(key);
            }

            if (commit)
            {
                // Bank the layers earlier drags drew but this bake did not touch.
                foreach (int key in new List<int>(undrew))
                {
                    // Key -1 is the vector hand-off's mark and has no layer here.
                    if (key < 0) continue;
                    // Decodes Key: part = key / 8, channel = key % 8. Parts no longer present or
                    // not initialized are skipped.
                    int p = key / 8;
                    PaintChannel ch = (PaintChannel)(key % 8);
                    if (p < 0 || p >= paintEngine.activePaintManagers.Count) continue;
                    PaintManager pm = paintEngine.activePaintManagers[p];
                    if (pm == null || !pm.Initialized) continue;
                    PaintManager chPm = (ch == PaintChannel.Albedo)
                        ? pm : paintEngine.ChannelManagerFor(pm, ch);
                    if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;
                    // The albedo layer index comes from this bake's lookup. Channel layers are
                    // looked up by name without creating them.
                    int li = (ch == PaintChannel.Albedo) ? colorLayer : ResolveChannelLayer(d, p, ch, false);
                    var data = chPm.LayersController.Layers;
                    if (li < 0 || data == null || li >= data.Count || data[li] == null) continue;
                    if (ch != PaintChannel.Albedo && !touched.Contains(chPm) && chPm.StatesController != null) { chPm.StatesController.EnableGrouping(true); touched.Add(chPm); }
                    data[li].SaveState();
                }
                // Every uncommitted key has now been banked or skipped, so the set is emptied even
                // for skipped ones.
                undrew.Clear();

                commits++;
            }
        }
        finally
        {
            // Restores the render target, ends grouping on each touched manager, then closes the
            // undo coalesce and group in reverse order of opening.
            RenderTexture.active = savedRT;
            for (int i = 0; i < touched.Count; i++)
                if (touched[i] != null && touched[i].StatesController != null)
                    touched[i].StatesController.DisableGrouping(true);
            if (undoing)
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
            }
        }

        // Refresh.
        for (int i = 0; i < targets.Count; i++)
        {
            Target t = targets[i];
            // Shared draws refresh nothing here. Otherwise Albedo re-renders the part and channels
            // recomposite their stack, with a direct render when no channel layer manager exists.
            if (sharedDraw)
                // VectorLayer owns composite + display for the shared set.
                continue;
            if (t.ch == PaintChannel.Albedo) { if (t.pm.Initialized) t.pm.Render(); }
            else if (channelLayers != null) channelLayers.Recomposite(t.part, t.ch);
            else if (t.chPm.Initialized) t.chPm.Render();
        }

        // Runs even for a drag, as soon as any non-albedo channel was drawn.
        if (showPbrOnBake && pbrDrawn && !paintEngine.useSmpPbrDisplay)
            paintEngine.SetSmpPbrDisplay(true);

        bakes++;
        lastPartsDrawn = parts.Count;
        lastLayersWritten = written_;
        lastLayersCleared = cleared;

        List<string> names = new List<string>();
        for (int i = 0; i < active.Count; i++) names.Add(ChannelLayerManager.DisplayName(active[i]));
        lastChannels = string.Join(", ", names.ToArray());

        clock.Stop();
        lastMs = (float)clock.Elapsed.TotalMilliseconds;
        // Cause chosen in order: no brush, no active channel, the fill renderer's problem in fill
        // mode, otherwise "path too short".
        if (!ok) lastProblem = brush == null ? "no brush" : active.Count == 0 ? "no channel is on"
            : (fillMode && fill != null && fill.lastProblem.Length > 0) ? fill.lastProblem
            : "path too short";

        if (commit && !string.IsNullOrEmpty(d.layerName))
        {
            // On commit the reach log settles this layer's bounds. The propagator is told the
            // bounds returned, flagged when there was an earlier record or those bounds are not
            // empty.
            Bounds unwritten = reachLog.Commit(d.layerName, ok ? reach : new Bounds(), out bool was);
            VectorStackPropagator.Notify(d.layerName, unwritten,
                was || !VectorReachLog.IsEmpty(unwritten));
        }

        // Returns true once past the early checks even when nothing was drawn. lastProblem tells
        // callers what failed.
        return true;
    }

    /// <summary>
    /// Hands the bake to the active VectorLayer, which rebuilds and, on commit,
    /// records the result.
    /// </summary>
    bool BakeViaVectorLayer(RibbonPathData d, bool commit, Stopwatch clock)
    {
        HashSet<int> keys;
        // Adds the -1 mark so HasRecord is true and LayersCarrying counts the vector-owned path.
        if (!written.TryGetValue(d, out keys)) { keys = new HashSet<int>(); written[d] = keys; }
        keys.Add(-1);
        HashSet<int> undrew;
        if (!uncommitted.TryGetValue(d, out undrew)) { undrew = new HashSet<int>(); uncommitted[d] = undrew; }

        VectorLayer vector = VectorLayer.Active;
        // The vector layer rebuilds its own layers and, on commit, records them. Its result is
        // this method's return value.
        bool drew = vector.Rebuild(commit, null);
        if (commit)
        {
            undrew.Clear();
            commits++;
        }
        else undrew.Add(-1);

        // Status comes from the vector layer. The layer counters here are left as they were.
        pendingChannels = vector.pendingChannels;
        lastProblem = vector.lastProblem;
        bakes++;

        clock.Stop();
        lastMs = (float)clock.Elapsed.TotalMilliseconds;

        if (commit)
        {
            // After a commit the propagator is notified with empty bounds and no earlier record.
            VectorStackPropagator.Notify(d.layerName, default(Bounds), false);
        }

        return drew;
    }

    // ---------------------------------------------------------------------
    // Coverage.

    /// <summary>World-space AABB the path would paint.</summary>
    public bool ReachOf(RibbonPathData d, RibbonPathCurve curve, Transform root, out Bounds reach)
    {
        // Uses the same preparation as Bake, so it also replaces passes, the mirror/overlap flags
        // and the fill state. It needs a usable brush with at least one active channel.
        reach = new Bounds();
        if (d == null || curve == null || !curve.Usable) return false;

        RibbonBrush brush = library != null ? library.Find(d.brushName) : null;
        if (brush == null || !brush.IsUsable()) return false;
        if (ActiveChannels(d, brush).Count == 0) return false;

        ResolveWiring();
        if (!brush.pbrControls) return PreparePasses(d, brush, curve, root, out reach);

        return PrepareFill(d, curve, root, out reach);
    }

    public bool BlendsBelow(RibbonPathData d)
    {
        // True only when the path blends below and its active channels include Height or Normal.
        // Brush usability is not checked.
        if (d == null || !d.blendBelow) return false;

        RibbonBrush brush = library != null ? library.Find(d.brushName) : null;
        if (brush == null) return false;

        List<PaintChannel> list = ActiveChannels(d, brush);
        return list.Contains(PaintChannel.Height) || list.Contains(PaintChannel.Normal);
    }

    // ---------------------------------------------------------------------
    // Rendering one channel of one part.

    bool RenderChannel(Target t, RibbonPathData d, RibbonBrush brush, RenderTexture rt)
    {
        // Returns false only without a posed mesh. The submesh index is clamped into the mesh's
        // range.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(t.pm);
        if (mesh == null) return false;

        Matrix4x4 m = t.pm.gameObject.transform.localToWorldMatrix;
        int subMesh = Mathf.Clamp(t.pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        RenderTexture fresh = Scratch(rt.width, rt.height);
        RenderTexture scratch = null;
        RenderTexture below = null;
        try
        {
            // Channel uniforms start from the active brush. _OddScale is set once per part from
            // the transform's determinant.
            SetChannelUniforms(d, brush, t.ch);
            // A mirrored transform has a negative determinant; the shader flips its
            // winding test with the scale.
            bakeMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);

            ClearTo(fresh, new Color(0f, 0f, 0f, 0f));
            RenderTexture cur = fresh;
            RibbonBrush curBrush = brush;
            int drawn = 0;
            for (int pass = 0; pass < passes.Count; pass++)
            {
                DrawPass pp = passes[pass];
                RibbonBrush pb = pp.brush != null ? pp.brush : brush;
                // A pass whose brush does not write this channel is skipped. Example: an end piece
                // without a Height map draws nothing on the Height target.
                if (!BrushWrites(d, pb, t.ch)) continue;

                // Channel dials are per brush; re-set them when the brush changes.
                if (!ReferenceEquals(pb, curBrush) || (pp.brush != null && drawn == 0))
                {
                    // Uniforms are re-sent when the brush changes, and also before the first drawn
                    // pass when that pass carries a kit brush.
                    SetChannelUniforms(d, pb, t.ch);
                    curBrush = pb;
                }
                // Kit pieces draw without overlap dials.
                if (pp.brush != null) { bakeMat.SetFloat("_OvAlpha", 0f); bakeMat.SetFloat("_OvValue", 0f); }
                // Uploads only when the pass's curve differs from the one on the material.
                // Original, mirrored and kit curves each trigger an upload.
                if (!ReferenceEquals(uploadedCurve, pp.curve)) UploadCurve(d, pp.curve);
                SetPassUniforms(d, pp);

                // Ping-pong scratches: drawn pixels persist across passes.
                RenderTexture target = fresh;
                // The first drawn pass writes fresh with no accumulator. Each later pass copies
                // the current result into the other texture and draws while reading the current
                // one as _AccTex. Three passes go fresh, scratch, fresh, and cur always holds the
                // latest result.
                if (drawn++ == 0)
                {
                    bakeMat.SetFloat("_HasAcc", 0f);
                    bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
                }
                else
                {
                    if (scratch == null) scratch = Scratch(rt.width, rt.height);
                    target = (cur == fresh) ? scratch : fresh;
                    Graphics.Blit(cur, target); // keep disjoint pixels
                    bakeMat.SetTexture("_AccTex", cur);
                    bakeMat.SetFloat("_HasAcc", 1f);
                }

                RenderTexture.active = target;
                bakeMat.SetPass(0);
                DrawPartMesh(t.pm, mesh, m, subMesh);
                cur = target;
            }

            // Height/Normal blended over the composite of the layers below.
            bool blendBelow = d.blendBelow && t.layerIndex > 0 && (t.ch == PaintChannel.Height || t.ch == PaintChannel.Normal)
                || d.blendBelow && sharedDraw && (t.ch == PaintChannel.Height || t.ch == PaintChannel.Normal);
            // Blending below needs blendBelow and a Height or Normal channel. Outside a shared
            // draw it also needs a layer under this one. BelowComposite builds that layer stack,
            // and a shared draw folds in the target's own contents.
            if (blendBelow && t.layerIndex > 0) below = BelowComposite(t.chPm, t.layerIndex, PaintEngine.GetChannelBlankColor(t.ch));
            if (blendBelow && sharedDraw) below = VectorLayerBlend.BelowPlusLayer(resolveMat, below, rt, PaintEngine.GetChannelBlankColor(t.ch));

            resolveMat.SetTexture("_BelowTex", below != null ? below : Texture2D.blackTexture);
            resolveMat.SetFloat("_HasBelow", below != null ? 1f : 0f);
            // Height resolves around the display material's height base, and the other channels
            // around 0.5.
            resolveMat.SetFloat("_Base", t.ch == PaintChannel.Height ? HeightBase(t.part) : 0.5f);
            resolveMat.SetFloat("_Mode", (float)ModeOf(t.ch));
            // Opacity is clamped to 0..1. Mode and blank colour tell the resolve pass how to merge
            // the scratch into the layer.
            resolveMat.SetFloat("_Opacity", Mathf.Clamp01(d.opacity));
            resolveMat.SetVector("_Blank", PaintEngine.GetChannelBlankColor(t.ch));

            // A shared draw resolves through the vector layer's blend over the dilate mesh.
            // Otherwise pass 1 blits the result straight into the layer.
            if (sharedDraw)
                VectorLayerBlend.ResolveOver(resolveMat, cur, rt, MeshGhoster.DilateMeshFor(mesh), t.pm.SubMesh);
            else
                Graphics.Blit(cur, rt, resolveMat, 1);
        }
        finally
        {
            // Releases every temporary even when a draw throws. The layer texture itself stays
            // owned by its layer.
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(fresh);
            if (scratch != null) RenderTexture.ReleaseTemporary(scratch);
            if (below != null) RenderTexture.ReleaseTemporary(below);
        }

        // Pad across UV seams, outside the shared draw.
        Mesh padMesh = sharedDraw ? null : MeshGhoster.DilateMeshFor(mesh);
        // Pads painted texels across UV seams when a dilate mesh exists. Mips are regenerated only
        // when the texture has mips but does not build them itself.
        if (padMesh != null) CwDilate.Dilate(rt, padMesh, 0, 0, t.pm.SubMesh);

        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
        return true;
    }

    bool PrepareFill(RibbonPathData d, RibbonPathCurve curve, Transform root, out Bounds reach)
    {
        reach = new Bounds();
        // Falls back to a fill renderer on this GameObject. Without one, preparation fails with
        // its own message.
        if (fill == null) fill = GetComponent<RibbonPathFillRenderer>();
        if (fill == null)
        {
            lastProblem = "fill renderer not wired";
            return false;
        }
        if (curve == null || !curve.Usable) return false;

        RibbonPathCurve mirror = MirrorCurve(d, root);
        lastMirrored = mirror != null;
        lastHadOverlap = false;
        // The fill renderer gets the curve, the mirror (or null), width and depth, and returns the
        // reach. Ownership per part is recomputed only when preparation succeeds.
        bool ok = fill.Prepare(d, curve, mirror, WidthWorld(d, curve), DepthWorld(d, curve), out reach);
        if (ok && fillOwners != null) fillOwners.Compute(fill, paintEngine, layerManager);
        return ok;
    }

    bool RenderFillChannel(Target t, RibbonPathData d, RenderTexture rt)
    {
        // The fill renderer draws the channel into a temporary sized like the layer. This method
        // owns and releases it.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(t.pm);
        if (mesh == null || fill == null) return false;

        Matrix4x4 m = t.pm.gameObject.transform.localToWorldMatrix;
        int subMesh = Mathf.Clamp(t.pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        RenderTexture drawn = fill.DrawScratch(d, t.ch, mesh, m, subMesh, rt.width, rt.height, d.facingMin);
        if (drawn == null) return false;

        RenderTexture below = null;
        try
        {
            // Same blend rule as RenderChannel: Height or Normal only, and needs a layer below or
            // a shared draw.
            bool blendBelow = d.blendBelow && (t.layerIndex > 0 || sharedDraw)
                && (t.ch == PaintChannel.Height || t.ch == PaintChannel.Normal);
            if (blendBelow && t.layerIndex > 0) below = BelowComposite(t.chPm, t.layerIndex, PaintEngine.GetChannelBlankColor(t.ch));
            if (blendBelow && sharedDraw) below = VectorLayerBlend.BelowPlusLayer(resolveMat, below, rt, PaintEngine.GetChannelBlankColor(t.ch));

            resolveMat.SetTexture("_BelowTex", below != null ? below : Texture2D.blackTexture);
            resolveMat.SetFloat("_HasBelow", below != null ? 1f : 0f);
            resolveMat.SetFloat("_Base", t.ch == PaintChannel.Height ? HeightBase(t.part) : 0.5f);
            resolveMat.SetFloat("_Mode", (float)ModeOf(t.ch));
            // Fill opacity comes from the fill renderer's rule rather than the path's opacity
            // field.
            resolveMat.SetFloat("_Opacity", RibbonPathFillRenderer.FillOpacity(d));
            resolveMat.SetVector("_Blank", PaintEngine.GetChannelBlankColor(t.ch));

            if (sharedDraw)
                VectorLayerBlend.ResolveOver(resolveMat, drawn, rt, MeshGhoster.DilateMeshFor(mesh), t.pm.SubMesh);
            else
                Graphics.Blit(drawn, rt, resolveMat, 1);
        }
        finally
        {
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(drawn);
            if (below != null) RenderTexture.ReleaseTemporary(below);
        }

        Mesh padMesh = sharedDraw ? null : MeshGhoster.DilateMeshFor(mesh);
        if (padMesh != null) CwDilate.Dilate(rt, padMesh, 0, 0, t.pm.SubMesh);

        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
        return true;
    }

    // Linear half-float scratch, point-sampled and clamped, no mips.
    static RenderTexture Scratch(int w, int h)
    {
        // The half-float format keeps values outside 0..1 and fractional precision for the
        // accumulating passes. Callers release it with ReleaseTemporary.
        RenderTextureDescriptor desc = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf, 0)
        {
            sRGB = false,
            useMipMap = false,
            autoGenerateMips = false,
            msaaSamples = 1
        };
        RenderTexture rt = RenderTexture.GetTemporary(desc);
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        return rt;
    }

    static void ClearTo(RenderTexture rt, Color c)
    {
        // Clears colour only, not depth, and restores the previous active target.
        RenderTexture saved = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, c);
        RenderTexture.active = saved;
    }

    // Composite of the enabled layers below layerIndex, over the blank colour.
    // Caller releases the result.
    RenderTexture BelowComposite(PaintManager chPm, int layerIndex, Color blank)
    {
        // Example: layerIndex 3 composites layers 0, 1 and 2 in order, skipping disabled or
        // textureless ones. The start is the blank colour with zero alpha.
        var layers = chPm.LayersController.Layers;
        RenderTextureDescriptor desc = layers[layerIndex].RenderTexture.descriptor;
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        desc.depthBufferBits = 0;

        RenderTexture a = RenderTexture.GetTemporary(desc);
        RenderTexture b = RenderTexture.GetTemporary(desc);
        a.filterMode = FilterMode.Point;
        b.filterMode = FilterMode.Point;
        ClearTo(a, new Color(blank.r, blank.g, blank.b, 0f));

        RenderTexture cur = a;
        for (int i = 0; i < layerIndex && i < layers.Count; i++)
        {
            ILayer layer = layers[i];
            if (layer == null || !layer.Enabled || layer.RenderTexture == null) continue;
            RenderTexture next = cur == a ? b : a;
            resolveMat.SetTexture("_DstTex", cur);
            resolveMat.SetFloat("_LayerOpacity", layer.Opacity);
            Graphics.Blit(layer.RenderTexture, next, resolveMat, 0);
            cur = next;
        }

        // The ping-pong partner not holding the result is released. With nothing composited, b is
        // released and a is returned.
        RenderTexture.ReleaseTemporary(cur == a ? b : a);
        return cur;
    }

    // Height base the display material uses; 0.5 when it has none.
    public float HeightBase(int part)
    {
        // Falls back to 0.5 for an out-of-range part, a missing material or a material without
        // _HeightBase.
        if (paintEngine == null || part < 0 || part >= paintEngine.activePaintManagers.Count) return 0.5f;
        Material mat = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[part]);
        return mat != null && mat.HasProperty("_HeightBase") ? mat.GetFloat("_HeightBase") : 0.5f;
    }

    void SetChannelUniforms(RibbonPathData d, RibbonBrush brush, PaintChannel ch)
    {
        Texture2D tex = brush.Tex(ch);
        bool chip = brush.chipDriven;
        // A scalar of -1 tells the shader to sample the strip; chip-driven Metallic, Rough and AO
        // use a flat value instead.
        float scalar = chip ? ChipScalar(d, ch) : -1f;
        // A tintable chip-driven brush paints albedo from the tint alone.
        if (chip && ch == PaintChannel.Albedo && brush.tintable) tex = null;
        // A missing map becomes white, so the strip paints at full strength and colour comes from
        // the tint and amount.
        if (tex == null) tex = Texture2D.whiteTexture;

        bakeMat.SetFloat("_ScalarFill", scalar);
        bakeMat.SetTexture("_StripTex", tex);
        bakeMat.SetVector("_StripSize", new Vector4(tex.width, tex.height, 0f, 0f));
        bakeMat.SetTexture("_MaskTex", brush.maskTex != null ? brush.maskTex : Texture2D.whiteTexture);
        bakeMat.SetFloat("_HasMask", brush.maskTex != null ? 1f : 0f);
        bakeMat.SetFloat("_Mode", (float)ModeOf(ch));

        // Base amount is the brush's strip amount times the path's channel amount. The edge and
        // chip rules below may replace it.
        float amt = StripAmount(brush, ch) * d.ChannelAmount(ch);

        // Edge profile: Height takes the unsigned strip amount, Normal follows the
        // sign of the Height dial.
        bool edge = d.edgeProfile >= 0;
        // A negative edgeProfile turns the profile off and is sent as -1.
        bakeMat.SetFloat("_Edge", edge ? d.edgeProfile : -1f);
        bakeMat.SetFloat("_EdgeBand", stripEdgeBand);
        if (edge && ch == PaintChannel.Height)
            amt = Mathf.Abs(StripAmount(brush, ch)) * d.ChannelAmount(ch);
        if (edge && ch == PaintChannel.Normal)
            amt = Mathf.Abs(StripAmount(brush, ch)) * d.ChannelAmount(ch)
                * (d.ChannelAmount(PaintChannel.Height) < 0f ? -1f : 1f);

        // Chip scalar is signed in ChipAmount.
        if (chip && !edge) amt = ChipAmount(d, ch);
        // A generated normal follows the sign of the drawn height.
        else if (!edge && ch == PaintChannel.Normal && brush.normalGenerated
                 && brush.heightAmount * d.ChannelAmount(PaintChannel.Height) < 0f) amt = -amt;

        // Example: a non-chip brush with a generated normal, heightAmount 1 and a Height dial of
        // -0.5 gives a negative product, so the Normal amount is negated to match the carved
        // height.
        bakeMat.SetFloat("_Amount", amt);

        // A chip-driven brush that is not tintable paints with white; all others use the path tint
        // at full alpha.
        Color tint = (chip && !brush.tintable) ? Color.white
            : new Color(d.tint.r, d.tint.g, d.tint.b, 1f);
        bakeMat.SetColor("_Tint", tint);
        bakeMat.SetFloat("_NormalDX", brush.normalIsDirectX ? 1f : 0f);
        // The overlap value is channel specific: overlapHeight for Height, overlapNormal for
        // Normal, 0 otherwise.
        bakeMat.SetFloat("_OvAlpha", d.overlapAlpha);
        bakeMat.SetFloat("_OvValue", ch == PaintChannel.Height ? d.overlapHeight
            : ch == PaintChannel.Normal ? d.overlapNormal : 0);

        // Edge softness is clamped to 0.001..1.
        bakeMat.SetFloat("_EdgeSoft", Mathf.Clamp(brush.edgeSoftness, 0.001f, 1f));
        bakeMat.SetFloat("_FacingMin", d.facingMin);
    }

    /// <summary>
    /// Envelope along the curve: 1 through the body, down to taperScale at an
    /// end, easing through taperIn / taperOut as fractions of the span.
    /// Closed loops and stamp pieces carry none.
    /// </summary>
    public static float TaperAt(RibbonPathData d, RibbonPathCurve curve, float s)
    {
        if (d == null || curve == null) return 1f;
        if (curve.IsClosedLoop() || curve.stampPiece)
            return 1f;
        if (d.taperIn <= 1e-4f && d.taperOut <= 1e-4f) return 1f;

        float total = curve.length;
        float t0 = d.spanStart * total;
        float t1 = d.spanEnd * total;
        // s is normalised to the span and clamped. Example: taperIn 0.2, taperScale 0.3, t 0.1
        // gives SmoothStep of 0.5, which is 0.5, so the envelope is Lerp(0.3, 1, 0.5) = 0.65.
        float t = Mathf.Clamp01((s - t0) / Mathf.Max(1e-6f, t1 - t0));
        float floor = Mathf.Clamp01(d.taperScale);
        float w = 1f;

        if (d.taperIn > 1e-4f && t < d.taperIn)
            w = Mathf.Min(w, Mathf.Lerp(floor, 1f, Mathf.SmoothStep(0f, 1f, t / d.taperIn)));
        // Overlapping tapers take the smaller value, so a short span never rises above either
        // ramp.
        if (d.taperOut > 1e-4f && t > 1f - d.taperOut)
            w = Mathf.Min(w, Mathf.Lerp(floor, 1f, Mathf.SmoothStep(0f, 1f, (1f - t) / d.taperOut)));

        return Mathf.Max(0f, w);
    }

    void UploadCurve(RibbonPathData d, RibbonPathCurve curve)
    {
        uploadedCurve = curve;
        // Only the first 256 samples are uploaded. Slots past the last sample repeat it, so the
        // fixed-size arrays never hold stale data from an earlier curve.
        int n = Mathf.Min(curve.Count, StripMaxSeg);
        float reach = ReachWorld(d, curve);
        bool keepCorners = d.corner == 1 || d.corner == 2;

        for (int i = 0; i < StripMaxSeg; i++)
        {
            int j = Mathf.Min(i, Mathf.Max(0, n - 1));
            Vector3 c = curve.pos[j];
            Vector3 nf = curve.nrm[j];
            pathPos[i] = new Vector4(c.x, c.y, c.z, curve.arc[j]);
            pathNrm[i] = new Vector4(nf.x, nf.y, nf.z,
                keepCorners && curve.sharpAt[j] ? 1f : 0f);
            pathAux[i] = new Vector4(TaperAt(d, curve, curve.arc[j]), 0f, 0f, 0f);
        }

        for (int ck = 0; ck < StripChunk; ck++)
        {
            // Each chunk covers 16 samples plus the next chunk's first sample, so the segment
            // between chunks is inside one box. Example: n = 40 gives 0..16, 16..32 and 32..39,
            // and chunk 3 starts at 48 ≥ 39, so it gets the inverted empty box.
            int from = ck * StripMaxSeg / StripChunk;
            int to = Mathf.Min(n - 1, from + StripMaxSeg / StripChunk);
            if (from >= n - 1)
            {
                chunkMin[ck] = new Vector4(1e30f, 1e30f, 1e30f, 0f);
                chunkMax[ck] = new Vector4(-1e30f, -1e30f, -1e30f, 0f);
                continue;
            }
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = -lo;
            for (int i = from; i <= to; i++)
            {
                lo = Vector3.Min(lo, curve.pos[i]);
                hi = Vector3.Max(hi, curve.pos[i]);
            }
            chunkMin[ck] = lo - Vector3.one * reach;
            chunkMax[ck] = hi + Vector3.one * reach;
        }

        bakeMat.SetVectorArray("_PathPos", pathPos);
        bakeMat.SetVectorArray("_PathNrm", pathNrm);
        bakeMat.SetVectorArray("_PathAux", pathAux);
        bakeMat.SetVectorArray("_ChunkMin", chunkMin);
        bakeMat.SetVectorArray("_ChunkMax", chunkMax);
        bakeMat.SetFloat("_Width", WidthWorld(d, curve));
        bakeMat.SetFloat("_DepthLimit", DepthWorld(d, curve));
        // Only corner modes 1 and 2 reach the shader. Any other value, including 3, is sent as 0.
        bakeMat.SetFloat("_Corner", d.corner == 1 ? 1f : d.corner == 2 ? 2f : 0f);

        // A mirrored curve and a flipped stamp each reverse the across direction.
        bakeMat.SetFloat("_FlipAcross", ((d.flipAcross != curve.mirrored) != curve.stampFlip) ? 1f : 0f);
    }

    void SetPassUniforms(RibbonPathData d, DrawPass p)
    {
        RibbonPathLayout lay = p.layout;
        // Segment and piece bounds go as floats. The loop length is sent only for closed loops and
        // is 0 otherwise.
        bakeMat.SetFloat("_SegFrom", p.segFrom);
        bakeMat.SetFloat("_SegTo", p.segTo);

        bakeMat.SetFloat("_PieceFrom", p.pieceFrom);
        bakeMat.SetFloat("_PieceTo", p.pieceTo);
        bakeMat.SetFloat("_Closed", p.closedLoop ? 1f : 0f);
        bakeMat.SetFloat("_LoopLen", p.closedLoop ? p.curve.length : 0f);

        bakeMat.SetVector("_BoundsMin", p.bmin);
        bakeMat.SetVector("_BoundsMax", p.bmax);
        // Layout values for run start, caps, tiling, split and slide come from the pass's
        // precomputed RibbonPathLayout.
        bakeMat.SetFloat("_RunStart", lay.runStart);
        bakeMat.SetFloat("_CapS", lay.capS);
        bakeMat.SetFloat("_CapE", lay.capE);
        bakeMat.SetFloat("_TileLen", lay.tileLen);
        bakeMat.SetFloat("_TileCount", lay.tileCount);
        bakeMat.SetFloat("_TileGap", lay.tileGap);
        bakeMat.SetVector("_USplit", new Vector4(lay.uA, lay.uB, 0f, 0f));
        bakeMat.SetFloat("_MirrorTiles", lay.mirror ? 1f : 0f);
        bakeMat.SetFloat("_Slide", lay.slide);
        // Packs across scale (floored at 0.05), across mode 1, mirror and stagger flags into one
        // vector.
        bakeMat.SetVector("_Across", new Vector4(
            Mathf.Max(0.05f, lay.across),
            lay.acrossMode == 1 ? 1f : 0f,
            lay.acrossMirror ? 1f : 0f,
            lay.acrossStagger ? 1f : 0f));
    }

    // ---------------------------------------------------------------------
    // Stamp opacity.

    /// <summary>
    /// Prepares the strip passes for an opacity-only draw (see DrawStampOpacityScratch).
    /// </summary>
    public bool PrepareStampOpacity(RibbonPathData d, RibbonBrush brush,
        RibbonPathCurve curve, Transform root, out Bounds reach)
    {
        reach = new Bounds();
        if (d == null || brush == null || !brush.IsUsable()) return false;
        if (!EnsureMaterials()) return false;
        // Forces a curve upload on the next draw, and clears bakeAllowed so the stamp draw is not
        // limited by the piece lock. Steep coverage is recomputed for these passes.
        uploadedCurve = null;
        bool ok = PreparePasses(d, brush, curve, root, out reach);
        bakeAllowed.Clear();
        ComputeSteep(d, ok);
        return ok;
    }

    /// <summary>Steep coverage for the strip passes now prepared; cleared when
    /// not a strip bake or the path does not skip steep parts.</summary>
    void ComputeSteep(RibbonPathData d, bool strip)
    {
        // Resets the steep counter. Coverage is cleared unless this is a strip bake of a path that
        // skips steep parts; otherwise it is built from the distinct curves of the passes and the
        // allowed pieces.
        lastPartsSteepOut = 0;
        if (steepReach == null) return;
        if (!strip || d == null || !d.steepSkip) { steepReach.Clear(); return; }
        List<RibbonPathCurve> cs = new List<RibbonPathCurve>();
        for (int i = 0; i < passes.Count; i++)
            if (passes[i].curve != null && !cs.Contains(passes[i].curve)) cs.Add(passes[i].curve);
        steepReach.Compute(d, cs, bakeAllowed);
    }

    void DrawPartMesh(PaintManager pm, Mesh mesh, Matrix4x4 m, int submesh)
    {
        // Steep limiting and the piece lock draw only the triangles they allow.
        if (steepReach != null && steepReach.limiting && steepReach.Draw(pm, mesh, m, submesh)) return;
        if (bakeAllowed.Count > 0 && pieceLock != null && pieceLock.DrawFiltered(pm, mesh, m, submesh, bakeAllowed)) return;
        Graphics.DrawMeshNow(mesh, m, submesh);
    }

    /// <summary>
    /// Strip opacity of the prepared passes into a fresh temporary - callers own release.
    /// Nothing is written to any layer.
    /// </summary>
    public RenderTexture DrawStampOpacityScratch(RibbonPathData d, RibbonBrush brush,
        PaintManager pm, int width, int height)
    {
        // Needs prepared passes, normally from PrepareStampOpacity. Returns null on missing inputs
        // or mesh.
        if (d == null || brush == null || pm == null || passes.Count == 0) return null;
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return null;

        Matrix4x4 m = pm.gameObject.transform.localToWorldMatrix;
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // White strip with scalar fill from pbrOpacity, mode 1, amount 1, no edge profile and full
        // overlap alpha, so only coverage and mask shape the result.
        bakeMat.SetTexture("_StripTex", Texture2D.whiteTexture);
        bakeMat.SetVector("_StripSize", new Vector4(4f, 4f, 0f, 0f));
        bakeMat.SetTexture("_MaskTex", brush.maskTex != null ? brush.maskTex : Texture2D.whiteTexture);
        bakeMat.SetFloat("_HasMask", brush.maskTex != null ? 1f : 0f);
        bakeMat.SetFloat("_Mode", 1f);
        bakeMat.SetFloat("_Amount", 1f);
        bakeMat.SetFloat("_ScalarFill", Mathf.Clamp01(d.pbrOpacity));
        bakeMat.SetFloat("_Edge", -1f);
        bakeMat.SetFloat("_EdgeBand", stripEdgeBand);
        bakeMat.SetColor("_Tint", Color.white);
        bakeMat.SetFloat("_NormalDX", 0f);
        bakeMat.SetFloat("_OvAlpha", 1f);
        bakeMat.SetFloat("_OvValue", 0f);
        bakeMat.SetFloat("_EdgeSoft", Mathf.Clamp(brush.edgeSoftness, 0.001f, 1f));
        bakeMat.SetFloat("_FacingMin", d.facingMin);
        bakeMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);

        RenderTexture fresh = Scratch(width, height);
        RenderTexture scratch = null;
        ClearTo(fresh, new Color(0f, 0f, 0f, 0f));
        RenderTexture cur = fresh;

        for (int pass = 0; pass < passes.Count; pass++)
        {
            DrawPass pp = passes[pass];
            RibbonBrush pb = pp.brush != null ? pp.brush : brush;
            // Each kit piece uses its own brush's mask.
            bakeMat.SetTexture("_MaskTex", pb.maskTex != null ? pb.maskTex : Texture2D.whiteTexture);
            bakeMat.SetFloat("_HasMask", pb.maskTex != null ? 1f : 0f);
            if (!ReferenceEquals(uploadedCurve, pp.curve)) UploadCurve(d, pp.curve);
            SetPassUniforms(d, pp);

            RenderTexture target = fresh;
            // Unlike RenderChannel, every pass draws here, so accumulation starts at pass 0 and
            // the ping-pong mirrors the channel bake.
            if (pass == 0)
            {
                bakeMat.SetFloat("_HasAcc", 0f);
                bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
            }
            else
            {
                if (scratch == null) scratch = Scratch(width, height);
                target = (cur == fresh) ? scratch : fresh;
                Graphics.Blit(cur, target);
                bakeMat.SetTexture("_AccTex", cur);
                bakeMat.SetFloat("_HasAcc", 1f);
            }

            RenderTexture.active = target;
            bakeMat.SetPass(0);
            DrawPartMesh(pm, mesh, m, subMesh);
            cur = target;
        }

        RenderTexture.active = null;

        uploadedCurve = null;
        // The caller owns cur; the other texture is released. Example: two passes end in scratch,
        // so fresh is released.
        if (scratch != null && scratch != cur) RenderTexture.ReleaseTemporary(scratch);
        if (cur != fresh) RenderTexture.ReleaseTemporary(fresh);
        return cur;
    }

    // ---------------------------------------------------------------------
    // Helpers.

    // Cheap rejection of parts whose renderer bounds miss the reach box.
    public static bool PartReaches(PaintManager pm, Bounds reach)
    {
        // Zero-size bounds come from a failed preparation, so nothing is reached.
        if (reach.size == Vector3.zero) return false;
        Renderer r = pm.gameObject.GetComponent<Renderer>();
        // No renderer to ask means no basis to reject on.
        if (r == null) return true;
        return r.bounds.Intersects(reach);
    }

    /// <summary>
    /// Number of covered pixels (alpha above half) the path's strip would raster
    /// over all reached parts, at res x res. Nothing is written to any layer.
    /// </summary>
    public int DryRunCoverage(RibbonPathData d, RibbonPathCurve curve, Transform root,
        int res, out int partsReached, out int passCount)
    {
        // Returns -1 when it cannot prepare. Passes draw straight into one cleared texture per
        // part with no accumulation, and go through DrawMeshNow without the steep or piece-lock
        // filters.
        partsReached = 0;
        passCount = 0;
        if (d == null || curve == null || !curve.Usable || paintEngine == null) return -1;
        if (!EnsureMaterials()) return -1;
        ResolveWiring();

        RibbonBrush brush = library != null ? library.Find(d.brushName) : null;
        if (brush == null || !brush.IsUsable()) return -1;

        Bounds reach;
        if (!PreparePasses(d, brush, curve, root, out reach)) return -1;
        passCount = passes.Count;

        // The brush's reference texture stands in for all channels, and the dial and tint uniforms
        // are left as they were.
        Texture2D strip = brush.ReferenceTexture();
        bakeMat.SetTexture("_StripTex", strip);
        bakeMat.SetVector("_StripSize", new Vector4(strip.width, strip.height, 0f, 0f));
        bakeMat.SetTexture("_MaskTex", brush.maskTex != null ? brush.maskTex : Texture2D.whiteTexture);
        bakeMat.SetFloat("_HasMask", brush.maskTex != null ? 1f : 0f);
        bakeMat.SetFloat("_Mode", 1f);
        bakeMat.SetFloat("_Amount", 1f);
        bakeMat.SetFloat("_ScalarFill", -1f);
        bakeMat.SetFloat("_Edge", d.edgeProfile >= 0 ? d.edgeProfile : -1f);
        bakeMat.SetFloat("_EdgeBand", stripEdgeBand);
        bakeMat.SetFloat("_OvAlpha", 1f);
        bakeMat.SetFloat("_OvValue", 0f);
        bakeMat.SetFloat("_EdgeSoft", Mathf.Clamp(brush.edgeSoftness, 0.001f, 1f));
        bakeMat.SetFloat("_FacingMin", d.facingMin);
        // No accumulation between passes here.
        bakeMat.SetFloat("_HasAcc", 0f);
        bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);

        int covered = 0;
        // An 8-bit target, so alpha above 127 counts as over half covered. Example: res 256 reads
        // 65 536 pixels per part.
        RenderTexture rt = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32);
        Texture2D px = new Texture2D(res, res, TextureFormat.RGBA32, false);
        RenderTexture saved = RenderTexture.active;
        try
        {
            uploadedCurve = null;

            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
            {
                PaintManager pm = paintEngine.activePaintManagers[p];
                if (pm == null || !pm.Initialized) continue;
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(p)) continue;
                if (!PartReaches(pm, reach)) continue;

                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (mesh == null) continue;
                Matrix4x4 m = pm.gameObject.transform.localToWorldMatrix;
                int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
                bakeMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);

                RenderTexture.active = rt;
                GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
                for (int pass = 0; pass < passes.Count; pass++)
                {
                    if (!ReferenceEquals(uploadedCurve, passes[pass].curve))
                        UploadCurve(d, passes[pass].curve);
                    SetPassUniforms(d, passes[pass]);
                    bakeMat.SetPass(0);
                    Graphics.DrawMeshNow(mesh, m, subMesh);
                }
                // Reads back the active target, which is rt, so it must run while rt is still
                // active.
                px.ReadPixels(new Rect(0, 0, res, res), 0, 0, false);
                px.Apply(false);
                Color32[] cols = px.GetPixels32();
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i].a > 127) covered++;
                // Counts every part rasterised, even one with no covered pixels.
                partsReached++;
            }
        }
        finally
        {
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rt);
            // Restores the previous target and frees both the temporary and the readback texture
            // even when a draw throws.
            Destroy(px);
        }
        return covered;
    }
}
