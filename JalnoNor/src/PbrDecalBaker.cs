/*
 * Bakes the placed decals in PbrDecalStore into paint layers through GPU passes. Bake turns each
 * usable placement into a Frame, groups the frames by group name and orders the groups by their
 * Color layer position. It then schedules a Target for every (group, part, channel) that is drawn
 * now or was drawn before. Each Target is drawn decal by decal into ping-pong scratch textures
 * with the bake material, then resolved into the layer with the resolve material. The per-group
 * written and uncommitted slot sets persist between calls: they decide which layers a later Bake
 * clears and which ones a committing Bake saves into its undo step. The naming helpers find or
 * create the Color and channel layers that carry a group's name.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

// Bakes the placed decals into the paint layers - the channels the lit preview
// reads. Decals are grouped by layer name; each group draws into its own Color
// layer and into matching Height/Normal layers per part. Commit saves the written
// layers as one coalesced undo step, TapeGuard-protected around each write.
//
// Flow per bake:
//   for each decal: a frame (origin, right, up, forward, half size, depth, reach bounds)
//   for each group, part and channel: draw when a decal reaches it, clear when it was written before
//   for each target: stack the decals back to front, resolve into the layer, dilate, GenerateMips
// With blendBelow, Height and Normal resolve over the composite of the layers under them.

public class PbrDecalBaker : MonoBehaviour
{
    /// <summary>
    /// Supplies the active paint managers (one per part), the Height and Normal channel managers,
    /// the undo grouping calls and the PBR display switch.
    /// </summary>
    public PaintEngine paintEngine;
    public LayerManager layerManager;        // owns the Color layer
    public ChannelLayerManager channelLayers; // owns the Height & Normal layers

    public LayerChannelLink channelLink;     // aligns a channel stack after a layer is added
    /// <summary>
    /// Its items list supplies every placement, and its order is the draw order inside a group:
    /// later items are drawn over the accumulation of earlier ones, except in a shared draw, which
    /// re-sorts by vectorOrder.
    /// </summary>
    public PbrDecalStore store;
    /// <summary>
    /// Maps each placement's decalName to a decal asset in FrameOf. When unassigned, ResolveWiring
    /// looks it up in the scene, inactive objects included.
    /// </summary>
    public PbrDecalLibrary library;
    /// <summary>
    /// When unassigned, SetFrameUniforms fetches or adds this component on the same GameObject and
    /// wires it to paintEngine and layerManager.
    /// </summary>
    public PbrDecalOcclusion occlusion;

    // -- Where the decals land --
    // Each decal's layerName is its group; every group bakes into a layer of that name.
    // With separateLayers off, every decal shares the one layer named `layerName`.
    public string layerName = "Decals";
    /// <summary>
    /// With this off, GroupOf, GroupForNew and AssignGroups all answer layerName, and
    /// SplitToOwnLayer does nothing.
    /// </summary>
    public bool separateLayers = true;
    /// <summary>
    /// A new group is named prefix plus decal name, for example "Decal: Rivet". UniqueGroupName
    /// turns a taken name into "Decal: Rivet 2", "Decal: Rivet 3" and so on.
    /// </summary>
    public string decalLayerPrefix = "Decal: ";
    /// <summary>
    /// Base name for a new group made for a skeleton placement. It is uniquified in the same way as
    /// the prefixed names.
    /// </summary>
    public string skeletonLayerName = "Biomech";

    // -- Layers per set ----------------------------------------------------------
    //   ownLayerEach            a new decal gets its own layer while the budget allows.
    //   ownLayerBudgetFraction  share of graphicsMemorySize the set layers may use; a card that
    //                           reports 0 uses unknownCardMb.
    //   layerCostFactor         bytes counted per byte of layer.
    public bool ownLayerEach = true;
    /// <summary>
    /// BudgetBytes clamps this to 0..1, so 0.15 on a 4096 MB card gives 614.4 MB for all set layers
    /// together.
    /// </summary>
    public float ownLayerBudgetFraction = 0.15f;
    /// <summary>
    /// BudgetBytes' partner SetCostBytes floors this at 1, so a value below 1 still counts each
    /// layer byte once.
    /// </summary>
    public float layerCostFactor = 2f;
    /// <summary>
    /// Stands in for SystemInfo.graphicsMemorySize when that reports zero or less.
    /// </summary>
    public int unknownCardMb = 4096;
    /// <summary>
    /// Set only by GroupForNew, so it describes the decision taken for the most recent new decal.
    /// </summary>
    public string lastGroupReason = "";   // why the next set will share a layer - blank when it owns one
    /// <summary>
    /// GroupForNew reads this flag and resets it, so it affects a single decal. It also keeps that
    /// decal out of a vector layer that would otherwise take it.
    /// </summary>
    public bool newSetNext;               // the next new decal starts a layer of its own
    /// <summary>
    /// This field and the next two are filled by OwnLayerFits for the panel: the cost of one set
    /// layer, the budget, and the group count at that time.
    /// </summary>
    public long lastSetBytes;
    public long lastBudgetBytes;
    public int lastSetCount;
    // Consecutive commits under this tag coalesce into one undo step (PaintEngine.BeginUndoCoalesce).
    public string undoTag = "pbr-decal";

    // Resolve Height and Normal over the composite of the layers under the decal layer
    // instead of onto the layer alone.
    public bool blendBelow = true;

    // A bake that lit a Height or Normal channel switches the display to the PBR preview.
    public bool showPbrOnBake = true;

    // Channels the last bake drew decals into, for the panel.
    public string lastChannels = "";

    // Fold falloff angle handed to PbrDecalFold.
    public float wrapFoldAngleDeg = 30f;

    // result of the last Bake(), for the panel
    public string lastProblem = "";

    // the Color layer's handle per group name; a miss falls back to the first layer carrying the name
    private readonly Dictionary<string, object> colorHandles = new Dictionary<string, object>();

    // per group: the (part, channel) slots holding baked decals
    private readonly Dictionary<string, HashSet<int>> written = new Dictionary<string, HashSet<int>>();
    /// <summary>
    /// Slots written by a Bake without commit. The next committing Bake saves those layers into its
    /// undo step and empties this map. A key of -1 marks pending vector-layer pixels.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> uncommitted = new Dictionary<string, HashSet<int>>();  // baked but not committed
    // groups this baker has seen; a group seen for the first time clears every slot
    private readonly HashSet<string> knownGroups = new HashSet<string>();
    // the groups the last Bake drew - bottom to top
    public List<string> lastGroups = new List<string>();

    // signature of each committed group's placements; an unchanged signature does not notify again
    private readonly Dictionary<string, string> committedSigs = new Dictionary<string, string>();
    /// <summary>
    /// Rebuilt by every Bake: one entry per layer that will be drawn or cleared, in group order
    /// from bottom to top.
    /// </summary>
    private readonly List<Target> targets = new List<Target>();
    /// <summary>
    /// Frames of the current Bake. RenderChannel falls back to this whole list when a Target
    /// carries no frame list of its own.
    /// </summary>
    private readonly List<Frame> frames = new List<Frame>();
    /// <summary>
    /// Re-entry guard. AssignGroups calls GroupForNew, which can reach OwnLayerFits, GroupNames and
    /// AssignGroups again. The flag makes that inner call return at once, so the loop does not
    /// recurse.
    /// </summary>
    private bool assigningGroups;
    /// <summary>
    /// Created on demand by VectorReachLog.On. Bake records each group's live reach here, and a
    /// commit records the committed reach.
    /// </summary>
    public VectorReachLog reachLog;    // the groups' reach, live and committed
    /// <summary>
    /// Counted after the onlyGroups filter, so it can be lower than lastGroups.Count.
    /// </summary>
    public int lastGroupsDrawn;   // groups handled on the last Bake
    public bool sharedDraw;       // draw onto the shared layer: fresh written sets, frames in vector order,
                                  // and the resolve goes through VectorLayerBlend
    public HashSet<int> sharedWritten;    // slots written during a shared draw
    public HashSet<PbrDecalData> onlyDecals; // shared-draw source filter; null = every decal
    /// <summary>
    /// Carried to the next Bake so that a vector group whose decals were all removed is drawn once
    /// more, which clears its old pixels.
    /// </summary>
    public bool vectorHadDecals;  // the vector layer's group held decals on the last bake
    /// <summary>
    /// lastDecalsDrawn counts distinct placements that reached at least one layer. The two counters
    /// below count successful draws and clears.
    /// </summary>
    public int lastDecalsDrawn;
    public int lastPartsDrawn;    // parts that received at least one channel
    public int lastLayersWritten;
    public int lastLayersCleared;
    public bool pendingChannels;  // some part had decals but its channel manager was not ready - the bake is incomplete; re-run when ready
    /// <summary>
    /// bakes counts every Bake that got past the wiring and shader checks. commits counts only the
    /// committing ones.
    /// </summary>
    public int bakes;
    public int commits;
    public float lastMs;          // wall time of the last Bake
    /// <summary>
    /// bakeMat and resolveMat are created lazily by EnsureMaterials, hidden from the scene and not
    /// saved, so OnDestroy destroys them explicitly.
    /// </summary>
    private Material bakeMat;
    private Material resolveMat;

    /// <summary>
    /// wrapMode values. WrapAround takes the path search in FrameOf, and every other non-zero value
    /// takes the fold search. WrapComb only changes the _FoldAxis uniform.
    /// </summary>
    const int WrapFlat = 0;
    const int WrapComb = 1;
    const int WrapAround = 3;

    /// <summary>
    /// Releases the two lazily created materials. References to them are dropped with the
    /// component.
    /// </summary>
    void OnDestroy()
    {
        if (bakeMat != null) Destroy(bakeMat);
        if (resolveMat != null) Destroy(resolveMat);
    }

    // One slot per (part, channel).
    public static int Key(int part, PaintChannel ch) { return part * 8 + (int)ch; }
    // _Mode value the bake and resolve shaders use per channel.
    public static int ModeOf(PaintChannel ch)
    {
        // Channels other than these three get 1. RenderChannel sets the same value on both the
        // bake and the resolve material.
        if (ch == PaintChannel.Albedo) return 2;
        if (ch == PaintChannel.Height) return 3;
        if (ch == PaintChannel.Normal) return 4;
        return 1;
    }

    /// <summary>
    /// Loads each shader from Resources first, then by its hidden name. It creates each material
    /// only once. If either shader is missing, it logs, sets lastProblem and returns false. A bake
    /// material created before the failure stays cached.
    /// </summary>
    bool EnsureMaterials()
    {
        if (bakeMat == null)
        {
            var sh = Resources.Load<Shader>("Shaders/PbrDecalBake");
            if (sh == null) sh = Shader.Find("Hidden/SMP/PbrDecalBake");
            if (sh == null) { lastProblem = "bake shader missing"; Debug.LogError("[PbrDecal] Shader Hidden/SMP/PbrDecalBake not found (Assets/Resources/Shaders/PbrDecalBake.shader)."); return false; }
            bakeMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        if (resolveMat == null)
        {
            var sh = Resources.Load<Shader>("Shaders/RibbonPathResolve");
            if (sh == null) sh = Shader.Find("Hidden/SMP/RibbonPathResolve");
            if (sh == null) { lastProblem = "resolve shader missing"; Debug.LogError("[PbrDecal] Shader Hidden/SMP/RibbonPathResolve not found (Assets/Resources/Shaders/RibbonPathResolve.shader)."); return false; }
            resolveMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        return true;
    }

    // finds the channel layer manager and the decal library when they are not assigned
    void ResolveWiring()
    {
        // Only fills references that are still null, so an assigned manager or library is never
        // replaced. The true argument lets the search find inactive objects.
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (library == null) library = FindObjectOfType<PbrDecalLibrary>(true);
    }

    /// <summary>
    /// Builds a decal's world-space box and reach bounds. Null data, an unknown decalName or an
    /// unusable asset give null. Bake skips such placements, while GroupReach treats them as
    /// failure.
    /// </summary>
    public Frame FrameOf(PbrDecalData d, Transform root, float modelSize)
    {
        if (d == null) return null;
        PbrDecal decal = library != null ? library.Find(d.decalName) : null;
        if (decal == null || !decal.IsUsable()) return null;
        var f = new Frame();
        f.data = d;
        f.decal = decal;
        // Without a root, the stored local values are used as world values unchanged.
        f.origin = root != null ? root.TransformPoint(d.localPos) : d.localPos;
        Vector3 normal = root != null ? root.TransformDirection(d.localNormal) : d.localNormal;
        // A zero-length stored normal falls back to world up, so the basis below always has a
        // valid axis.
        normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        Vector3 right = root != null ? root.TransformDirection(d.localRight) : d.localRight;
        // Removes the normal component so that right lies in the decal plane. If right was
        // parallel to the normal, nothing is left, and AnyPerpendicular supplies an axis.
        right -= normal * Vector3.Dot(right, normal);
        right = right.sqrMagnitude > 1e-8f ? right.normalized : PbrDecalData.AnyPerpendicular(normal);
        // The user rotation turns right about the normal after the projection, so right stays in
        // the plane. Angles under 0.0001 degrees are skipped.
        if (Mathf.Abs(d.rotationDeg) > 0.0001f) right = Quaternion.AngleAxis(d.rotationDeg, normal) * right;
        f.right = right;
        // up is built from normal and right, so right, up and normal are mutually perpendicular;
        // forward then points into the surface.
        f.up = Vector3.Cross(normal, right).normalized;
        f.forward = -normal;
        // width and height are fractions of the model size. For example, width 0.1 with modelSize
        // 2 gives halfW 0.1. The floor keeps a zero size from producing a degenerate box.
        f.halfW = Mathf.Max(0.000001f, d.width * modelSize * 0.5f);
        f.halfH = Mathf.Max(0.000001f, d.height * modelSize * 0.5f);
        // depth is the larger half-extent times depthFactor, with the factor floored at 0.01. For
        // example, halfW 0.1, halfH 0.05 and depthFactor 0.5 give depth 0.05.
        f.depth = Mathf.Max(0.000001f, Mathf.Max(f.halfW, f.halfH) * Mathf.Max(0.01f, d.depthFactor));
        // The half-diagonal of the box, so a cube of side 2r covers it in any orientation. For
        // 0.1, 0.05 and 0.05 this gives r ≈ 0.122 and a cube about 0.245 wide.
        float radius = Mathf.Sqrt(f.halfW * f.halfW + f.halfH * f.halfH + f.depth * f.depth);
        f.bounds = new Bounds(f.origin, Vector3.one * (2f * radius));
        if (d.wrapMode == WrapAround)
        {
            // wrapLength is measured in decal heights: 3 with halfH 0.05 asks for a path 0.3 long.
            // Zero or a negative value passes 0.
            float length = d.wrapLength > 0f ? d.wrapLength * 2f * f.halfH : 0f;
            // Fills f.around in place. The bounds grow only when a path is found; otherwise the
            // decal bakes as a flat square.
            PbrDecalWrapAround.Find(f.origin, normal, f.right, f.up, f.halfH, length, modelSize, OrientationGizmo.PaintRaycastMask(), f.around);
            if (f.around.found)
            {
                // Each path point gets a cube of half-width max(halfH, depth)×1.2 plus one path
                // step, so the band around the path falls inside the bounds.
                float pad = Mathf.Max(f.halfH, f.depth) * 1.2f + f.around.step;
                for (int i = 0; i < f.around.points.Count; i++)
                    f.bounds.Encapsulate(new Bounds(f.around.points[i], Vector3.one * (2f * pad)));
            }
        }
        else if (d.wrapMode != WrapFlat)
        {
            // Fills foldPlus and foldMinus in place. The default wrapFoldAngleDeg of 30 is passed
            // on as the falloff angle.
            PbrDecalFold.Find(f.origin, normal, f.right, f.up, f.halfW, f.halfH, d.wrapMode, wrapFoldAngleDeg, OrientationGizmo.PaintRaycastMask(), f.foldPlus, f.foldMinus);
            if (f.foldPlus.found)
                f.bounds.Encapsulate(new Bounds(f.foldPlus.origin + f.foldPlus.along * f.foldPlus.reach * 0.5f, Vector3.one * (2f * radius)));
            if (f.foldMinus.found)
                f.bounds.Encapsulate(new Bounds(f.foldMinus.origin + f.foldMinus.along * f.foldMinus.reach * 0.5f, Vector3.one * (2f * radius)));
        }
        return f;
    }

    /// <summary>
    /// True only when the asset has the channel, the placement has it switched on, and the product
    /// of the two amounts is large enough. Height and Normal accept negative amounts (-0.5 writes),
    /// while other channels need at least +0.0001.
    /// </summary>
    public static bool Writes(PbrDecalData d, PbrDecal decal, PaintChannel ch)
    {
        if (d == null || decal == null) return false;
        if (!decal.Has(ch) || !d.ChannelOn(ch)) return false;
        float amount = decal.Amount(ch) * d.ChannelAmount(ch);
        if (ch == PaintChannel.Height || ch == PaintChannel.Normal) return Mathf.Abs(amount) >= 0.0001f;
        return amount >= 0.0001f;
    }

    /// <summary>
    /// A coarse world-AABB test. A part without a Renderer always counts as reached, and an overlap
    /// does not mean the decal touches the surface.
    /// </summary>
    static bool PartReaches(PaintManager pm, Bounds reach)
    {
        var r = pm.gameObject.GetComponent<Renderer>();
        if (r == null) return true;
        return r.bounds.Intersects(reach);
    }

    /// <summary>
    /// With separate layers on, a null placement or one with an empty layerName falls into the
    /// default group. Bake relies on this when it groups the store's null items.
    /// </summary>
    public string GroupOf(PbrDecalData d)
    {
        if (!separateLayers) return layerName;
        if (d == null || string.IsNullOrEmpty(d.layerName)) return layerName;
        return d.layerName;
    }

    /// <summary>
    /// Names are compared trimmed and case-insensitively. An empty or null name never matches
    /// anything, not even another empty name.
    /// </summary>
    static bool SameName(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name counts as a group only while some placement in the store uses it. A layer with that
    /// name and no decals is not a group here.
    /// </summary>
    public bool IsGroupName(string name)
    {
        if (store == null || string.IsNullOrEmpty(name)) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            var item = store.items[i];
            if (item != null && SameName(GroupOf(item), name)) return true;
        }
        return false;
    }

    // the active Color layer's name when it is a decal group, else ""
    public string ActiveGroup()
    {
        // Returns "" when there are no layers, when no layer is active, or when the active layer's
        // name belongs to no placement.
        if (layerManager == null || !layerManager.HasLayers()) return "";
        int active = layerManager.GetActiveLayerIndex();
        if (active < 0) return "";
        string name = layerManager.GetLayerName(active);
        if (!IsGroupName(name)) return "";
        return name.Trim();
    }

    /// <summary>
    /// Tries these in order: the default group when layers are shared; the active vector layer when
    /// it accepts new objects, which also stamps vectorOrder; its own layer when requested or when
    /// the budget allows; otherwise a neighbour's group, the active group, or the newest placement
    /// of the same skeleton kind; and finally a fresh unique name.
    /// </summary>
    public string GroupForNew(PbrDecalData d, PbrDecalData near = null)
    {
        if (!separateLayers) return layerName;
        if (!newSetNext && VectorLayer.NewObjectsJoin())
        {
            lastGroupReason = "";
            if (d != null) d.vectorOrder = VectorLayer.Active.NextOrder();
            return VectorLayer.Active.layerName;
        }
        bool ownLayer = newSetNext;
        // The request is consumed here, whichever branch follows, so it applies to one decal only.
        newSetNext = false;
        lastGroupReason = "";
        if (!ownLayer && ownLayerEach)
        {
            // A budget refusal leaves an explanation for the panel, with MB values derived from
            // the figures OwnLayerFits just recorded.
            if (OwnLayerFits()) ownLayer = true;
            else lastGroupReason = "shares a layer - one more decal layer (" + (lastSetBytes / 1048576L).ToString() + " MB) would pass the decal memory budget (" + (lastBudgetBytes / 1048576L).ToString() + " MB). Ctrl+Shift+N with the Pointer splits it out anyway.";
        }
        if (!ownLayer)
        {
            // A neighbour's group wins only when the neighbour is a different placement and
            // already has a name.
            if (near != null && !ReferenceEquals(near, d) && !string.IsNullOrEmpty(near.layerName)) return near.layerName;
            string active = ActiveGroup();
            if (active.Length > 0) return active;
            bool skeleton = d != null && d.IsSkeleton;
            if (store != null)
            {
                // Walks from the end of the store, so the most recently stored placement of the
                // same skeleton kind supplies the group.
                for (int i = store.items.Count - 1; i >= 0; i--)
                {
                    var item = store.items[i];
                    if (item != null && !ReferenceEquals(item, d) && item.IsSkeleton == skeleton && !string.IsNullOrEmpty(item.layerName))
                        return item.layerName;
                }
            }
        }
        // Reached either when its own layer was granted or when no existing group fitted.
        string wanted = d != null && d.IsSkeleton ? skeletonLayerName : decalLayerPrefix + (d != null && !string.IsNullOrEmpty(d.decalName) ? d.decalName : "decal");
        return UniqueGroupName(wanted);
    }

    // bytes one more set layer costs across all parts
    public long SetCostBytes()
    {
        // One more set means one more layer per part, so the cost sums each part's bottom-layer
        // size. For example, two parts at 2048×2048 with an 8-byte format give 64 MiB, and factor
        // 2 makes that 128 MiB. Uninitialised parts add nothing.
        long total = 0L;
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0L;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            var layers = pm.LayersController.Layers;
            if (layers == null || layers.Count == 0 || layers[0] == null || layers[0].RenderTexture == null) continue;
            var rt = layers[0].RenderTexture;
            long pixels = (long)rt.width * (long)rt.height;
            // Bytes per pixel for the texture format. A format that reports 0 is counted as 4
            // bytes.
            uint block = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(rt.graphicsFormat);
            total += pixels * (block > 0u ? block : 4u);
        }
        return (long)(total * Mathf.Max(1f, layerCostFactor));
    }

    public long BudgetBytes()
    {
        int mb = SystemInfo.graphicsMemorySize;
        if (mb <= 0) mb = unknownCardMb;
        // MB to bytes times the clamped fraction. For example, 4096 MB × 0.15 gives 644,245,094
        // bytes.
        return (long)(mb * 1048576.0 * Mathf.Clamp01(ownLayerBudgetFraction));
    }

    public bool OwnLayerFits()
    {
        lastSetBytes = SetCostBytes();
        lastBudgetBytes = BudgetBytes();
        var names = GroupNames();
        lastSetCount = names.Count;
        // Counts the existing groups plus the new one. At 128 MiB per set and a 614.4 MiB budget,
        // three groups fit (4 × 128 = 512), but four do not (5 × 128 = 640).
        return lastSetBytes * (names.Count + 1) <= lastBudgetBytes;
    }

    /// <summary>
    /// Counts the non-null placements whose group matches, trimmed and case-insensitively.
    /// </summary>
    public int MembersOf(string group)
    {
        int count = 0;
        if (store == null) return 0;
        for (int i = 0; i < store.items.Count; i++)
            if (store.items[i] != null && SameName(GroupOf(store.items[i]), group)) count++;
        return count;
    }

    // moves one decal out of its group into a new layer placed above the group's layer
    public string SplitToOwnLayer(PbrDecalData d)
    {
        // Returns "" when nothing was moved: no store, layers shared, or the placement is alone in
        // a group that the vector layer does not own.
        if (d == null || store == null || !separateLayers) return "";
        string from = GroupOf(d);
        bool vectorOwned = VectorLayer.Owns(from);
        // A vector-owned group can give up even its only member, since the vector layer stays
        // behind.
        if (MembersOf(from) <= 1 && !vectorOwned) return "";
        string to = UniqueGroupName(d.IsSkeleton ? skeletonLayerName : decalLayerPrefix + (!string.IsNullOrEmpty(d.decalName) ? d.decalName : "decal"));
        int fromIndex = ResolveColorLayer(from, false);
        if (layerManager != null && layerManager.HasLayers() && fromIndex >= 0)
        {
            int active = layerManager.GetActiveLayerIndex();
            object activeHandle = active >= 0 ? layerManager.GetLayerHandle(active) : null;
            // The source layer is made active before ResolveColorLayer creates the new layer, so
            // the new layer is added relative to it. The previously active layer is then found
            // again by handle, because indices shift on insert.
            layerManager.SetActiveLayer(fromIndex);
            ResolveColorLayer(to, true);
            int back = activeHandle != null ? layerManager.IndexOfLayer(activeHandle) : -1;
            if (back >= 0) layerManager.SetActiveLayer(back);
        }
        // Only the Color layer is made here. The new group's Height and Normal layers are created
        // by the next Bake that draws into them.
        d.layerName = to;
        store.Changed(d);
        return to;
    }

    /// <summary>
    /// Removes a group's Color layer when the manager allows removal. It removes every part's
    /// Height and Normal layer with the group's name, clearing a layer instead when its removal is
    /// refused, and then drops all bookkeeping for the group. Vector-owned groups are left alone.
    /// </summary>
    public void RemoveGroupLayers(string group)
    {
        if (string.IsNullOrEmpty(group) || VectorLayer.Owns(group)) return;
        ResolveWiring();
        int index = ResolveColorLayer(group, false);
        if (index >= 0 && layerManager != null && layerManager.CanRemoveLayer()) layerManager.RemoveLayer(index);
        if (paintEngine != null && channelLayers != null)
        {
            for (int part = 0; part < paintEngine.activePaintManagers.Count; part++)
            {
                for (int c = 0; c < PbrDecalData.Channels.Length; c++)
                {
                    var ch = PbrDecalData.Channels[c];
                    // The Color channel lives in layerManager, which was handled above, so only
                    // the channel stacks are walked here.
                    if (ch == PaintChannel.Albedo) continue;
                    int li = channelLayers.FindLayerByName(part, ch, group);
                    if (li >= 0 && !channelLayers.RemoveLayer(part, ch, li)) channelLayers.ClearLayer(part, ch, li);
                }
            }
        }
        ForgetGroup(group);
    }

    /// <summary>
    /// Returns false when the decal is already in the group, compared case-insensitively.
    /// BringToFront moves it in the store so that it is drawn over the group's other decals.
    /// </summary>
    public bool JoinGroup(PbrDecalData d, string group)
    {
        if (d == null || store == null || string.IsNullOrEmpty(group) || SameName(GroupOf(d), group)) return false;
        d.layerName = group.Trim();
        store.BringToFront(d);
        store.Changed(d);
        return true;
    }

    /// <summary>
    /// Tries the name itself, then adds " 2" up to " 998". If every candidate is taken, the wanted
    /// name is returned as it is.
    /// </summary>
    public string UniqueGroupName(string wanted)
    {
        if (!NameTaken(wanted)) return wanted;
        for (int i = 2; i < 999; i++)
        {
            string candidate = wanted + " " + i.ToString();
            if (!NameTaken(candidate)) return candidate;
        }
        return wanted;
    }

    /// <summary>
    /// A name is taken when a placement uses it, or when a Color layer carries it. The exception is
    /// the layer this baker cached for that name, which stays reusable once its decals are gone.
    /// Without any layers, only the cache is consulted.
    /// </summary>
    bool NameTaken(string n)
    {
        if (IsGroupName(n)) return true;
        if (layerManager == null || !layerManager.HasLayers()) return colorHandles.ContainsKey(n);
        int index = layerManager.FindLayerByName(n);
        if (index < 0) return false;
        object handle;
        if (colorHandles.TryGetValue(n, out handle) && handle != null && layerManager.IndexOfLayer(handle) == index) return false;
        return true;
    }

    // gives every decal without a group one - all of them the same new group
    public void AssignGroups()
    {
        // The first unnamed placement gets a group from GroupForNew, and every later unnamed one
        // reuses that name, so one call makes at most one new group.
        if (store == null || assigningGroups) return;
        assigningGroups = true;
        try
        {
            string shared = null;
            for (int i = 0; i < store.items.Count; i++)
            {
                var item = store.items[i];
                if (item == null || !string.IsNullOrEmpty(item.layerName)) continue;
                if (!separateLayers) item.layerName = layerName;
                else
                {
                    if (shared == null) shared = GroupForNew(item, null);
                    item.layerName = shared;
                }
            }
        }
        finally
        {
            assigningGroups = false;
        }
    }

    /// <summary>
    /// A group whose Color layer cannot be found, or a missing layer manager, counts as visible.
    /// </summary>
    public bool GroupVisible(PbrDecalData d)
    {
        if (layerManager == null) return true;
        int index = ResolveColorLayer(GroupOf(d), false);
        return index < 0 || layerManager.IsLayerVisible(index);
    }

    /// <summary>
    /// Single-group form: it uses the group of the first non-null placement, or layerName when
    /// there is none.
    /// </summary>
    public int ResolveColorLayer(bool create)
    {
        string group = layerName;
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                if (store.items[i] != null) { group = GroupOf(store.items[i]); break; }
            }
        }
        return ResolveColorLayer(group, create);
    }

    /// <summary>
    /// Looks the layer up in three steps: the cached handle, which survives renames and reordering;
    /// then a name search, which re-caches the handle; then, if create is set, a new layer. It
    /// returns -1 without layers, for an empty name, or when creation fails.
    /// </summary>
    public int ResolveColorLayer(string group, bool create)
    {
        if (layerManager == null || !layerManager.HasLayers() || string.IsNullOrEmpty(group)) return -1;
        object handle;
        colorHandles.TryGetValue(group, out handle);
        int index = handle != null ? layerManager.IndexOfLayer(handle) : -1;
        if (index < 0)
        {
            int found = layerManager.FindLayerByName(group);
            if (found >= 0)
            {
                index = found;
                colorHandles[group] = layerManager.GetLayerHandle(index);
            }
        }
        if (index >= 0 || !create) return index;
        int active = layerManager.GetActiveLayerIndex();
        object activeHandle = active >= 0 ? layerManager.GetLayerHandle(active) : null;
        layerManager.AddLayer();
        // AddLayer is expected to leave the new layer active, so the active index is read as the
        // new layer's index.
        index = layerManager.GetActiveLayerIndex();
        if (index < 0) return -1;
        layerManager.RenameLayer(index, group);
        colorHandles[group] = layerManager.GetLayerHandle(index);
        int back = activeHandle != null ? layerManager.IndexOfLayer(activeHandle) : -1;
        // The caller's active layer is restored unless it is the new layer itself. The result is
        // then read again through the handle, because that switch may change indices.
        if (back >= 0 && back != index) layerManager.SetActiveLayer(back);
        return layerManager.IndexOfLayer(colorHandles[group]);
    }

    /// <summary>
    /// Single-group form, as for the Color layer: first non-null placement's group, or layerName.
    /// </summary>
    public int ResolveChannelLayer(int part, PaintChannel ch, bool create)
    {
        string group = layerName;
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                if (store.items[i] != null) { group = GroupOf(store.items[i]); break; }
            }
        }
        return ResolveChannelLayer(group, part, ch, create);
    }

    /// <summary>
    /// Channel layers are found by name only, with no handle cache. Creation needs the part's
    /// channel stack to exist already and returns -1 otherwise.
    /// </summary>
    public int ResolveChannelLayer(string group, int part, PaintChannel ch, bool create)
    {
        if (channelLayers == null || string.IsNullOrEmpty(group)) return -1;
        int index = channelLayers.FindLayerByName(part, ch, group);
        if (index >= 0 || !create) return index;
        if (!channelLayers.HasStack(part, ch)) return -1;
        int active = channelLayers.GetActiveLayerIndex(part, ch);
        object activeHandle = active >= 0 ? channelLayers.GetLayerHandle(part, ch, active) : null;
        int added = channelLayers.AddLayer(part, ch);
        if (added < 0) return -1;
        object handle = channelLayers.GetLayerHandle(part, ch, added);
        channelLayers.RenameLayer(part, ch, added, group);
        if (channelLink == null) channelLink = FindObjectOfType<LayerChannelLink>(true);
        // The stack is aligned right after the add and the rename. The final index is read through
        // the handle, because the alignment or the restored active layer may move it.
        if (channelLink != null) channelLink.AlignStackNow(part, ch);
        int back = activeHandle != null ? channelLayers.IndexOfLayer(part, ch, activeHandle) : -1;
        if (back >= 0) channelLayers.SetActiveLayer(part, ch, back);
        return channelLayers.IndexOfLayer(part, ch, handle);
    }

    /// <summary>
    /// Collects every group it knows of: cached names, the groups of current placements, and the
    /// default name. It resets the slot records, then removes or clears each group's Color and
    /// channel layers and empties the handle cache.
    /// </summary>
    public void RemoveLayers()
    {
        var groups = new List<string>(colorHandles.Keys);
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                string g = GroupOf(store.items[i]);
                if (!groups.Contains(g)) groups.Add(g);
            }
        }
        if (!groups.Contains(layerName)) groups.Add(layerName);
        written.Clear();
        uncommitted.Clear();
        // With knownGroups empty, the next Bake treats every group as first seen and clears all of
        // its slots.
        knownGroups.Clear();
        ResolveWiring();
        for (int i = 0; i < groups.Count; i++)
        {
            string group = groups[i];
            int index = ResolveColorLayer(group, false);
            if (index >= 0 && layerManager != null && layerManager.CanRemoveLayer()) layerManager.RemoveLayer(index);
            if (paintEngine == null || channelLayers == null) continue;
            for (int part = 0; part < paintEngine.activePaintManagers.Count; part++)
            {
                for (int c = 0; c < PbrDecalData.Channels.Length; c++)
                {
                    var ch = PbrDecalData.Channels[c];
                    if (ch == PaintChannel.Albedo) continue;
                    int li = channelLayers.FindLayerByName(part, ch, group);
                    if (li >= 0 && !channelLayers.RemoveLayer(part, ch, li)) channelLayers.ClearLayer(part, ch, li);
                }
            }
        }
        colorHandles.Clear();
    }

    /// <summary>
    /// Every map is matched trimmed and case-insensitively, so "Decals" also drops "decals ". The
    /// layers themselves are not touched.
    /// </summary>
    public void ForgetGroup(string group)
    {
        if (string.IsNullOrEmpty(group)) return;
        RemoveKeys(written, group);
        RemoveKeys(uncommitted, group);
        // Signatures are stored under VectorReachLog's key form, not under the raw group name.
        committedSigs.Remove(VectorReachLog.KeyOf(group));
        var drop = new List<string>();
        foreach (string g in knownGroups)
            if (SameName(g, group)) drop.Add(g);
        for (int i = 0; i < drop.Count; i++) knownGroups.Remove(drop[i]);
        drop.Clear();
        foreach (var kv in colorHandles)
            if (SameName(kv.Key, group)) drop.Add(kv.Key);
        for (int i = 0; i < drop.Count; i++) colorHandles.Remove(drop[i]);
    }

    /// <summary>
    /// The keys are collected first and removed afterwards, because a Dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    static void RemoveKeys(Dictionary<string, HashSet<int>> map, string group)
    {
        var drop = new List<string>();
        foreach (var kv in map)
            if (SameName(kv.Key, group)) drop.Add(kv.Key);
        for (int i = 0; i < drop.Count; i++) map.Remove(drop[i]);
    }

    /// <summary>
    /// Drops all bookkeeping without touching any layer. Afterwards every group counts as first
    /// seen, and the reach log is emptied.
    /// </summary>
    public void ForgetAll()
    {
        written.Clear();
        uncommitted.Clear();
        knownGroups.Clear();
        colorHandles.Clear();
        committedSigs.Clear();
        if (reachLog != null) reachLog.Clear();
    }

    /// <summary>
    /// Counts any non-empty set, including the -1 vector marker.
    /// </summary>
    public bool HasUncommitted()
    {
        foreach (var kv in uncommitted)
            if (kv.Value != null && kv.Value.Count > 0) return true;
        return false;
    }

    public void ForgetUncommitted()
    {
        uncommitted.Clear();
    }

    /// <summary>
    /// Get-or-create: the set it returns is stored in the map, so adding to it updates the record.
    /// </summary>
    static HashSet<int> SetOf(Dictionary<string, HashSet<int>> map, string g)
    {
        HashSet<int> set;
        if (!map.TryGetValue(g, out set))
        {
            set = new HashSet<int>();
            map[g] = set;
        }
        return set;
    }

    public bool Bake(Transform root, bool commit)
    {
        return Bake(root, commit, null);
    }

    /// <summary>
    /// Returns false only for missing wiring, a model without layers or a missing shader. Otherwise
    /// it returns true, even when nothing was drawn, and lastProblem explains why. onlyGroups
    /// limits drawing, clearing and commit bookkeeping to the named groups.
    /// </summary>
    public bool Bake(Transform root, bool commit, HashSet<string> onlyGroups)
    {
        lastProblem = "";
        pendingChannels = false;
        if (paintEngine == null || layerManager == null || store == null) { lastProblem = "not wired"; return false; }
        if (!layerManager.HasLayers()) { lastProblem = "no model"; return false; }
        if (!EnsureMaterials()) return false;
        ResolveWiring();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Runs before grouping so that no placement is left without a group name.
        AssignGroups();
        // Decal sizes scale with this. The floor keeps a degenerate model from collapsing every
        // frame.
        float modelSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));

        frames.Clear();
        bool vectorDecals = false;   // some decal belongs to the vector layer's group
        for (int i = 0; i < store.items.Count; i++)
        {
            var item = store.items[i];
            if (sharedDraw)
            {
                // A shared draw frames only the listed placements, vector-owned ones included. A
                // normal bake skips vector-owned placements and only notes that they exist.
                if (onlyDecals != null && !onlyDecals.Contains(item)) continue;
            }
            else if (item != null && VectorLayer.Owns(GroupOf(item)))
            {
                vectorDecals = true;
                continue;
            }
            var f = FrameOf(item, root, modelSize);
            if (f != null) frames.Add(f);
        }
        if (sharedDraw)
        {
            // stable sort by vector order
            for (int i = 1; i < frames.Count; i++)
            {
                var f = frames[i];
                int j = i - 1;
                for (; j >= 0 && frames[j].data.vectorOrder > f.data.vectorOrder; j--) frames[j + 1] = frames[j];
                frames[j + 1] = f;
            }
        }

        var groups = new List<string>();
        var byGroup = new Dictionary<string, List<Frame>>();
        // Groups with no usable frame still enter, so their old pixels get cleared.
        for (int i = 0; i < store.items.Count; i++)
        {
            string g = GroupOf(store.items[i]);
            if (!sharedDraw && VectorLayer.Owns(g)) continue;
            if (!groups.Contains(g))
            {
                groups.Add(g);
                byGroup[g] = new List<Frame>();
            }
        }
        // A group that no placement uses any more, but that still has written slots, is kept for
        // one more pass so that those slots are cleared.
        foreach (var kv in written)
        {
            if (!sharedDraw && VectorLayer.Owns(kv.Key)) continue;
            if (kv.Value != null && kv.Value.Count > 0 && !groups.Contains(kv.Key))
            {
                groups.Add(kv.Key);
                byGroup[kv.Key] = new List<Frame>();
            }
        }
        for (int i = 0; i < frames.Count; i++) byGroup[GroupOf(frames[i].data)].Add(frames[i]);
        // Lower groups are drawn first, so a higher group's blend-below composite already includes
        // the pixels they just wrote.
        SortGroupsBottomUp(groups);
        lastGroups = new List<string>(groups);
        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        // Live reach is logged for every group, before the onlyGroups filter removes any of them.
        for (int i = 0; i < groups.Count; i++) reachLog.Live(groups[i], BoundsOf(byGroup[groups[i]]));
        if (onlyGroups != null)
        {
            for (int i = groups.Count - 1; i >= 0; i--)
                if (!InSet(onlyGroups, groups[i])) groups.RemoveAt(i);
        }
        lastGroupsDrawn = groups.Count;

        targets.Clear();
        var litChannels = new HashSet<PaintChannel>();
        var colorIndexOf = new Dictionary<string, int>();
        for (int gi = 0; gi < groups.Count; gi++)
        {
            string group = groups[gi];
            var groupFrames = byGroup[group];
            // A shared draw uses a throwaway set, so the persistent written records stay as they
            // are.
            var groupWritten = sharedDraw ? new HashSet<int>() : SetOf(written, group);
            // A group seen for the first time clears every slot once, wiping pixels a same-named
            // layer may still hold from before.
            bool firstSight = !sharedDraw && !knownGroups.Contains(group);
            // A Color layer is created only for a group that has frames. An empty group only finds
            // an existing one.
            int colorIndex = ResolveColorLayer(group, groupFrames.Count > 0);
            colorIndexOf[group] = colorIndex;
            // A group becomes known once it has a layer or frames. One with neither is checked
            // again on the next Bake.
            if (!sharedDraw && (colorIndex >= 0 || groupFrames.Count > 0)) knownGroups.Add(group);
            for (int part = 0; part < paintEngine.activePaintManagers.Count; part++)
            {
                var pm = paintEngine.activePaintManagers[part];
                if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
                // Hidden or blocked parts are skipped entirely: nothing is drawn or cleared there,
                // and their written slots stay on record.
                if (layerManager.IsPositionalSubmeshHidden(part) || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                for (int c = 0; c < PbrDecalData.Channels.Length; c++)
                {
                    var ch = PbrDecalData.Channels[c];
                    bool draw = false;
                    // The channel is drawn when any frame of the group writes it and reaches the
                    // part's bounds.
                    for (int k = 0; k < groupFrames.Count && !draw; k++)
                        draw = Writes(groupFrames[k].data, groupFrames[k].decal, ch) && PartReaches(pm, groupFrames[k].bounds);
                    // Previously written or first-seen slots are cleared. When draw is also true,
                    // the target draws instead of clearing.
                    bool clear = firstSight || groupWritten.Contains(Key(part, ch));
                    if (!draw && !clear) continue;
                    PaintManager chPm;
                    int layerIndex;
                    if (ch == PaintChannel.Albedo)
                    {
                        chPm = pm;
                        layerIndex = colorIndex;
                    }
                    else
                    {
                        // A channel manager is created only when something will be drawn. A clear
                        // only looks up an existing manager.
                        chPm = draw ? paintEngine.EnsureChannelManager(pm, ch) : paintEngine.ChannelManagerFor(pm, ch);
                        if (chPm == null || !chPm.Initialized || chPm.LayersController == null)
                        {
                            // A missing manager matters only for drawing, so only that case marks
                            // the bake as incomplete.
                            if (draw) pendingChannels = true;
                            continue;
                        }
                        // A channel layer is created only when drawing. A clear with no such layer
                        // gives -1 and is skipped.
                        layerIndex = ResolveChannelLayer(group, part, ch, draw);
                    }
                    if (layerIndex < 0) continue;
                    var layers = chPm.LayersController.Layers;
                    if (layers == null || layerIndex >= layers.Count || layers[layerIndex] == null || layers[layerIndex].RenderTexture == null) continue;
                    targets.Add(new Target
                    {
                        part = part,
                        ch = ch,
                        pm = pm,
                        chPm = chPm,
                        layerIndex = layerIndex,
                        layer = layers[layerIndex],
                        draw = draw,
                        group = group,
                        frames = groupFrames
                    });
                    if (draw) litChannels.Add(ch);
                }
            }
        }

        VectorLayer vector = VectorLayer.Active;
        // The vector layer draws its own group. It runs when vector decals exist now or did on the
        // last bake, when it is not already drawing, and when the group filter lets it through.
        bool drawVector = !sharedDraw && vector != null && !vector.IsDrawing && (vectorDecals || vectorHadDecals)
                          && (onlyGroups == null || InSet(onlyGroups, vector.layerName));
        if (drawVector)
        {
            vector.Draw(null);
            if (vector.pendingChannels) pendingChannels = true;
            // -1 records pending vector pixels. The commit loop skips negative keys, because
            // vector.SaveStates saves those layers.
            if (!commit) SetOf(uncommitted, vector.layerName).Add(-1);
        }
        if (!sharedDraw) vectorHadDecals = vectorDecals;

        var grouped = new List<PaintManager>();
        bool undoOpen = false;
        if (commit)
        {
            // The undo group and the coalesce tag are opened before any write and closed in the
            // finally block. Consecutive committing bakes therefore merge into one undo step.
            paintEngine.BeginUndoGroup(true);
            paintEngine.BeginUndoCoalesce(undoTag);
            undoOpen = true;
        }
        int layersWritten = 0;
        int layersCleared = 0;
        var partsDrawn = new HashSet<int>();
        var decalsDrawn = new HashSet<PbrDecalData>();
        bool litShape = false;
        // RenderChannel and ClearTo switch the active render target, so the caller's target is
        // restored in the finally block.
        var prevActive = RenderTexture.active;
        try
        {
            for (int ti = 0; ti < targets.Count; ti++)
            {
                var t = targets[ti];
                var rt = t.layer.RenderTexture;
                int key = Key(t.part, t.ch);
                var groupWritten = sharedDraw ? new HashSet<int>() : SetOf(written, t.group);
                var groupUncommitted = sharedDraw ? new HashSet<int>() : SetOf(uncommitted, t.group);
                // The tape guard is always ended, even when rendering throws, and it is ended by
                // part index with the same texture.
                var guard = layerManager.BeginTapeGuard(rt);
                bool ok = true;
                try
                {
                    // RenderChannel returns false when the part has no posed mesh. That slot is
                    // then neither recorded nor saved.
                    if (t.draw) ok = RenderChannel(t, rt, decalsDrawn);
                    else ClearTo(rt, PaintEngine.GetChannelBlankColor(t.ch));
                }
                finally
                {
                    layerManager.EndTapeGuardByIndex(t.part, guard, rt);
                }
                if (!ok) continue;
                if (t.draw)
                {
                    // A drawn slot is recorded as written, so the next bake that no longer reaches
                    // it clears it. A cleared slot is removed from the record.
                    groupWritten.Add(key);
                    if (sharedWritten != null) sharedWritten.Add(key);
                    layersWritten++;
                    partsDrawn.Add(t.part);
                    if (t.ch != PaintChannel.Albedo) litShape = true;
                }
                else
                {
                    groupWritten.Remove(key);
                    layersCleared++;
                }
                // Channel managers are switched to grouping once each, before their first
                // SaveState. The finally block switches them back.
                if (commit)
                {
                    if (t.ch != PaintChannel.Albedo && !grouped.Contains(t.chPm) && t.chPm.StatesController != null)
                    {
                        t.chPm.StatesController.EnableGrouping(true);
                        grouped.Add(t.chPm);
                    }
                    t.layer.SaveState();
                    groupUncommitted.Remove(key);
                }
                else groupUncommitted.Add(key);
            }
            if (commit)
            {
                // layers baked earlier but not committed yet join this undo step
                foreach (var kv in uncommitted)
                {
                    string group = kv.Key;
                    foreach (int key in new List<int>(kv.Value))
                    {
                        if (key < 0) continue;
                        // Decodes Key(part, ch) = part × 8 + channel. For example, key 19 gives
                        // part 2 and channel value 3. This only holds while channel values stay
                        // below 8.
                        int part = key / 8;
                        var ch = (PaintChannel)(key % 8);
                        if (part < 0 || part >= paintEngine.activePaintManagers.Count) continue;
                        var pm = paintEngine.activePaintManagers[part];
                        if (pm == null || !pm.Initialized) continue;
                        var chPm = ch == PaintChannel.Albedo ? pm : paintEngine.ChannelManagerFor(pm, ch);
                        if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;
                        int colorIndex;
                        // Uses the index found in this Bake when there is one, otherwise a lookup
                        // that never creates a layer.
                        if (!colorIndexOf.TryGetValue(group, out colorIndex)) colorIndex = ResolveColorLayer(group, false);
                        int layerIndex = ch == PaintChannel.Albedo ? colorIndex : ResolveChannelLayer(group, part, ch, false);
                        var layers = chPm.LayersController.Layers;
                        if (layerIndex < 0 || layers == null || layerIndex >= layers.Count || layers[layerIndex] == null) continue;
                        if (ch != PaintChannel.Albedo && !grouped.Contains(chPm) && chPm.StatesController != null)
                        {
                            chPm.StatesController.EnableGrouping(true);
                            grouped.Add(chPm);
                        }
                        layers[layerIndex].SaveState();
                    }
                }
                if (drawVector) vector.SaveStates(grouped);
                // Every pending slot is now saved, the vector marker included, so the whole map is
                // reset.
                uncommitted.Clear();
                commits++;
            }
        }
        finally
        {
            // Restores the caller's render target, ends grouping on each manager that was
            // switched, then closes the coalesce tag and the undo group in the reverse order of
            // opening.
            RenderTexture.active = prevActive;
            for (int i = 0; i < grouped.Count; i++)
            {
                if (grouped[i] != null && grouped[i].StatesController != null) grouped[i].StatesController.DisableGrouping(true);
            }
            if (undoOpen)
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
            }
        }

        var renderedParts = new HashSet<int>();
        var recomposited = new HashSet<int>();
        // Each part is re-rendered once for Color, and each (part, channel) stack is recomposited
        // once, however many groups wrote to it. A shared draw skips this step.
        for (int i = 0; !sharedDraw && i < targets.Count; i++)
        {
            var t = targets[i];
            if (t.ch == PaintChannel.Albedo)
            {
                if (renderedParts.Add(t.part) && t.pm.Initialized) t.pm.Render();
            }
            else if (recomposited.Add(Key(t.part, t.ch)))
            {
                if (channelLayers != null) channelLayers.Recomposite(t.part, t.ch);
                else if (t.chPm.Initialized) t.chPm.Render();
            }
        }
        // Only Height or Normal writes switch the display, and only when it is not already showing
        // PBR.
        if (showPbrOnBake && litShape && !paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);

        bakes++;
        lastDecalsDrawn = decalsDrawn.Count;
        lastPartsDrawn = partsDrawn.Count;
        lastLayersWritten = layersWritten;
        lastLayersCleared = layersCleared;
        var names = new List<string>();
        // Channel names follow the order of PbrDecalData.Channels, not the order in which they
        // were drawn.
        for (int i = 0; i < PbrDecalData.Channels.Length; i++)
        {
            if (litChannels.Contains(PbrDecalData.Channels[i])) names.Add(ChannelLayerManager.DisplayName(PbrDecalData.Channels[i]));
        }
        lastChannels = string.Join(", ", names.ToArray());
        watch.Stop();
        lastMs = (float)watch.Elapsed.TotalMilliseconds;
        // No frames means either an empty store or no placement whose asset could be used. Frames
        // that were not written anywhere mean no part was in reach.
        if (frames.Count == 0) lastProblem = store.items.Count == 0 ? "no decals placed" : "no decal found by name";
        else if (layersWritten == 0) lastProblem = "no part in reach";
        // When only the vector layer had decals, its own problem text replaces the one above.
        if (drawVector && frames.Count == 0) lastProblem = vector.lastProblem;
        if (commit) NoteCommittedGroups(groups, byGroup);
        // Vector groups are skipped in the group loop, so the vector layer is notified separately,
        // with empty bounds.
        if (commit && drawVector) VectorStackPropagator.Notify(vector.layerName, default(Bounds), false);
        return true;
    }

    /// <summary>
    /// Scans the set instead of calling Contains, so the match is trimmed and case-insensitive,
    /// whatever comparer the set has.
    /// </summary>
    static bool InSet(HashSet<string> set, string g)
    {
        foreach (string s in set)
            if (SameName(s, g)) return true;
        return false;
    }

    /// <summary>
    /// Unions the frames' bounds through VectorReachLog.Union, starting from default bounds. A null
    /// or empty list gives default bounds.
    /// </summary>
    static Bounds BoundsOf(List<Frame> gf)
    {
        Bounds b = default(Bounds);
        if (gf == null) return b;
        for (int i = 0; i < gf.Count; i++) b = VectorReachLog.Union(b, gf[i].bounds);
        return b;
    }

    // orders groups by their Color layer index, bottom first; groups without a layer go last
    void SortGroupsBottomUp(List<string> groups)
    {
        // A stable insertion sort on Color layer index. Indices 3, none and 1 give the order 1, 3,
        // none. Groups without a layer get int.MaxValue and keep their relative order at the end.
        if (groups.Count < 2 || layerManager == null || !layerManager.HasLayers()) return;
        var order = new List<int>();
        for (int i = 0; i < groups.Count; i++)
        {
            int index = ResolveColorLayer(groups[i], false);
            order.Add(index < 0 ? int.MaxValue : index);
        }
        for (int i = 1; i < groups.Count; i++)
        {
            string g = groups[i];
            int o = order[i];
            int j = i - 1;
            for (; j >= 0 && order[j] > o; j--)
            {
                groups[j + 1] = groups[j];
                order[j + 1] = order[j];
            }
            groups[j + 1] = g;
            order[j + 1] = o;
        }
    }

    /// <summary>
    /// The placement signature from PbrDecalUndo.Sig plus each placement's revision in frame order.
    /// An empty group gives "".
    /// </summary>
    static string GroupSig(List<Frame> gf)
    {
        if (gf == null || gf.Count == 0) return "";
        var items = new List<PbrDecalData>();
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < gf.Count; i++)
        {
            items.Add(gf[i].data);
            sb.Append(gf[i].data.revision).Append(',');
        }
        return PbrDecalUndo.Sig(items) + "#" + sb.ToString();
    }

    /// <summary>
    /// An emptied group loses its reach and signature and notifies with its old bounds, flagged by
    /// whether it had any. A non-empty group records its committed reach and notifies only when its
    /// signature changed.
    /// </summary>
    void NoteCommittedGroups(List<string> groups, Dictionary<string, List<Frame>> byGroup)
    {
        if (reachLog == null) reachLog = VectorReachLog.On(gameObject);
        for (int i = 0; i < groups.Count; i++)
        {
            string group = groups[i];
            List<Frame> gf;
            byGroup.TryGetValue(group, out gf);
            string key = VectorReachLog.KeyOf(group);
            if (gf == null || gf.Count == 0)
            {
                Bounds was;
                bool had = reachLog.Remove(group, out was);
                committedSigs.Remove(key);
                VectorStackPropagator.Notify(group, was, had);
            }
            else
            {
                string sig = GroupSig(gf);
                string old;
                bool same = committedSigs.TryGetValue(key, out old) && old == sig;
                committedSigs[key] = sig;
                bool grew;
                Bounds reach = reachLog.Commit(group, BoundsOf(gf), out grew);
                if (!same) VectorStackPropagator.Notify(group, reach, true);
            }
        }
    }

    /// <summary>
    /// Distinct group names, compared case-insensitively, in the order they first appear in the
    /// store. AssignGroups runs first so that unnamed placements are included.
    /// </summary>
    public List<string> GroupNames()
    {
        var names = new List<string>();
        if (store == null) return names;
        AssignGroups();
        for (int i = 0; i < store.items.Count; i++)
        {
            var item = store.items[i];
            if (item == null) continue;
            string g = GroupOf(item);
            bool seen = false;
            for (int j = 0; j < names.Count && !seen; j++) seen = SameName(names[j], g);
            if (!seen) names.Add(g);
        }
        return names;
    }

    /// <summary>
    /// The union of the frame bounds of the group's placements. It returns false with no store, no
    /// root, no members, or any member without a usable asset. blends reports whether blendBelow
    /// would composite Height or Normal under the group.
    /// </summary>
    public bool GroupReach(string group, Transform root, out Bounds reach, out bool blends)
    {
        reach = default(Bounds);
        blends = false;
        if (store == null || root == null) return false;
        float modelSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        bool any = false;
        for (int i = 0; i < store.items.Count; i++)
        {
            var item = store.items[i];
            if (item == null || !SameName(GroupOf(item), group)) continue;
            var f = FrameOf(item, root, modelSize);
            if (f == null) return false;
            reach = VectorReachLog.Union(reach, f.bounds);
            if (blendBelow && (Writes(item, f.decal, PaintChannel.Height) || Writes(item, f.decal, PaintChannel.Normal))) blends = true;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Draws the target's decals one after another into scratch textures at the layer's size,
    /// resolves the result into rt, then dilates it and updates its mips. It returns false only
    /// when the part has no posed mesh.
    /// </summary>
    bool RenderChannel(Target t, RenderTexture rt, HashSet<PbrDecalData> decalsDrawn)
    {
        var mesh = PaintEngine.GetPaintManagerPosedMesh(t.pm);
        if (mesh == null) return false;
        var m = t.pm.gameObject.transform.localToWorldMatrix;
        // Clamps the part's submesh index into the mesh's range, so an out-of-range index draws
        // the nearest submesh.
        int sub = Mathf.Clamp(t.pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        var accA = Scratch(rt.width, rt.height);
        RenderTexture accB = null;
        RenderTexture below = null;
        try
        {
            // -1 when the part's matrix mirrors geometry (negative determinant), otherwise 1.
            bakeMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);
            bakeMat.SetFloat("_Mode", ModeOf(t.ch));
            // The accumulation starts fully transparent, so texels that no decal covers stay
            // empty.
            ClearTo(accA, new Color(0f, 0f, 0f, 0f));
            var acc = accA;
            int drawn = 0;
            var list = t.frames != null ? t.frames : frames;
            for (int k = 0; k < list.Count; k++)
            {
                var f = list[k];
                // Filtered again per decal, because the target draws when any one decal qualifies.
                if (!Writes(f.data, f.decal, t.ch) || !PartReaches(t.pm, f.bounds)) continue;
                SetFrameUniforms(f, t.ch);
                var dst = accA;
                // The first decal draws straight into accA with no accumulation bound.
                if (drawn == 0)
                {
                    bakeMat.SetFloat("_HasAcc", 0f);
                    bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
                }
                else
                {
                    // each decal reads the accumulation of the decals before it
                    if (accB == null) accB = Scratch(rt.width, rt.height);
                    // Ping-pong: dst is the other scratch texture, first filled with a copy of acc
                    // so texels the mesh misses keep their value, while acc is bound for reading.
                    // The third decal, for example, reads accB and writes accA.
                    dst = acc == accA ? accB : accA;
                    Graphics.Blit(acc, dst);
                    bakeMat.SetTexture("_AccTex", acc);
                    bakeMat.SetFloat("_HasAcc", 1f);
                }
                RenderTexture.active = dst;
                bakeMat.SetPass(0);
                Graphics.DrawMeshNow(mesh, m, sub);
                acc = dst;
                drawn++;
                decalsDrawn.Add(f.data);
            }
            bool shape = t.ch == PaintChannel.Height || t.ch == PaintChannel.Normal;
            // Blending applies only to Height and Normal, and only above the bottom layer or in a
            // shared draw.
            bool blend = blendBelow && (t.layerIndex > 0 || sharedDraw) && shape;
            if (blend && t.layerIndex > 0) below = BelowComposite(t.chPm, t.layerIndex, PaintEngine.GetChannelBlankColor(t.ch));
            // A shared draw adds the layer's own current content on top of whatever lies below it.
            if (blend && sharedDraw) below = VectorLayerBlend.BelowPlusLayer(resolveMat, below, rt, PaintEngine.GetChannelBlankColor(t.ch));
            resolveMat.SetTexture("_BelowTex", below != null ? (Texture)below : Texture2D.blackTexture);
            resolveMat.SetFloat("_HasBelow", below != null ? 1f : 0f);
            // Height resolves around the part's display height base. Every other channel uses 0.5.
            resolveMat.SetFloat("_Base", t.ch == PaintChannel.Height ? HeightBase(t.part) : 0.5f);
            resolveMat.SetFloat("_Mode", ModeOf(t.ch));
            resolveMat.SetFloat("_Opacity", 1f);
            resolveMat.SetVector("_Blank", PaintEngine.GetChannelBlankColor(t.ch));
            // A shared draw resolves through VectorLayerBlend with the dilate mesh. Otherwise pass
            // 1 of the resolve material blits the accumulation into the layer.
            if (sharedDraw) VectorLayerBlend.ResolveOver(resolveMat, acc, rt, MeshGhoster.DilateMeshFor(mesh), t.pm.SubMesh);
            else Graphics.Blit(acc, rt, resolveMat, 1);
        }
        finally
        {
            // All scratch textures are released even when a step throws. The active target is left
            // null, and Bake restores it later.
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(accA);
            if (accB != null) RenderTexture.ReleaseTemporary(accB);
            if (below != null) RenderTexture.ReleaseTemporary(below);
        }
        // Dilation runs on the resolved layer after the scratch textures are released. A shared
        // draw skips it.
        Mesh dilateMesh = sharedDraw ? null : MeshGhoster.DilateMeshFor(mesh);
        if (dilateMesh != null) PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, 0, t.pm.SubMesh);
        // Mips are rebuilt only for layers that use them and do not generate them automatically.
        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
        return true;
    }

    // Draws one decal's Color coverage on one part into a temporary texture; the caller releases it.
    public UnityEngine.RenderTexture DrawColorCoverage(PbrDecalData d, XDPaint.PaintManager pm, UnityEngine.Transform root, int w, int h)
    {
        // Returns null when no frame can be built, the decal has no Color amount, the part is out
        // of reach, or no posed mesh exists. The result is raw coverage of one decal, with no
        // accumulation, resolve or dilation.
        if (d == null || pm == null || !EnsureMaterials()) return null;
        float modelSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        var f = FrameOf(d, root, modelSize);
        if (f == null || !Writes(f.data, f.decal, PaintChannel.Albedo) || !PartReaches(pm, f.bounds)) return null;
        var mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return null;
        var m = pm.gameObject.transform.localToWorldMatrix;
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        var rt = Scratch(w, h);
        ClearTo(rt, new Color(0f, 0f, 0f, 0f));
        bakeMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);
        bakeMat.SetFloat("_Mode", ModeOf(PaintChannel.Albedo));
        SetFrameUniforms(f, PaintChannel.Albedo);
        bakeMat.SetFloat("_HasAcc", 0f);
        bakeMat.SetTexture("_AccTex", Texture2D.blackTexture);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        bakeMat.SetPass(0);
        Graphics.DrawMeshNow(mesh, m, sub);
        RenderTexture.active = prev;
        return rt;
    }

    // Reused for every wrap path; Material.SetVectorArray copies the values.
    static readonly Vector4[] wrapP = new Vector4[257];
    /// <summary>
    /// 257 entries: a path of up to 256 segments needs one more point than segments.
    /// </summary>
    static readonly Vector4[] wrapN = new Vector4[257];
    /// <summary>
    /// Sets every per-decal uniform on bakeMat. It must run before SetPass, which applies the
    /// material's current values to the draw.
    /// </summary>
    void SetFrameUniforms(PbrDecalBaker.Frame f, PaintChannel ch)
    {
        var decal = f.decal;
        var d = f.data;
        var tex = decal.Tex(ch);
        bakeMat.SetTexture("_DecalTex", tex);
        bakeMat.SetVector("_DecalSize", new Vector4(tex.width, tex.height, 0f, 0f));
        bool hasMask = decal.maskTex != null;
        bool useColorMask = !hasMask && decal.colorTex != null;   // without a mask texture the colour's alpha is the shape
        // The shape comes from the mask texture, or else from the colour texture's alpha, or else
        // a white texture with _HasMask at 0.
        bakeMat.SetTexture("_MaskTex", hasMask ? decal.maskTex : (useColorMask ? decal.colorTex : Texture2D.whiteTexture));
        bakeMat.SetFloat("_HasMask", (hasMask || useColorMask) ? 1f : 0f);
        bakeMat.SetFloat("_MaskFromAlpha", useColorMask ? 1f : 0f);
        bakeMat.SetFloat("_ColorAlphaCover", decal.colorAlphaIsCoverage ? 1f : 0f);
        float amt = decal.Amount(ch) * d.ChannelAmount(ch);
        if (ch == PaintChannel.Normal && decal.normalGenerated && decal.heightAmount * d.ChannelAmount(PaintChannel.Height) < 0f) amt = -amt;   // a normal generated from height follows the height's sign
        // Opacity is clamped to 0..1, so amount 0.8 with opacity 1.5 sends 0.8.
        bakeMat.SetFloat("_Amount", amt * Mathf.Clamp01(d.opacity));
        bakeMat.SetColor("_Tint", new Color(d.tint.r, d.tint.g, d.tint.b, 1f));
        // Softness is clamped to 0.001..1, so zero softness still gives a slight edge.
        bakeMat.SetFloat("_EdgeSoft", Mathf.Clamp(decal.edgeSoftness, 0.001f, 1f));
        // The angle is clamped to 1..90 degrees and sent as a cosine: 60 degrees gives 0.5, and 0
        // becomes 1 degree, about 0.99985.
        bakeMat.SetFloat("_FacingMin", Mathf.Cos(Mathf.Clamp(d.maxAngleDeg, 1f, 90f) * Mathf.Deg2Rad));
        bakeMat.SetVector("_Origin", f.origin);
        bakeMat.SetVector("_Right", f.right);
        bakeMat.SetVector("_Up", f.up);
        bakeMat.SetVector("_Forward", f.forward);
        bakeMat.SetVector("_HalfSize", new Vector4(f.halfW, f.halfH, 0f, 0f));
        bakeMat.SetFloat("_Depth", f.depth);
        // The occlusion component is created on first use and wired to the same engine and layer
        // manager.
        if (occlusion == null) { occlusion = GetComponent<PbrDecalOcclusion>(); if (occlusion == null) occlusion = gameObject.AddComponent<PbrDecalOcclusion>(); occlusion.paintEngine = paintEngine; occlusion.layerManager = layerManager; }
        occlusion.Apply(bakeMat, f);
        bakeMat.SetVector("_Flip", new Vector4(d.flipX ? -1f : 1f, d.flipY ? -1f : 1f, 0f, 0f));
        // Wrapping applies only when FrameOf found a path. Otherwise the decal bakes as its flat
        // square.
        bool wrap = d.wrapMode == WrapAround && f.around.found;
        float halfX = f.halfW;   // the square's half width, or half the wrap mapping's width
        bakeMat.SetFloat("_WrapOn", wrap ? 1f : 0f);
        if (wrap)
        {
            // With a wrap, the mapping's width replaces the square's width for the slice border
            // and the wrap uniforms.
            var map = PbrDecalWrapAround.Mapping(f.around, d.nineSlice, f.halfW * 2f);
            halfX = Mathf.Max(0.000001f, map.w * 0.5f);
            SetWrapUniforms(f, map, halfX);
        }
        bakeMat.SetFloat("_SliceOn", d.nineSlice ? 1f : 0f);
        if (d.nineSlice)
        {
            // One border value is used for all four sides. The world-space borders use the
            // possibly wrapped half width.
            float b = PbrDecalSlice.Border(d);
            bakeMat.SetVector("_Slice", new Vector4(b, b, b, b));
            bakeMat.SetVector("_SliceW", PbrDecalSlice.BorderWorld(d, decal, halfX, f.halfH));
        }
        // The frame's reach bounds are sent as a world-space box.
        bakeMat.SetVector("_BoundsMin", f.bounds.min);
        bakeMat.SetVector("_BoundsMax", f.bounds.max);
        bool comb = d.wrapMode == WrapComb;
        // 0 for WrapComb, 1 for every other mode.
        bakeMat.SetFloat("_FoldAxis", comb ? 0f : 1f);
        SetFold("P", f.foldPlus, d.wrapMode != WrapFlat);
        SetFold("M", f.foldMinus, d.wrapMode != WrapFlat);
    }

    // The wrap path's points and segments, up to 256 segments.
    void SetWrapUniforms(PbrDecalBaker.Frame f, Vector4 map, float halfX)
    {
        // The arrays are static and shared, so every unused entry past count is zeroed instead of
        // keeping the previous decal's values.
        var wrap = f.around;
        int count = Mathf.Min(wrap.Segments, 256);
        var points = wrap.points;
        var arc = wrap.arc;
        for (int i = 0; i < 257; i++)
        {
            if (i <= count)
            {
                Vector3 p = points[i];
                // Point i carries the path position in xyz and the arc value for that point in w.
                // Points 0..count are filled.
                wrapP[i] = new Vector4(p.x, p.y, p.z, arc[i]);
            }
            else wrapP[i] = Vector4.zero;
            if (i < count)
            {
                wrap.Segment(i, out Vector3 seg, out Vector3 tan, out float len);
                // Segment i carries its tangent in xyz and its length in w. Only the first count
                // entries are filled.
                wrapN[i] = new Vector4(tan.x, tan.y, tan.z, len);
            }
            else wrapN[i] = Vector4.zero;
        }
        bakeMat.SetVectorArray("_WrapP", wrapP);
        bakeMat.SetVectorArray("_WrapN", wrapN);
        bakeMat.SetFloat("_WrapCount", count);
        // The mapping's first three values, with w set to 1 for a closed path and 0 for an open
        // one.
        bakeMat.SetVector("_WrapUV", new Vector4(map.x, map.y, map.z, wrap.closed ? 1f : 0f));
        bakeMat.SetFloat("_WrapHalfX", halfX);
        Vector3 pn = wrap.planeNormal;
        // The plane is sent as its normal plus its distance term n·p.
        bakeMat.SetVector("_WrapPlane", new Vector4(pn.x, pn.y, pn.z, Vector3.Dot(pn, wrap.planePoint)));
        // The band half-thickness around the path is halfH plus depth. The tolerance below is a
        // quarter of the path step.
        bakeMat.SetFloat("_WrapBand", f.halfH + f.depth);
        bakeMat.SetFloat("_WrapTol", wrap.step * 0.25f);
    }

    // One fold side (P = plus, M = minus) into the per-decal uniforms.
    void SetFold(string tag, PbrDecalFold.Fold g, bool on)
    {
        // The fold is off for flat mode, when no fold was found, or when its reach is near zero.
        // When off, only the flag is written, and the other fold uniforms keep their earlier
        // values.
        bool bend = on && g != null && g.found && g.reach > 0.000001f;
        bakeMat.SetFloat("_Fold" + tag + "On", bend ? 1f : 0f);
        if (!bend) return;
        bakeMat.SetFloat("_Fold" + tag + "Dist", g.distance);
        bakeMat.SetVector("_Fold" + tag + "Origin", g.origin);
        bakeMat.SetVector("_Fold" + tag + "Right", g.right);
        bakeMat.SetVector("_Fold" + tag + "Up", g.up);
        bakeMat.SetVector("_Fold" + tag + "Fwd", g.forward);
        bakeMat.SetVector("_Fold" + tag + "Along", g.along);
    }

    /// <summary>
    /// A temporary ARGBHalf target with no depth, no MSAA, point filtering and clamp addressing.
    /// The caller releases it.
    /// </summary>
    static RenderTexture Scratch(int w, int h)
    {
        var d = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf, 0)
        {
            sRGB = false,
            useMipMap = false,
            autoGenerateMips = false,
            msaaSamples = 1
        };
        var rt = RenderTexture.GetTemporary(d);
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        return rt;
    }

    /// <summary>
    /// Clears colour only, leaving depth alone, and restores the previous render target.
    /// </summary>
    static void ClearTo(RenderTexture rt, Color c)
    {
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, c);
        RenderTexture.active = prev;
    }

    // Composite of the enabled layers under layerIndex, into a temporary texture the caller releases.
    RenderTexture BelowComposite(PaintManager chPm, int layerIndex, Color blank)
    {
        // Blends layers 0..layerIndex-1 with pass 0 of the resolve material, each at its own
        // opacity, starting from the blank colour at zero alpha. Disabled layers are skipped: with
        // layerIndex 3 and layer 1 off, only layers 0 and 2 are blended. The unused buffer is
        // released, and the one holding the result is returned.
        var layers = chPm.LayersController.Layers;
        var desc = layers[layerIndex].RenderTexture.descriptor;
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        desc.depthBufferBits = 0;
        var a = RenderTexture.GetTemporary(desc);
        var b = RenderTexture.GetTemporary(desc);
        a.filterMode = FilterMode.Point;
        b.filterMode = FilterMode.Point;
        ClearTo(a, new Color(blank.r, blank.g, blank.b, 0f));
        var acc = a;
        for (int i = 0; i < layerIndex && i < layers.Count; i++)
        {
            var layer = layers[i];
            if (layer == null || !layer.Enabled || layer.RenderTexture == null) continue;
            var dst = acc == a ? b : a;
            resolveMat.SetTexture("_DstTex", acc);
            resolveMat.SetFloat("_LayerOpacity", layer.Opacity);
            Graphics.Blit(layer.RenderTexture, dst, resolveMat, 0);
            acc = dst;
        }
        RenderTexture.ReleaseTemporary(acc == a ? b : a);
        return acc;
    }

    // the display material's _HeightBase for a part, 0.5 when it has none
    public float HeightBase(int part)
    {
        // Falls back to 0.5 for an invalid part, a missing display material, or one without
        // _HeightBase.
        if (paintEngine == null || part < 0 || part >= paintEngine.activePaintManagers.Count) return 0.5f;
        var mat = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[part]);
        if (mat == null || !mat.HasProperty("_HeightBase")) return 0.5f;
        return mat.GetFloat("_HeightBase");
    }

    /// <summary>
    /// One scheduled layer write in Bake: the part, channel, owning managers, layer and group, and
    /// the frames to draw.
    /// </summary>
    class Target
    {
        public int part;
        public PaintChannel ch;
        public PaintManager pm;
        public PaintManager chPm;
        public int layerIndex;
        public ILayer layer;
        /// <summary>
        /// false means the layer is cleared to the channel's blank colour instead of drawn.
        /// </summary>
        public bool draw;
        public string group;
        public List<Frame> frames;
    }

    /// <summary>
    /// A placement resolved to world space by FrameOf: basis, half sizes, depth, reach bounds, and
    /// the fold and wrap results that RenderChannel passes to the bake shader.
    /// </summary>
    public class Frame
    {
        public PbrDecalData data;
        public PbrDecal decal;
        public Vector3 origin;
        public Vector3 right;
        public Vector3 up;
        public Vector3 forward;
        public float halfW;
        public float halfH;
        public float depth;
        /// <summary>
        /// Starts as a cube around the origin and grows with fold reach or wrap points. PartReaches
        /// and the shader's bounds uniforms both use it.
        /// </summary>
        public Bounds bounds;
        public PbrDecalFold.Fold foldPlus = new PbrDecalFold.Fold();
        public PbrDecalFold.Fold foldMinus = new PbrDecalFold.Fold();
        public PbrDecalWrapAround.Path around = new PbrDecalWrapAround.Path();
    }
}
