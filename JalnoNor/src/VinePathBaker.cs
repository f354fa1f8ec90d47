/*
 * Bakes a grown vine network into a model's paint layers, with live previews and committed bakes.
 * BuildBatches packs the strands and leaves into fixed-size sample batches, each with per-chunk
 * culling boxes, and adds a mirrored copy when symmetry allows. Bake then makes one Target per
 * part and channel and either renders it through RenderChannel or clears it. RenderChannel runs
 * the bake shader batch by batch into scratch targets, then a resolve pass writes into the layer.
 * Bake records the (part, channel) keys in `written` and, for previews, in `uncommitted`. The
 * shared `batches` list must be filled by BuildBatches before RenderChannel, SetBatchUniforms or
 * DryRunCoverage read it.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using XDPaint;
using XDPaint.Core.Layers;
using PaintIn3D;
using UnityEngine;

/// <summary>
/// Draws a vine network into the model's paint: albedo, and optionally normal,
/// rough and height, each into a layer of its own per part, with one coalesced
/// undo for a committed bake.
///
/// The network is packed into sample batches of (position, normal, aux) and
/// every channel takes its own pass through the bake shader, then a resolve
/// pass writes the result into the target layer.
///
/// It also answers the dry run (`DryRunCoverage`): how many pixels the network
/// writes once drawn on a scratch target.
/// </summary>
public class VinePathBaker : MonoBehaviour
{
    /// <summary>
    /// Bake, RemoveLayersOf and DryRunCoverage need this; the index of a manager in its
    /// activePaintManagers list is the part number inside every key.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Holds the colour layers, which carry the albedo channel, and supplies the tape guard wrapped
    /// around every layer write.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// When unset, ResolveWiring looks it up in the scene; without it no channel layer is resolved,
    /// and RemoveLayersOf leaves channel layers alone.
    /// </summary>
    public ChannelLayerManager channelLayers;
    /// <summary>Optional. Aligned after a channel layer is created.</summary>
    public LayerChannelLink channelLink;
    /// <summary>
    /// Read only by NameTaken, so layer names stay distinct from other stored paths.
    /// </summary>
    public VinePathStore store;
    /// <summary>
    /// BuildBatches refuses to pack without a stem brush; SetBatchUniforms reads the leaf brush for
    /// leaf batches.
    /// </summary>
    public VineBrushes brushes;
    /// <summary>
    /// Found in the scene by MirrorOn when left unset.
    /// </summary>
    public SymmetrySettings symmetry;

    /// <summary>Every bake registers the reach of the layers it writes here.</summary>
    public VectorReachLog reachLog;
    /// <summary>
    /// Gives a path its first name, through UniqueLayerName, once a bake has something to draw.
    /// </summary>
    public string layerBaseName = "Vine";
    /// <summary>
    /// Tag passed to the engine's undo coalescing for committed bakes.
    /// </summary>
    public string undoTag = "vine-path";
    /// <summary>
    /// Lets a bake switch the engine's PBR display on after it writes a non-albedo channel.
    /// </summary>
    public bool showPbrOnBake = true;
    /// <summary>Stems and leaves are each their own strip; this keeps stems in or out.</summary>
    public bool bakeStems = true;
    /// <summary>Every Nth slice of a stem becomes a sample (tendrils take every slice).</summary>
    public int stemStride = 2;

    /// <summary>
    /// Built once by EnsureMaterials, hidden and kept out of saving, and destroyed in OnDestroy.
    /// </summary>
    private Material bakeMat;
    /// <summary>
    /// Pass 0 composites layers in BelowComposite; pass 1 resolves accumulated batches into a
    /// layer.
    /// </summary>
    private Material resolveMat;

    /// <summary>path -> the (part, channel) keys whose layers carry this path's work.</summary>
    private readonly Dictionary<VinePathData, HashSet<int>> written =
        new Dictionary<VinePathData, HashSet<int>>();
    /// <summary>Keys a bake has changed but not committed - a live preview.</summary>
    private readonly Dictionary<VinePathData, HashSet<int>> uncommitted =
        new Dictionary<VinePathData, HashSet<int>>();

    /// <summary>
    /// Counts every Bake call, including those handed to a vector layer; `commits` counts only
    /// committing ones.
    /// </summary>
    public int bakes;
    public int commits;
    /// <summary>
    /// Statistics of the last bake. `lastDraws` is reset at the start of Bake and grows by one for
    /// each mesh draw that RenderChannel issues.
    /// </summary>
    public int lastBatches;
    public int lastDraws;
    public int lastPartsDrawn;
    public int lastLayersWritten;
    /// <summary>
    /// Empty after a successful bake; otherwise a short reason set by EnsureMaterials, by Bake, or
    /// copied from a vector layer.
    /// </summary>
    public string lastProblem = "";
    /// <summary>
    /// Set when a channel was meant to be drawn but its channel manager was not yet ready, so that
    /// cell was skipped.
    /// </summary>
    public bool pendingChannels;
    public float lastMs;

    /// <summary>When set, the bake draws into the channel stacks without keeping a
    /// per-path record of its own.</summary>
    public bool sharedDraw;

    /// <summary>Optional. Every (part, channel) key a bake draws is added here too.</summary>
    public HashSet<int> sharedWritten;

    /// <summary>True when the last packed network included the mirrored copy.</summary>
    public bool lastMirrored;

    /// <summary>
    /// Recomputed by every BuildBatches call from the path thickness, the model size and the stem
    /// brush aspect.
    /// </summary>
    private float tileLen = 1f;
    /// <summary>
    /// Recomputed by every BuildBatches call as 0.003 of the model size; it is the smallest depth
    /// margin a culling box gets.
    /// </summary>
    private float depthMin = 0.001f;

    /// <summary>Batch kinds: stem samples and leaf samples.</summary>
    public const int KindStem = 0;
    /// <summary>
    /// Stems and leaves never share a batch; SetBatchUniforms picks brush, end rounding and U mode
    /// from this.
    /// </summary>
    public const int KindLeaf = 1;

    /// <summary>The per-dispatch cap the shader's arrays are sized for. A bigger
    /// network is several dispatches of the same material.</summary>
    public const int MaxSamples = 256;

    /// <summary>Culling boxes per batch and samples per box.</summary>
    private const int ChunkCount = 16;
    /// <summary>
    /// 16 boxes of 16 samples cover all 256 slots of a batch, so every sample falls in some box.
    /// </summary>
    private const int ChunkSize = 16;

    /// <summary>
    /// Builds each material at most once. The shader is tried from Resources first and by name
    /// second; if neither is found, lastProblem is set and false makes the caller stop before
    /// drawing.
    /// </summary>
    bool EnsureMaterials()
    {
        if (bakeMat == null)
        {
            Shader s = Resources.Load<Shader>("Shaders/VinePathBake");
            if (s == null) s = Shader.Find("Hidden/SMP/VinePathBake");
            if (s == null)
            {
                lastProblem = "bake shader missing";
                Debug.LogError("[VinePath] Shader Hidden/SMP/VinePathBake not found " +
                               "(Assets/Resources/Shaders/VinePathBake.shader).");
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
                Debug.LogError("[VinePath] Shader Hidden/SMP/RibbonPathResolve not found " +
                               "(it ships with the Ribbon Path tool).");
                return false;
            }
            resolveMat = new Material(s);
            resolveMat.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    /// <summary>
    /// Releases the two runtime materials that EnsureMaterials created.
    /// </summary>
    void OnDestroy()
    {
        if (bakeMat)    Destroy(bakeMat);
        if (resolveMat) Destroy(resolveMat);
    }

    /// <summary>
    /// Fills in the channel stack manager from the scene if it was left empty and makes sure the
    /// brushes have built their textures before any batch reads them.
    /// </summary>
    void ResolveWiring()
    {
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (brushes != null) brushes.EnsureBuilt();
    }

    /// <summary>(part index, channel) -> a plain int the undo frames can hold.</summary>
    public static int Key(int part, PaintChannel ch) { return part * 8 + (int)ch; }

    /// <summary>The shader mode for a channel.</summary>
    public static int ModeOf(PaintChannel ch)
    {
        // These values go to both the bake and resolve materials as `_Mode`; rough, and any other
        // channel, falls through to 1.
        if (ch == PaintChannel.Albedo) return 2;
        if (ch == PaintChannel.Height) return 3;
        if (ch == PaintChannel.Normal) return 4;
        return 1;
    }

    /// <summary>The channels a path is willing to paint. Normal and height need relief.</summary>
    public List<PaintChannel> ActiveChannels(VinePathData d)
    {
        // Order follows the flags, not Channels. Normal and height are dropped while |relief| is
        // at most 0.0001, because their amounts are scaled by relief in SetBatchUniforms.
        List<PaintChannel> o = new List<PaintChannel>();
        if (d == null) return o;
        if (d.writeColor) o.Add(PaintChannel.Albedo);
        if (d.writeNormal && Mathf.Abs(d.relief) > 0.0001f) o.Add(PaintChannel.Normal);
        if (d.writeRough) o.Add(PaintChannel.Rough);
        if (d.writeHeight && Mathf.Abs(d.relief) > 0.0001f) o.Add(PaintChannel.Height);
        return o;
    }

    /// <summary>
    /// A name no other path and no colour layer holds - `wanted`, `wanted 2`, ...
    /// </summary>
    public string UniqueLayerName(string wanted, VinePathData self)
    {
        // With "Vine" and "Vine 2" already taken, this returns "Vine 3". If every suffix up to 998
        // is taken, the wanted name comes back unchanged.
        if (!NameTaken(wanted, self)) return wanted;

        for (int n = 2; n < 999; n++)
        {
            string trial = wanted + " " + n;
            if (!NameTaken(trial, self)) return trial;
        }
        return wanted;
    }

    /// <summary>
    /// The path itself is skipped, so a path keeps its own name. Only stored paths and colour
    /// layers are checked; channel stacks are not.
    /// </summary>
    bool NameTaken(string name, VinePathData self)
    {
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                VinePathData o = store.items[i];
                if (o != null && o != self && o.layerName == name) return true;
            }
        }

        if (layerManager != null && layerManager.HasLayers() &&
            layerManager.FindLayerByName(name) >= 0) return true;

        return false;
    }

    /// <summary>The colour layer the path paints: found by its handle first, and by
    /// its name where there is no handle. Created only while `create`, without
    /// changing which layer is active.</summary>
    public int ResolveColorLayer(VinePathData d, bool create)
    {
        if (d == null || layerManager == null || !layerManager.HasLayers()) return -1;

        // The stored handle survives reordering of layers, so it is tried before the name. A match
        // found by name is cached as the handle for the next call.
        int li = d.colorLayerHandle != null ? layerManager.IndexOfLayer(d.colorLayerHandle) : -1;
        if (li < 0 && !string.IsNullOrEmpty(d.layerName))
        {
            int byName = layerManager.FindLayerByName(d.layerName);
            if (byName >= 0)
            {
                li = byName;
                d.colorLayerHandle = layerManager.GetLayerHandle(li);
            }
        }

        // With `create` false, a missing layer returns -1, which Bake and RemoveLayersOf treat as
        // nothing to touch.
        if (li >= 0 || !create) return li;

        // The previously active layer is remembered by handle, not by index, because adding a
        // layer can shift indices.
        int prevActive = layerManager.GetActiveLayerIndex();
        object prevHandle = prevActive >= 0 ? layerManager.GetLayerHandle(prevActive) : null;

        // Relies on AddLayer making the new layer the active one; its index is read straight back.
        layerManager.AddLayer();
        li = layerManager.GetActiveLayerIndex();
        if (li < 0) return -1;

        layerManager.RenameLayer(li, d.layerName);
        d.colorLayerHandle = layerManager.GetLayerHandle(li);

        // Gives the user's selection back to the previously active layer, unless that layer is the
        // new one.
        int prevIdx = prevHandle != null ? layerManager.IndexOfLayer(prevHandle) : -1;
        if (prevIdx >= 0 && prevIdx != li) layerManager.SetActiveLayer(prevIdx);

        // Looked up again by handle, since restoring the active layer may have changed indices.
        return layerManager.IndexOfLayer(d.colorLayerHandle);
    }

    /// <summary>The layer of a channel stack carrying the path, found by the path's
    /// layer name and created the same way while `create`.</summary>
    public int ResolveChannelLayer(VinePathData d, int part, PaintChannel ch, bool create)
    {
        if (d == null || channelLayers == null || string.IsNullOrEmpty(d.layerName)) return -1;

        // Channel layers are matched by the path's layer name only; there is no stored handle for
        // them.
        int found = channelLayers.FindLayerByName(part, ch, d.layerName);
        if (found >= 0 || !create) return found;
        // A layer can only be added to a stack that already exists for this part and channel.
        if (!channelLayers.HasStack(part, ch)) return -1;

        int prevActive = channelLayers.GetActiveLayerIndex(part, ch);
        object prevHandle = prevActive >= 0 ? channelLayers.GetLayerHandle(part, ch, prevActive) : null;

        int li = channelLayers.AddLayer(part, ch);
        if (li < 0) return -1;

        object handle = channelLayers.GetLayerHandle(part, ch, li);
        channelLayers.RenameLayer(part, ch, li, d.layerName);

        // The link is found in the scene on first need; aligning runs right after the layer is
        // added and named.
        if (channelLink == null) channelLink = FindObjectOfType<LayerChannelLink>(true);
        if (channelLink != null) channelLink.AlignStackNow(part, ch);

        // Restores the previously active layer of this stack, found again by handle.
        int prevIdx = prevHandle != null ? channelLayers.IndexOfLayer(part, ch, prevHandle) : -1;
        if (prevIdx >= 0) channelLayers.SetActiveLayer(part, ch, prevIdx);

        // Returned through the handle because alignment and the restore can move the new layer.
        return channelLayers.IndexOfLayer(part, ch, handle);
    }

    // ------------------------------------------------------------------
    // Deleting: every layer this path made comes off; a channel layer that
    // cannot be removed is cleared instead.
    // ------------------------------------------------------------------

    /// <summary>Removes the path's layers, or rebuilds the vector layer that owns it.</summary>
    public void RemoveLayersOf(VinePathData d)
    {
        // The per-path records are dropped before anything else, so the next bake of this path
        // counts as fresh.
        written.Remove(d);
        uncommitted.Remove(d);
        if (d == null || string.IsNullOrEmpty(d.layerName)) return;

        // A path owned by the active vector layer has no layers of its own; that layer rebuilds
        // with the path passed in, and listeners get an empty area.
        if (VectorLayer.Owns(d.layerName))
        {
            VectorLayer.Active.Rebuild(true, d);
            VectorStackPropagator.Notify(d.layerName, default(Bounds), false);
            return;
        }

        // The reach log gives back the area this path last covered, so listeners know which region
        // changed.
        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        Bounds left;
        bool had = reachLog.Remove(d.layerName, out left);
        VectorStackPropagator.Notify(d.layerName, left, had);

        ResolveWiring();

        // The colour layer is removed only when the manager allows removal; the handle is cleared
        // in either case.
        int li = ResolveColorLayer(d, false);
        if (li >= 0 && layerManager != null && layerManager.CanRemoveLayer()) layerManager.RemoveLayer(li);
        d.colorLayerHandle = null;

        // Albedo is skipped in the loop below because the colour layer above carries it.
        if (paintEngine == null || channelLayers == null) return;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
            for (int c = 0; c < Channels.Length; c++)
            {
                PaintChannel ch = Channels[c];
                if (ch == PaintChannel.Albedo) continue;

                int cl = channelLayers.FindLayerByName(p, ch, d.layerName);
                // A channel layer that cannot be removed is cleared, so nothing of the path stays
                // visible.
                if (cl >= 0 && !channelLayers.RemoveLayer(p, ch, cl)) channelLayers.ClearLayer(p, ch, cl);
            }
    }

    /// <summary>True once any path has a change that has not been committed.</summary>
    public bool HasUncommitted()
    {
        // An entry whose set is empty does not count, since ForgetUncommitted clears sets rather
        // than removing them.
        foreach (KeyValuePair<VinePathData, HashSet<int>> kv in uncommitted)
            if (kv.Value != null && kv.Value.Count > 0) return true;

        return false;
    }

    public void ForgetUncommitted(VinePathData d)
    {
        HashSet<int> placed;
        // Clears the set but keeps the entry, so the path still has a preview record, though an
        // empty one.
        if (d != null && uncommitted.TryGetValue(d, out placed) && placed != null) placed.Clear();
    }

    /// <summary>True once a bake has drawn into this path's layers.</summary>
    public bool HasRecord(VinePathData d) { return d != null && written.ContainsKey(d); }

    /// <summary>True while a live (uncommitted) preview is on screen for this path.</summary>
    public bool HasUncommitted(VinePathData d)
    {
        HashSet<int> u;
        return d != null && uncommitted.TryGetValue(d, out u) && u != null && u.Count > 0;
    }

    /// <summary>
    /// Forget every record of what this session drew.
    /// </summary>
    public void ForgetAll()
    {
        // Drops every record, so the next bake of any path is treated as fresh.
        written.Clear();
        uncommitted.Clear();
    }

    /// <summary>Drop state for a path the store no longer keeps.</summary>
    public void Prune(List<VinePathData> live)
    {
        // Paths are collected first and removed afterwards, because a dictionary cannot change
        // while it is being enumerated. A null `live` drops every path.
        List<VinePathData> gone = new List<VinePathData>();

        foreach (KeyValuePair<VinePathData, HashSet<int>> kv in written)
            if (live == null || !live.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (KeyValuePair<VinePathData, HashSet<int>> kv in uncommitted)
            if ((live == null || !live.Contains(kv.Key)) && !gone.Contains(kv.Key)) gone.Add(kv.Key);

        for (int i = 0; i < gone.Count; i++)
        {
            written.Remove(gone[i]);
            uncommitted.Remove(gone[i]);
        }
    }

    // ------------------------------------------------------------------
    // Packing the network into GPU batches
    // ------------------------------------------------------------------

    class Batch
    {
        public int kind;
        /// <summary>
        /// Number of loaded slots; Put writes at this index, and FinishBatch pads the rest.
        /// </summary>
        public int samples;
        /// <summary>(pos, arc), (normal, vary), (width, break, pieceLen, flip).</summary>
        public readonly Vector4[] pos = new Vector4[MaxSamples];
        public readonly Vector4[] nrm = new Vector4[MaxSamples];
        public readonly Vector4[] aux = new Vector4[MaxSamples];
        /// <summary>A box per 16 samples - the kernel searches only these.</summary>
        public readonly Vector4[] cmin = new Vector4[ChunkCount];
        public readonly Vector4[] cmax = new Vector4[ChunkCount];
        /// <summary>
        /// Union of the chunk boxes; stays zero-size when no chunk holds a segment, and
        /// BuildBatches then drops the batch.
        /// </summary>
        public Bounds bounds;
    }

    /// <summary>
    /// Shared output of BuildBatches, read by RenderChannel and DryRunCoverage; every build clears
    /// it first.
    /// </summary>
    private readonly List<Batch> batches = new List<Batch>();

    Batch NewBatch(int kind)
    {
        Batch b = new Batch();
        b.kind = kind;
        batches.Add(b);
        return b;
    }

    /// <summary>
    /// Depth margin per unit of width, used both for the culling boxes in FinishBatch and by the
    /// shader.
    /// </summary>
    public float depthScale = 0.75f;
    /// <summary>
    /// Sent to the shader as `_FacingMin`.
    /// </summary>
    public float facingMin = 0.1f;

    static void Put(Batch b, Vector3 p, Vector3 n, float arc, float width,
                    float vary, float pieceLen, bool flip)
    {
        // Put does not check the batch size; AddStem starts a new batch when one is full, and
        // PackStrand and PackLeaf leave room for at least three samples. The break flag always
        // starts at 0.
        int i = b.samples++;
        b.pos[i] = new Vector4(p.x, p.y, p.z, arc);
        b.nrm[i] = new Vector4(n.x, n.y, n.z, vary);
        b.aux[i] = new Vector4(width, 0f, pieceLen, flip ? 1f : 0f);
    }

    static void Gap(Batch b)
    {
        // Marking the last sample as a break keeps the shader from joining it to the next strand
        // or leaf packed after it in the same batch.
        if (b.samples > 0) b.aux[b.samples - 1].y = 1f;
    }

    /// <summary>One sample for slice `i` of a stem, with `arc` carried along the way.</summary>
    void AddStem(VineStrand s, int i, ref Batch cur, ref float arc,
                 ref Vector3 prev, ref bool first)
    {
        // Arc is the world distance between the samples actually emitted, not between every slice,
        // so striding does not stretch the strip texture.
        if (!first) arc += (s.pos[i] - prev).magnitude;
        // The check runs before Put, so a full batch hands over at exactly 256 samples and slots
        // 254 and 255 are its last two.
        if (cur.samples >= MaxSamples)
        {
            // Continue the ribbon into a fresh batch: the last two samples are
            // repeated so the stem stays one run.
            Batch n = NewBatch(KindStem);
            // Repeating the last two samples lets the new batch start on the same segment. Their
            // break flags are reset so the run continues, and because arc travels in pos.w, the
            // texture carries on where it stopped.
            n.pos[0] = cur.pos[254]; n.nrm[0] = cur.nrm[254]; n.aux[0] = cur.aux[254];
            n.pos[1] = cur.pos[255]; n.nrm[1] = cur.nrm[255]; n.aux[1] = cur.aux[255];
            n.aux[0].y = 0f; n.aux[1].y = 0f;
            n.samples = 2;
            cur = n;
        }
        // Width is kept above zero. Stems have vary 0 and piece length 1, and take the mirror
        // parity directly as their flip.
        Put(cur, s.pos[i], s.nrm[i], arc, Mathf.Max(1e-6f, s.width[i]), 0f, 1f, packFlip);
        prev = s.pos[i];
        first = false;
    }

    void PackStrand(VineStrand s, ref Batch cur)
    {
        // A strand with fewer than two slices has no segment and adds nothing.
        int n = s.Count;
        if (n < 2) return;
        // Tendrils sample every slice; other strands use stemStride, never below 1.
        int stride = s.isTendril ? 1 : Mathf.Max(1, stemStride);
        // A new batch is started when the current one holds leaves or has fewer than three free
        // slots (more than 253 samples); otherwise the strand is appended after a break.
        if (cur == null || cur.kind != KindStem || cur.samples > MaxSamples - 3)
            cur = NewBatch(KindStem);
        else Gap(cur);

        float arc = 0f;
        Vector3 prev = s.pos[0];
        bool first = true;
        for (int i = 0; i < n; i += stride)
        {
            // The last step always lands on the strand's final sample.
            if (i + stride >= n && i != n - 1)
            {
                if (i == 0) AddStem(s, 0, ref cur, ref arc, ref prev, ref first);
                AddStem(s, n - 1, ref cur, ref arc, ref prev, ref first);
                return;
            }
            AddStem(s, i, ref cur, ref arc, ref prev, ref first);
        }
    }

    /// <summary>
    /// A leaf is three samples: base, middle and tip. The same three-slot headroom rule as for
    /// strands decides when a new batch starts.
    /// </summary>
    void PackLeaf(VineLeaf l, ref Batch cur)
    {
        if (cur == null || cur.kind != KindLeaf || cur.samples > MaxSamples - 3)
            cur = NewBatch(KindLeaf);
        else Gap(cur);

        // Arc runs 0, a, total along the two edges, and total is also the piece length, so the
        // shader sees the whole leaf as one piece.
        float a = (l.p1 - l.p0).magnitude;
        float total = a + (l.p2 - l.p1).magnitude;
        // A leaf whose three points coincide is skipped; the break already set on the previous
        // leaf does no harm.
        if (total < 1e-7f) return;

        // A mirrored leaf has its flip inverted, so it faces the opposite way of its source.
        bool flip = l.flip != packFlip;  // mirror parity
        Put(cur, l.p0, l.n0, 0f, l.width, l.tint, total, flip);
        Put(cur, l.p1, l.n1, a, l.width, l.tint, total, flip);
        // The tint goes into the vary slot of each of the three samples.
        Put(cur, l.p2, l.n2, total, l.width, l.tint, total, flip);
    }

    void FinishBatch(Batch b)
    {
        // The final sample is closed with a break. A full batch has no padding after it to close
        // off.
        int n = b.samples;
        if (n > 0 && n < MaxSamples) b.aux[n - 1].y = 1f;

        // Unloaded slots repeat the last sample as a zero-width break, so they
        // never write.
        for (int i = n; i < MaxSamples; i++)
        {
            // Padding samples copy the last real position and normal, with width 1e-6 and the
            // break flag set; with no real samples, slot 0 is copied.
            b.pos[i] = b.pos[Mathf.Max(0, n - 1)];
            b.nrm[i] = b.nrm[Mathf.Max(0, n - 1)];
            b.aux[i] = new Vector4(1e-6f, 1f, 1f, 0f);
        }

        // One box per 16 samples, widened by the width and depth margin; an
        // empty chunk gets an inverted box that never matches.
        Vector3 hi = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 lo = -hi;
        for (int c = 0; c < ChunkCount; c++)
        {
            // Each box spans `first` to `first + 16` inclusive, so neighbouring boxes share one
            // sample and a segment crossing their edge lies wholly inside one box.
            int first = c * ChunkSize;
            int last = Mathf.Min(n - 1, first + ChunkSize);
            // A chunk holding no full segment gets min above max, an inverted box that no point
            // can fall inside.
            if (first >= n - 1) { b.cmin[c] = new Vector4(1e30f, 1e30f, 1e30f, 0f);
                                  b.cmax[c] = new Vector4(-1e30f, -1e30f, -1e30f, 0f); continue; }

            Vector3 bmn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 bmx = -bmn;
            float cw = 0f;
            for (int i = first; i <= last; i++)
            {
                Vector3 pp = b.pos[i];
                bmn = Vector3.Min(bmn, pp);
                bmx = Vector3.Max(bmx, pp);
                cw = Mathf.Max(cw, b.aux[i].x);
            }
            // The margin covers the width and the depth reach. For example, with widest width
            // 0.02, depthScale 0.75 and depthMin 0.003, it is 0.012 + max(0.003, 0.015) = 0.027 on
            // every side.
            float cm = cw * 0.6f + Mathf.Max(depthMin, cw * depthScale);
            bmn -= Vector3.one * cm;
            bmx += Vector3.one * cm;
            b.cmin[c] = bmn;
            b.cmax[c] = bmx;
            // `hi` gathers the smallest corner and `lo` the largest, so the test below holds only
            // once at least one chunk has been boxed.
            hi = Vector3.Min(hi, bmn); lo = Vector3.Max(lo, bmx);
        }
        b.bounds = new Bounds();
        if (hi.x <= lo.x) b.bounds.SetMinMax(hi, lo);
    }

    /// <summary>True while the mirrored copy of the network is being packed.</summary>
    bool packFlip = false;

    /// <summary>Mirroring applies only when the symmetry settings are enabled and can
    /// mirror, and the path's guide (if any) opts in.</summary>
    public bool MirrorOn(VinePathData d)
    {
        // MirrorOn looks symmetry up in the scene here, so it must run before MirrorStrand or
        // MirrorLeaf use `symmetry`.
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        if (symmetry == null || !symmetry.enabled || !symmetry.CanMirror()) return false;
        // A path with no guide mirrors whenever the settings allow; a guide can turn mirroring off
        // for its own path.
        return d == null || d.guide == null || d.guide.symmetry;
    }


    /// <summary>
    /// Points and normals go through the symmetry transform, while depth, the tendril flag and
    /// widths are copied unchanged.
    /// </summary>
    VineStrand MirrorStrand(VineStrand s)
    {
        VineStrand o = new VineStrand();
        o.depth = s.depth;
        o.isTendril = s.isTendril;
        for (int i = 0; i < s.Count; i++)
        {
            o.pos.Add(symmetry.MirrorPoint(s.pos[i]));
            o.nrm.Add(symmetry.MirrorDirection(s.nrm[i]));
            o.width.Add(s.width[i]);
        }
        return o;
    }

    /// <summary>
    /// Only positions and normals are transformed. The flip is copied as it is, and PackLeaf
    /// inverts it through packFlip.
    /// </summary>
    VineLeaf MirrorLeaf(VineLeaf l)
    {
        VineLeaf o = new VineLeaf();
        o.p0 = symmetry.MirrorPoint(l.p0);
        o.p1 = symmetry.MirrorPoint(l.p1);
        o.p2 = symmetry.MirrorPoint(l.p2);
        o.n0 = symmetry.MirrorDirection(l.n0);
        o.n1 = symmetry.MirrorDirection(l.n1);
        o.n2 = symmetry.MirrorDirection(l.n2);
        o.size = l.size;
        o.width = l.width;
        o.flip = l.flip;
        o.tint = l.tint;
        return o;
    }

    /// <summary>Build every sample batch for the growth. Returns false when nothing
    /// can be packed. `reach` is the area the batches cover, mirrored copy included.
    /// </summary>
    bool BuildBatches(VinePathData d, VineGrowth g, out Bounds reach)
    {
        // The previous contents are dropped even when this returns false, so a failed build leaves
        // no batches to draw.
        batches.Clear();
        reach = new Bounds();
        if (d == null || g == null || g.strands.Count == 0 ||
            brushes == null || brushes.stem == null) return false;

        // Both values scale with the model size, so the same path looks alike on large and small
        // models.
        depthMin = g.modelSize * 0.003f;
        tileLen = Mathf.Max(1e-6f, d.thickness * g.modelSize * brushes.stem.Aspect());

        // Deeper strands first.
        List<VineStrand> ordered = new List<VineStrand>(g.strands);
        // Sorting by descending depth puts deeper strands earlier in the batches, so RenderChannel
        // draws them first.
        ordered.Sort((a, b) => b.depth.CompareTo(a.depth));

        packFlip = false;
        Batch cur = null;
        // With stems off, only leaves are packed. Stems and leaves start from a null batch each,
        // so they never share one.
        if (bakeStems)
            for (int i = 0; i < ordered.Count; i++)
                PackStrand(ordered[i], ref cur);

        cur = null;
        for (int i = 0; i < g.leaves.Count; i++) PackLeaf(g.leaves[i], ref cur);

        lastMirrored = false;
        // The mirrored copy is packed into batches of its own, with packFlip set so stems and
        // leaves get inverted parity; packFlip is reset straight after.
        if (MirrorOn(d))
        {
            packFlip = true;
            cur = null;
            if (bakeStems)
                for (int i = 0; i < ordered.Count; i++) PackStrand(MirrorStrand(ordered[i]), ref cur);
            cur = null;
            for (int i = 0; i < g.leaves.Count; i++) PackLeaf(MirrorLeaf(g.leaves[i]), ref cur);
            packFlip = false;
            lastMirrored = true;
        }

        bool any = false;
        Vector3 lo = Vector3.zero, hi = Vector3.zero;
        // Walking backwards lets RemoveAt run without skipping entries. Batches with fewer than
        // two samples, or that end up with empty bounds, are dropped before the union is taken.
        for (int i = batches.Count - 1; i >= 0; i--)
        {
            if (batches[i].samples < 2) { batches.RemoveAt(i); continue; }
            FinishBatch(batches[i]);
            if (batches[i].bounds.size == Vector3.zero) { batches.RemoveAt(i); continue; }
            if (!any) { lo = batches[i].bounds.min; hi = batches[i].bounds.max; any = true; }
            else { lo = Vector3.Min(lo, batches[i].bounds.min); hi = Vector3.Max(hi, batches[i].bounds.max); }
        }
        // Returns false when every batch was dropped, even though strands existed.
        if (!any) return false;

        reach.SetMinMax(lo, hi);
        return true;
    }

    // ------------------------------------------------------------------
    // The bake itself
    // ------------------------------------------------------------------

    /// <summary>The channels a bake can write, in the order it visits them.</summary>
    public static readonly PaintChannel[] Channels =
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Rough, PaintChannel.Height
    };

    /// <summary>One cell of the work: a channel of one part, and, when `draw`, the
    /// layer that takes the network; otherwise the layer is cleared.</summary>
    class Target
    {
        public int part;
        public PaintChannel ch;
        public PaintManager pm;       // who draws it
        public PaintManager chPm;     // who holds the stack it lives in
        public int layerIndex;
        public ILayer layer;
        public bool draw;
    }

    /// <summary>
    /// Refilled on each Bake and read again after drawing to refresh the display.
    /// </summary>
    private readonly List<Target> targets = new List<Target>();

    /// <summary>Write the network into the model's paint, one coalesced undo for
    /// the whole thing when `commit`. A cell the path drew before and no longer
    /// reaches is cleared.
    /// </summary>
    public bool Bake(VinePathData d, VineGrowth g, bool commit)
    {
        // Every Bake starts with an empty problem text and no pending channels.
        lastProblem = "";
        pendingChannels = false;
        // Missing wiring or an empty model stops the bake before any record changes.
        if (d == null || paintEngine == null || layerManager == null) { lastProblem = "not wired"; return false; }
        if (!layerManager.HasLayers()) { lastProblem = "no model"; return false; }
        if (!EnsureMaterials()) return false;
        ResolveWiring();

        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        // A path with no name joins the active vector layer when new objects are set to join,
        // taking its name and the next draw order.
        if (!sharedDraw && string.IsNullOrEmpty(d.layerName) && VectorLayer.NewObjectsJoin())
        {
            d.layerName = VectorLayer.Active.layerName;
            d.vectorOrder = VectorLayer.Active.NextOrder();
        }

        // A path owned by the active vector layer is drawn by that layer.
        if (!sharedDraw && VectorLayer.Owns(d.layerName) && !VectorLayer.Active.IsDrawing)
        {
            // The vector-layer branch keeps only the -1 marker in the records, since the layer
            // draws the work, not this baker.
            HashSet<int> rec;
            if (!written.TryGetValue(d, out rec))
            {
                rec = new HashSet<int>();
                written[d] = rec;
            }
            rec.Add(-1);
            HashSet<int> open;
            if (!uncommitted.TryGetValue(d, out open))
            {
                open = new HashSet<int>();
                uncommitted[d] = open;
            }
            VectorLayer vl = VectorLayer.Active;
            // A committing rebuild clears the preview record; a preview leaves -1 pending so
            // HasUncommitted reports it.
            bool ok = vl.Rebuild(commit, null);
            if (commit)
            {
                open.Clear();
                commits++;
            }
            else open.Add(-1);
            pendingChannels = vl.pendingChannels;
            lastProblem = vl.lastProblem;
            bakes++;
            sw.Stop();
            lastMs = (float)sw.Elapsed.TotalMilliseconds;
            if (commit) VectorStackPropagator.Notify(d.layerName, default(Bounds), false);
            return ok;
        }

        // With no active channel, BuildBatches is not run, `any` is false, and every earlier cell
        // is cleared.
        List<PaintChannel> chans = ActiveChannels(d);
        Bounds reach = default(Bounds);
        bool any = chans.Count > 0 && BuildBatches(d, g, out reach);
        lastBatches = any ? batches.Count : 0;
        lastDraws = 0;

        HashSet<int> drawn;
        HashSet<int> pending;
        // `fresh` is true on the first bake of a path this session, so every cell counts as drawn
        // before, and a layer left from earlier with the same name is cleared unless it is drawn
        // now.
        bool fresh = false;
        // A shared draw uses throwaway sets, so it leaves no record for the path.
        if (sharedDraw)
        {
            drawn = new HashSet<int>();
            pending = new HashSet<int>();
        }
        else
        {
            if (!written.TryGetValue(d, out drawn))
            {
                drawn = new HashSet<int>();
                written[d] = drawn;
                fresh = true;
            }
            if (!uncommitted.TryGetValue(d, out pending))
            {
                pending = new HashSet<int>();
                uncommitted[d] = pending;
            }
        }

        // The path only gets a name once there is something to draw, so an empty bake never
        // creates layer names.
        if (any && string.IsNullOrEmpty(d.layerName)) d.layerName = UniqueLayerName(layerBaseName, d);

        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        // The reach log takes the current area for this name, or an empty one when nothing was
        // packed.
        reachLog.Live(d.layerName, any ? reach : default(Bounds));

        targets.Clear();
        // The colour layer is created only when something will be drawn; otherwise it is only
        // looked up for clearing.
        int colorLayer = ResolveColorLayer(d, any);
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            // Parts that are uninitialised, hidden or blocked from painting are left alone,
            // neither drawn nor cleared.
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(p)) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;

            // A part is drawn only when its renderer bounds meet the network's reach.
            bool reaches = any && PartReaches(pm, reach);
            for (int c = 0; c < Channels.Length; c++)
            {
                PaintChannel ch = Channels[c];
                bool draw = reaches && chans.Contains(ch);
                // A cell neither drawn now nor drawn before is skipped, so untouched layers are
                // not cleared.
                bool had = fresh || drawn.Contains(Key(p, ch));
                if (!draw && !had) continue;

                PaintManager chPm;
                int li;
                if (ch == PaintChannel.Albedo)
                {
                    chPm = pm;
                    li = colorLayer;
                }
                else
                {
                    // A channel manager is created only for drawing; clearing only uses one that
                    // already exists.
                    chPm = draw ? paintEngine.EnsureChannelManager(pm, ch) : paintEngine.ChannelManagerFor(pm, ch);
                    if (chPm == null || !chPm.Initialized || chPm.LayersController == null)
                    {
                        // A missing manager makes the cell skip this bake and sets pendingChannels
                        // so the caller can retry.
                        if (draw) pendingChannels = true;
                        continue;
                    }
                    li = ResolveChannelLayer(d, p, ch, draw);
                }
                if (li < 0) continue;

                // Cells whose layer is out of range or has no texture are dropped rather than
                // drawn.
                IList<ILayer> layers = chPm.LayersController.Layers;
                if (layers == null || li >= layers.Count || layers[li] == null ||
                    layers[li].RenderTexture == null) continue;

                Target t = new Target();
                t.part = p;
                t.ch = ch;
                t.pm = pm;
                t.chPm = chPm;
                t.layerIndex = li;
                t.layer = layers[li];
                t.draw = draw;
                targets.Add(t);
            }
        }

        // Channel managers whose state grouping this bake turned on; all of them get it turned off
        // in the finally block.
        List<PaintManager> grouped = new List<PaintManager>();
        bool coalesced = false;
        // For a commit, the undo group and coalescing are opened before any layer changes, so the
        // whole bake undoes as one step.
        if (commit)
        {
            paintEngine.BeginUndoGroup(true);
            paintEngine.BeginUndoCoalesce(undoTag);
            coalesced = true;
        }

        int layersWritten = 0;
        HashSet<int> partsDrawn = new HashSet<int>();
        bool wroteChannel = false;
        RenderTexture prevActive = RenderTexture.active;
        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                Target t = targets[i];
                RenderTexture rt = t.layer.RenderTexture;
                int key = Key(t.part, t.ch);
                // The tape guard is ended in a finally, so it closes even when drawing throws.
                RenderTexture guard = layerManager.BeginTapeGuard(rt);
                bool done = true;
                try
                {
                    // Cells not drawn are cleared to the channel's blank colour instead.
                    if (t.draw) done = RenderChannel(t, d, rt);
                    else ClearTo(rt, PaintEngine.GetChannelBlankColor(t.ch));
                }
                finally
                {
                    layerManager.EndTapeGuardByIndex(t.part, guard, rt);
                }
                // A cell whose mesh was missing keeps its records unchanged.
                if (!done) continue;

                // The key stays in `drawn` while the cell holds the path; clearing removes it, so
                // later bakes do not clear that cell again.
                if (t.draw)
                {
                    drawn.Add(key);
                    if (sharedWritten != null) sharedWritten.Add(key);
                    layersWritten++;
                    partsDrawn.Add(t.part);
                    if (t.ch != PaintChannel.Albedo) wroteChannel = true;
                }
                else drawn.Remove(key);

                // A commit saves the layer state and closes the cell's preview; a preview adds the
                // key to `pending` to be saved at the next commit.
                if (commit)
                {
                    // Grouping is enabled once per channel manager; colour layers are covered by
                    // the engine's undo group.
                    if (t.ch != PaintChannel.Albedo && !grouped.Contains(t.chPm) && t.chPm.StatesController != null)
                    {
                        t.chPm.StatesController.EnableGrouping(true);
                        grouped.Add(t.chPm);
                    }
                    t.layer.SaveState();
                    pending.Remove(key);
                }
                else pending.Add(key);
            }

            if (commit)
            {
                // Cells a preview changed that this bake did not touch still get saved.
                foreach (int key in new List<int>(pending))
                {
                    // The -1 vector marker is skipped, and each key decodes to part and channel.
                    if (key < 0) continue;
                    int part = key / 8;
                    PaintChannel ch = (PaintChannel)(key % 8);
                    if (part >= paintEngine.activePaintManagers.Count) continue;

                    PaintManager pm = paintEngine.activePaintManagers[part];
                    if (pm == null || !pm.Initialized) continue;
                    PaintManager chPm = ch == PaintChannel.Albedo ? pm : paintEngine.ChannelManagerFor(pm, ch);
                    if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;

                    // Channel layers are only looked up here, never created.
                    int li = ch == PaintChannel.Albedo ? colorLayer : ResolveChannelLayer(d, part, ch, false);
                    IList<ILayer> layers = chPm.LayersController.Layers;
                    if (li < 0 || layers == null || li >= layers.Count || layers[li] == null) continue;

                    if (ch != PaintChannel.Albedo && !grouped.Contains(chPm) && chPm.StatesController != null)
                    {
                        chPm.StatesController.EnableGrouping(true);
                        grouped.Add(chPm);
                    }
                    layers[li].SaveState();
                }
                // Once saved, pending is emptied even for cells that could not be found.
                pending.Clear();
                commits++;
            }
        }
        finally
        {
            // Restores the previous render target and turns grouping off before closing coalescing
            // and then the undo group, the reverse of the order they were opened.
            RenderTexture.active = prevActive;
            for (int i = 0; i < grouped.Count; i++)
                if (grouped[i] != null && grouped[i].StatesController != null)
                    grouped[i].StatesController.DisableGrouping(true);
            if (coalesced)
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
            }
        }

        // Refreshes the display for every cell touched; a shared draw skips this step.
        for (int i = 0; !sharedDraw && i < targets.Count; i++)
        {
            Target t = targets[i];
            if (t.ch == PaintChannel.Albedo)
            {
                if (t.pm.Initialized) t.pm.Render();
            }
            else if (channelLayers != null) channelLayers.Recomposite(t.part, t.ch);
            else if (t.chPm.Initialized) t.chPm.Render();
        }

        // The PBR display is switched on only after a channel other than albedo was written.
        if (showPbrOnBake && wroteChannel && !paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);

        bakes++;
        lastPartsDrawn = partsDrawn.Count;
        lastLayersWritten = layersWritten;
        sw.Stop();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        // Returns true even when nothing was drawn; the reason is left in lastProblem.
        if (!any) lastProblem = chans.Count == 0 ? "no channel is on" : "nothing grown";

        // A commit settles the reach log and tells listeners the grown area, or that the name was
        // known before.
        if (commit && !string.IsNullOrEmpty(d.layerName))
        {
            bool had;
            Bounds grown = reachLog.Commit(d.layerName, any ? reach : default(Bounds), out had);
            VectorStackPropagator.Notify(d.layerName, grown, had || !VectorReachLog.IsEmpty(grown));
        }
        // Returns true even when some cells were skipped; lastProblem and pendingChannels carry
        // the details.
        return true;
    }

    /// <summary>The area the path's network covers, without drawing anything.</summary>
    public bool ReachOf(VinePathData d, VineGrowth g, out Bounds reach)
    {
        // Runs the same packing as Bake, replacing the batches, and returns false when no channel
        // is active or nothing packs.
        reach = default(Bounds);
        if (d == null || g == null || ActiveChannels(d).Count == 0) return false;
        return BuildBatches(d, g, out reach);
    }

    /// <summary>True when the path blends over the layers below in a relief channel.</summary>
    public bool BlendsBelow(VinePathData d)
    {
        // Only normal and height blend over the layers below; albedo and rough never do.
        if (d == null || !d.blendBelow) return false;
        List<PaintChannel> chs = ActiveChannels(d);
        return chs.Contains(PaintChannel.Height) || chs.Contains(PaintChannel.Normal);
    }

    bool RenderChannel(Target t, VinePathData d, RenderTexture rt)
    {
        // The posed mesh is drawn in UV space. Without it the cell is reported as not done, and
        // Bake keeps its records as they were.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(t.pm);
        if (mesh == null) return false;

        Matrix4x4 matrix = t.pm.gameObject.transform.localToWorldMatrix;
        // The submesh index is clamped into the mesh's range.
        int sub = Mathf.Clamp(t.pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Renderer rend = t.pm.gameObject.GetComponent<Renderer>();
        // Half-float linear scratch keeps accumulated values out of 8-bit precision. It is
        // released in the finally block, like the other temporaries here.
        RenderTexture acc = Scratch(rt.width, rt.height);
        RenderTexture spare = null;
        RenderTexture below = null;
        try
        {
            // A transform with negative determinant mirrors the part, so the shader is told to
            // flip its facing.
            bakeMat.SetFloat("_OddScale", matrix.determinant < 0f ? -1f : 1f);
            ClearTo(acc, new Color(0f, 0f, 0f, 0f));

            // Batches accumulate by ping-ponging between two scratch targets.
            RenderTexture last = acc;
            bool drew = false;
            for (int i = 0; i < batches.Count; i++)
            {
                Batch b = batches[i];
                // Batches whose bounds miss this part's renderer bounds are skipped.
                if (rend != null && !rend.bounds.Intersects(b.bounds)) continue;

                SetBatchUniforms(d, b, t.ch);
                RenderTexture target = acc;
                // The first batch drawn has nothing to accumulate from. Each later one copies the
                // previous result into the other scratch target and reads the previous one as
                // `_AccTex`. With three batches: acc, then spare reading acc, then acc reading
                // spare.
                if (!drew)
                {
                    bakeMat.SetFloat("_HasAcc", 0f);
                    bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
                }
                else
                {
                    if (spare == null) spare = Scratch(rt.width, rt.height);
                    target = last == acc ? spare : acc;
                    Graphics.Blit(last, target);
                    bakeMat.SetTexture("_AccTex", last);
                    bakeMat.SetFloat("_HasAcc", 1f);
                }
                RenderTexture.active = target;
                bakeMat.SetPass(0);
                Graphics.DrawMeshNow(mesh, matrix, sub);
                last = target;
                drew = true;
                lastDraws++;
            }

            // Blending needs a layer below, or a shared draw that blends over the vector layer's
            // own texture.
            bool blend = d.blendBelow && (t.layerIndex > 0 || sharedDraw) &&
                         (t.ch == PaintChannel.Height || t.ch == PaintChannel.Normal);
            // Composites the enabled layers under this one; it returns a temporary that is
            // released below.
            if (blend && t.layerIndex > 0)
                below = BelowComposite(t.chPm, t.layerIndex, PaintEngine.GetChannelBlankColor(t.ch));
            // For a shared draw, the result of BelowPlusLayer becomes the texture to blend over.
            if (blend && sharedDraw)
                below = VectorLayerBlend.BelowPlusLayer(resolveMat, below, rt, PaintEngine.GetChannelBlankColor(t.ch));

            resolveMat.SetTexture("_BelowTex", below != null ? (Texture)below : Texture2D.blackTexture);
            resolveMat.SetFloat("_HasBelow", below != null ? 1f : 0f);
            // Height resolves around the part's flat height; other channels use 0.5.
            resolveMat.SetFloat("_Base", t.ch == PaintChannel.Height ? HeightBase(t.part) : 0.5f);
            resolveMat.SetFloat("_Mode", ModeOf(t.ch));
            resolveMat.SetFloat("_Opacity", Mathf.Clamp01(d.opacity));
            resolveMat.SetVector("_Blank", PaintEngine.GetChannelBlankColor(t.ch));

            // When no batch was drawn, `last` is the cleared accumulation, and the resolve still
            // runs over it.
            if (sharedDraw)
                VectorLayerBlend.ResolveOver(resolveMat, last, rt, MeshGhoster.DilateMeshFor(mesh), t.pm.SubMesh);
            else
                Graphics.Blit(last, rt, resolveMat, 1);
        }
        finally
        {
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(acc);
            if (spare != null) RenderTexture.ReleaseTemporary(spare);
            if (below != null) RenderTexture.ReleaseTemporary(below);
        }

        // Dilation grows the result beyond the UV island edges; a shared draw leaves it out.
        Mesh dilate = sharedDraw ? null : MeshGhoster.DilateMeshFor(mesh);
        if (dilate != null) CwDilate.Dilate(rt, dilate, 0, 0, t.pm.SubMesh);
        // Mips are regenerated by hand only when the texture has them and does not build them
        // itself.
        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
        return true;
    }

    void SetBatchUniforms(VinePathData d, Batch bt, PaintChannel ch)
    {
        // Stems and leaves read from their own brush, and a brush with no strip for the channel
        // falls back to grey.
        bool leaf = bt.kind == KindLeaf;
        RibbonBrush brush = leaf ? brushes.leaf : brushes.stem;
        Texture2D strip = brush.Tex(ch);
        if (strip == null) strip = Texture2D.grayTexture;

        bakeMat.SetVectorArray("_VPos", bt.pos);
        bakeMat.SetVectorArray("_VNrm", bt.nrm);
        bakeMat.SetVectorArray("_VAux", bt.aux);
        bakeMat.SetVectorArray("_ChunkMin", bt.cmin);
        bakeMat.SetVectorArray("_ChunkMax", bt.cmax);
        bakeMat.SetVector("_BoundsMin", bt.bounds.min);
        bakeMat.SetVector("_BoundsMax", bt.bounds.max);
        // A batch of n samples has n - 1 segments.
        bakeMat.SetFloat("_SegCount", Mathf.Max(0, bt.samples - 1));
        // Stems get round ends and U mode 1; leaves get neither.
        bakeMat.SetFloat("_RoundEnds", leaf ? 0f : 1f);
        bakeMat.SetFloat("_UMode", leaf ? 0f : 1f);
        bakeMat.SetFloat("_TileLen", tileLen);
        bakeMat.SetTexture("_StripTex", strip);
        bakeMat.SetVector("_StripSize", new Vector4(strip.width, strip.height, 0f, 0f));
        bakeMat.SetTexture("_MaskTex", brush.maskTex != null ? brush.maskTex : Texture2D.whiteTexture);
        bakeMat.SetFloat("_HasMask", brush.maskTex != null ? 1f : 0f);
        bakeMat.SetFloat("_Mode", ModeOf(ch));

        float amount = 1f;
        // Relief scales only the height and normal amounts; every other channel draws at amount 1.
        if (ch == PaintChannel.Height) amount = brush.heightAmount * d.relief;
        else if (ch == PaintChannel.Normal) amount = brush.normalAmount * d.relief;
        bakeMat.SetFloat("_Amount", amount);

        Color tint = leaf ? d.leafColor : d.stemColor;
        // Alpha is forced to 1, so the tint never changes coverage.
        bakeMat.SetColor("_Tint", new Color(tint.r, tint.g, tint.b, 1f));
        // Leaves get a tone range of 0.75 to 1.25, while stems use a fixed 1.
        bakeMat.SetFloat("_ToneLo", leaf ? 0.75f : 1f);
        bakeMat.SetFloat("_ToneHi", leaf ? 1.25f : 1f);
        // Height gets an `_OvValue` of 3; every other channel gets 0.
        bakeMat.SetFloat("_OvValue", ch == PaintChannel.Height ? 3f : 0f);
        // Edge softness is clamped to 0.001 to 1, keeping it above zero.
        bakeMat.SetFloat("_EdgeSoft", Mathf.Clamp(brush.edgeSoftness, 0.001f, 1f));
        bakeMat.SetFloat("_DepthScale", depthScale);
        bakeMat.SetFloat("_DepthMin", depthMin);
        bakeMat.SetFloat("_FacingMin", facingMin);
    }

    static RenderTexture Scratch(int w, int h)
    {
        // No depth buffer, and linear colour with no mips or multisampling, so values pass between
        // passes unaltered. Callers must release the texture.
        RenderTextureDescriptor desc = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf, 0);
        desc.sRGB = false;
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        RenderTexture rt = RenderTexture.GetTemporary(desc);
        // Point filtering and clamping keep neighbouring texels from mixing when the scratch is
        // sampled.
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        return rt;
    }

    static void ClearTo(RenderTexture rt, Color c)
    {
        // Restores whatever target was active before, so callers keep their own binding.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, c);
        RenderTexture.active = prev;
    }

    /// <summary>The enabled layers below `layerIndex`, composited over a transparent blank.</summary>
    RenderTexture BelowComposite(PaintManager chPm, int layerIndex, Color blank)
    {
        // The scratch textures copy the target layer's descriptor, so they match its size and
        // format.
        IList<ILayer> layers = chPm.LayersController.Layers;
        RenderTextureDescriptor desc = layers[layerIndex].RenderTexture.descriptor;
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        desc.depthBufferBits = 0;

        RenderTexture a = RenderTexture.GetTemporary(desc);
        RenderTexture b = RenderTexture.GetTemporary(desc);
        a.filterMode = FilterMode.Point;
        b.filterMode = FilterMode.Point;
        // The start is the blank colour at zero alpha, so areas with no layer below stay
        // transparent.
        ClearTo(a, new Color(blank.r, blank.g, blank.b, 0f));

        RenderTexture cur = a;
        // Only layers below `layerIndex` are composited. Disabled layers and layers with no
        // texture are skipped.
        for (int i = 0; i < layerIndex && i < layers.Count; i++)
        {
            ILayer layer = layers[i];
            if (layer == null || !layer.Enabled || layer.RenderTexture == null) continue;

            RenderTexture next = cur == a ? b : a;
            resolveMat.SetTexture("_DstTex", cur);
            resolveMat.SetFloat("_LayerOpacity", layer.Opacity);
            // Pass 0 blends the layer over the running result at the layer's opacity, alternating
            // between the two targets.
            Graphics.Blit(layer.RenderTexture, next, resolveMat, 0);
            cur = next;
        }
        // The unused target is released here; the caller owns the one returned.
        RenderTexture.ReleaseTemporary(cur == a ? b : a);
        return cur;
    }

    /// <summary>The height a part's display material treats as flat (0.5 when unknown).</summary>
    public float HeightBase(int part)
    {
        // A part out of range, or a material without `_HeightBase`, falls back to 0.5.
        if (paintEngine == null || part < 0 || part >= paintEngine.activePaintManagers.Count) return 0.5f;

        Material mat = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[part]);
        if (mat == null || !mat.HasProperty("_HeightBase")) return 0.5f;
        return mat.GetFloat("_HeightBase");
    }

    static bool PartReaches(PaintManager pm, Bounds reach)
    {
        // An empty reach reaches nothing; a part without a renderer is assumed to be reached.
        if (reach.size == Vector3.zero) return false;
        Renderer rend = pm.gameObject.GetComponent<Renderer>();
        if (rend == null) return true;
        return rend.bounds.Intersects(reach);
    }

    /// <summary>How many pixels the network covers once drawn, part by part, on a
    /// `res` x `res` scratch target. -1 when nothing can be drawn.</summary>
    public int DryRunCoverage(VinePathData d, VineGrowth g, int res, bool stems, bool leaves,
                              out int partsReached, out int batchCount)
    {
        // Outputs start at zero, so they are defined even when -1 is returned.
        partsReached = 0;
        batchCount = 0;
        if (d == null || g == null || paintEngine == null || !EnsureMaterials()) return -1;
        ResolveWiring();

        Bounds reach;
        // The dry run replaces the shared batches. Active channels are not checked, and bakeStems
        // still decides whether stems are packed.
        if (!BuildBatches(d, g, out reach)) return -1;
        batchCount = batches.Count;

        int total = 0;
        // An 8-bit target is enough, because only alpha above 127 is counted.
        RenderTexture rt = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32);
        Texture2D read = new Texture2D(res, res, TextureFormat.RGBA32, false);
        RenderTexture prev = RenderTexture.active;
        try
        {
            for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
            {
                PaintManager pm = paintEngine.activePaintManagers[p];
                if (pm == null || !pm.Initialized) continue;
                // Hidden parts and parts the reach misses are not counted. Paint blocking is not
                // checked here.
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(p)) continue;
                if (!PartReaches(pm, reach)) continue;

                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (mesh == null) continue;

                Matrix4x4 matrix = pm.gameObject.transform.localToWorldMatrix;
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
                bakeMat.SetFloat("_OddScale", matrix.determinant < 0f ? -1f : 1f);
                RenderTexture.active = rt;
                // Each part is counted on its own freshly cleared target.
                GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));

                for (int i = 0; i < batches.Count; i++)
                {
                    bool leaf = batches[i].kind == KindLeaf;
                    // The `stems` and `leaves` flags filter batch kinds only after packing.
                    if (leaf ? !leaves : !stems) continue;

                    // Coverage is drawn with the rough channel's uniforms and no accumulation, so
                    // each batch draws straight onto the target.
                    SetBatchUniforms(d, batches[i], PaintChannel.Rough);
                    bakeMat.SetFloat("_HasAcc", 0f);
                    bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
                    bakeMat.SetPass(0);
                    Graphics.DrawMeshNow(mesh, matrix, sub);
                }

                // Reads the active target, which is still `rt`, back to the CPU to count pixels.
                read.ReadPixels(new Rect(0f, 0f, res, res), 0, 0, false);
                read.Apply(false);
                Color32[] px = read.GetPixels32();
                int n = 0;
                for (int i = 0; i < px.Length; i++)
                    if (px[i].a > 127) n++;

                total += n;
                // A part is counted as reached only when at least one of its pixels was written.
                if (n > 0) partsReached++;
            }
        }
        finally
        {
            // Restores the caller's render target and releases the temporary texture and the
            // readback texture, even if a draw throws.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(read);
        }
        // Can return 0 when batches exist but none cover a pixel, unlike -1, which means nothing
        // could be packed.
        return total;
    }
}
