using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "Merge Down" for the layer menu. An ordinary layer is merged into the one below by LayerManager.MergeDown. A tool layer is
/// BAKED down: its PBR channel layers are merged into the below layer's channel members, then the pixel layer, all as one undo
/// capture, and the tool's objects on that layer are forgotten so the tool no longer regenerates them.
/// </summary>
public class LayerBakeDown : MonoBehaviour
{
    public bool enableBakeDown   = true;
    public bool confirmToolLayers = true;

    public PaintEngine        paintEngine;
    public LayerManager       layerManager;
    public ChannelLayerManager channelLayers;
    public LayerChannelLink   channelLink;
    public ChannelGroupTargeting targeting;
    public LayerGroups         layerGroups;
    public ToolLayerRegistry   registry;
    public StatusBarController statusBar;

    // ----- objects the bake-down may forget -----

    public PbrDecalTool        decalTool;
    public SkeletonTool        skeletonTool;
    public RibbonPathTool      trackTool;
    public VinePathTool        vineTool;
    public TextPathTool        textTool;
    public SurfacePointerTool  pointer;

    // ----- the gauge -----

    public int    bakes;
    public string lastLayerName = "";
    public string lastOwner     = "";
    public int    lastMembersMerged;
    public int    lastMembersCreated;
    public int    lastMembersDropped;
    public int    lastObjectsForgotten;
    public string lastProblem  = "";

    float nextWireTry;

    public void WireLate()
    {
        if (decalTool != null && skeletonTool != null && trackTool != null && vineTool != null && textTool != null && pointer != null)
        {
            return;
        }
        // Scene searches run at most once a second while any tool is still missing.
        if (Time.unscaledTime < nextWireTry) { return; }
        nextWireTry = Time.unscaledTime + 1f;

        if (decalTool == null)       { decalTool       = FindObjectOfType<PbrDecalTool>(true); }
        if (skeletonTool == null)    { skeletonTool    = FindObjectOfType<SkeletonTool>(true); }
        if (trackTool == null)       { trackTool       = FindObjectOfType<RibbonPathTool>(true); }
        if (vineTool == null)        { vineTool        = FindObjectOfType<VinePathTool>(true); }
        if (textTool == null)        { textTool        = FindObjectOfType<TextPathTool>(true); }
        if (pointer == null)         { pointer         = FindObjectOfType<SurfacePointerTool>(true); }
    }

    // ---------- state ----------

    public bool IsToolLayer(int index)
    {
        return registry != null && registry.IsToolLayer(index);
    }

    /// <summary>
    /// What the layer menu must call it: "Merge Down" on an ordinary layer, "Bake Down Into Layer Below" on a tool layer, because
    /// baking a tool layer down is permanent - what made it can no longer be moved or re-generated.
    /// </summary>
    public string MenuLabel(int index)
    {
        return IsToolLayer(index) ? "Bake Down Into Layer Below" : "Merge Down";
    }

    /// <summary>Exposed so the menu can grey the item rather than raise a refusal at somebody who did not show one.</summary>
    public bool CanBakeDown(int index)
    {
        if (layerManager == null || !layerManager.CanMergeDown(index)) { return false; }

        return true;
    }

    /// <summary>
    /// Merge-down: for an ordinary layer, the merge runs directly; for a
    /// tool layer (a Decal / Skeleton Marker / Track / Vine output), the user is asked first.
    /// One call bakes/merges the pixel layer AND every channel layer it groups with.
    /// </summary>
    public void Request(int index, VisualElement appRoot)
    {
        if (layerManager == null) { return; }

        if (!enableBakeDown || channelLink == null || !channelLink.IsWired())
        {
            layerManager.MergeDown(index);
            return;
        }

        // Refusal is checked before the dialog so an invalid merge is never offered for
        // confirmation.
        string problem = Refusal(index);
        if (problem.Length > 0) { Say(problem); return; }

        if (!IsToolLayer(index) || !confirmToolLayers)
        {
            BakeDownOrMerge(index);
            return;
        }

        string fromName = layerManager.GetLayerName(index);
        string toName   = layerManager.GetLayerName(index - 1);
        // The handle, not the index, is kept for the callback: the stack may change while the
        // dialog is open, so the index is looked up again on confirm.
        object fromHandle = layerManager.GetLayerHandle(index);

        DestructiveConfirmDialog.Show(appRoot,
            "Bake \"" + fromName + "\" down?",
            "Everything on \"" + fromName + "\" - color, normals, metal, roughness, AO and height - is painted into \"" + toName + "\" as ordinary pixels. What made it (biomech, decal, track...) can no longer be moved or re-generated.",
            "Bake Down", () =>
            {
                int i = fromHandle != null ? layerManager.IndexOfLayer(fromHandle) : -1;
                if (i < 0) { Say("Bake Down: that layer is gone."); return; }
                BakeDownOrMerge(i);
            }, null);
    }

    public string Refusal(int index)
    {
        if (layerManager == null || index < 0 || index >= layerManager.GetLayerCount()) { return "Bake Down: no such layer."; }
        if (index == 0) { return "Bake Down: there is no layer below this one."; }
        if (!layerManager.IsLayerVisible(index) || !layerManager.IsLayerVisible(index - 1))
        {
            return "Bake Down: both layers must be visible - turn their eyes on first.";
        }
        // A tool layer below would be repainted by its tool, wiping what was merged into it.
        if (IsToolLayer(index - 1))
        {
            return "Bake Down: \"" + layerManager.GetLayerName(index - 1) + "\" belongs to a tool and is repainted from it - bake that one down first, or drag this layer above a plain layer.";
        }
        return "";
    }

    // ---------- the operation ----------

    /// <summary>
    /// Bakes the layer at <paramref name="index"/> INTO the layer below it: its channel layers first (each folds down with
    /// XDPaint's MergeLayers - see MergeMember), then the albedo layer. A tool layer's objects are forgotten before the merge.
    /// </summary>
    public bool BakeDownOrMerge(int index)
    {
        lastProblem = Refusal(index);
        if (lastProblem.Length > 0) { Say(lastProblem); return false; }
        WireLate();

        lastLayerName = layerManager.GetLayerName(index);
        lastOwner = registry != null ? registry.OwnerOfName(lastLayerName) : "";
        lastMembersMerged = 0; lastMembersCreated = 0; lastMembersDropped = 0; lastObjectsForgotten = 0;

        if (lastOwner.Length > 0)
        {
            // A paint still in flight here would land on the output AFTER it has been baked.
            if (pointer != null) { pointer.FlushCommitAll(); }
            if (lastOwner == "Decal" && decalTool != null) { decalTool.FlushCommit(); }
        }

        object topHandle = layerManager.GetLayerHandle(index);
        object below = layerManager.GetLayerHandle(index - 1);
        var parts = channelLink.MembersOf(index);

        // The tool's objects are forgotten by the layer's name, before its layers are merged away.
        if (lastOwner.Length > 0) { lastObjectsForgotten = ForgetObjects(lastOwner, lastLayerName); }

        // The bake-down's pixel work is one change as far as Undo is concerned - without one capture the whole thing could be
        // undone one channel at a time.
        if (paintEngine != null)
        {
            paintEngine.BeginUndoCoalesce("bakeDown");
        }
        try
        {
            for (int i = 0; i < parts.Count; i++)
            {
                // Each member merge can shift the pixel stack, so the below layer is found by
                // handle every time.
                int at = layerManager.IndexOfLayer(below);
                if (at < 0) { break; }
                MergeMember(parts[i], at);
            }

            // The albedo layer last of all.
            int aAt = layerManager.IndexOfLayer(topHandle);
            // Index 0 has nothing below it, so the pixel merge only runs at 1 or above.
            if (aAt >= 1) { layerManager.MergeDown(aAt); }
        }
        finally
        {
            if (paintEngine != null) { paintEngine.EndUndoCoalesce(); }
        }

        if (layerGroups != null) { layerGroups.PruneDead(); }

        int bIdx = layerManager.IndexOfLayer(below);
        if (bIdx >= 0) { layerManager.SetActiveLayer(bIdx); }

        bakes++;
        string belowName = bIdx >= 0 ? layerManager.GetLayerName(bIdx) : "the layer below";
        string said = (lastOwner.Length > 0 ? "Bake Down: \"" : "Merge Down: \"") + lastLayerName + "\" is now part of \"" + belowName + "\"";
        if (lastMembersMerged > 0)
        {
            said += " with its " + lastMembersMerged + " PBR channel layer" + (lastMembersMerged == 1 ? "" : "s");
        }
        if (lastObjectsForgotten > 0)
        {
            said += "; " + lastObjectsForgotten + " " + KindWord(lastOwner) + (lastObjectsForgotten == 1 ? "" : "s") + " baked in";
        }
        if (lastMembersDropped > 0)
        {
            said += " (" + lastMembersDropped + " channel layer" + (lastMembersDropped == 1 ? "" : "s") + " could not merge and were removed)";
        }
        Say(said + ".");
        return true;
    }

    /// <summary>"biomech / decal" for a Decal, where the word "decal" would leave the user looking for a thing called that.</summary>
    private static string KindWord(string owner)
    {
        if (owner == "Decal")  { return "biomech / decal"; }
        if (owner == "Track")  { return "track"; }
        if (owner == "Vine")   { return "vine"; }
        if (owner == "Text")   { return "text path"; }
        return "object";
    }

    private void MergeMember(LayerChannelLink.Member m, int belowIdx)
    {
        int p = m.submesh;
        var ch = m.channel;
        if (ch == JalnoNor.PBR.PaintChannel.None) { return; }

        // This member's layer index: refreshed after TargetFor, which may create a layer and shift it.
        int i = channelLayers.IndexOfLayer(p, ch, m.handle);
        if (i < 0) { return; }
        // TargetFor may create a member in the same channel stack, shifting this member's index.
        int j = TargetFor(p, ch, belowIdx);          // may CREATE the target's member - i must be refreshed
        i = channelLayers.IndexOfLayer(p, ch, m.handle);
        if (i < 0) { return; }

        object targetHandle = j >= 0 ? channelLayers.GetLayerHandle(p, ch, j) : null;
        bool merged = false;
        if (targetHandle != null && targetHandle != m.handle)
        {
            // XDPaint's MergeLayers folds the ACTIVE layer down onto the one below it, so the member is moved directly above its target first.
            if (i != j + 1)
            {
                // Moving down places the member at j+1; moving up from below removes it first, so
                // the target drops to j-1 and j puts the member above it.
                int to = i > j ? j + 1 : j;                     // below=j, above=j+1
                channelLayers.MoveLayer(p, ch, i, to);
                i = channelLayers.IndexOfLayer(p, ch, m.handle);
                j = channelLayers.IndexOfLayer(p, ch, targetHandle);
            }
            var manager = channelLayers.ManagerFor(p, ch);
            var lc = manager != null ? manager.LayersController : null;
            // MergeLayers is only used when the member sits directly above its target after the
            // move.
            if (lc != null && i >= 1 && j == i - 1)
            {
                // MergeLayers does not merge disabled layers.
                if (!lc.Layers[i].Enabled) { lc.Layers[i].Enabled = true; }
                if (!lc.Layers[j].Enabled) { lc.Layers[j].Enabled = true; }
                lc.SetActiveLayer(i);
                if (lc.CanMergeLayers)
                {
                    lc.MergeLayers();
                    merged = true;
                    lastMembersMerged++;
                }
            }

            int tIdx = channelLayers.IndexOfLayer(p, ch, targetHandle);
            if (tIdx >= 0) { channelLayers.SetActiveLayer(p, ch, tIdx); }
            channelLayers.Recomposite(p, ch);
        }
        if (merged) { return; }

        // No usable target: an unmerged member would stay over the baked albedo, so it is removed (or cleared).
        int k = channelLayers.IndexOfLayer(p, ch, m.handle);
        if (k < 0) { return; }
        // The imported base layer is neither removed nor cleared, and is not counted as dropped.
        if (channelLayers.IsImportedBaseLayer(p, ch, k)) { return; }
        // A layer that cannot be removed is cleared instead, so its content still leaves the
        // composite.
        if (channelLayers.CanRemoveLayer(p, ch, k)) { channelLayers.RemoveLayer(p, ch, k); }
        else { channelLayers.ClearLayer(p, ch, k); channelLayers.Recomposite(p, ch); }
        lastMembersDropped++;
    }

    /// <summary>
    /// The below-layer member this channel's content folds into: the member of the below layer's group first, then the layer
    /// linked to the below layer (unless it is the imported base), and only then a new member created in the below layer's group.
    /// </summary>
    private int TargetFor(int p, JalnoNor.PBR.PaintChannel ch, int belowIdx)
    {
        if (targeting == null) { return -1; }

        int g = targeting.GroupForAlbedoIndex(belowIdx, true);
        int at = g >= 0 ? targeting.MemberIndex(p, ch, g) : -1;
        if (at >= 0) { return at; }

        // The linked layer BEFORE creating a member.
        at = targeting.LinkedLayerIndex(p, ch, belowIdx);
        // The imported base is skipped here so channel content is not merged into the imported
        // source.
        if (at >= 0 && !channelLayers.IsImportedBaseLayer(p, ch, at)) { return at; }

        if (g < 0) { return -1; }
        at = targeting.CreateMember(p, ch, g);
        if (at >= 0) { lastMembersCreated++; }
        return at;
    }

    // ---------- the objects ----------

    private static bool Same(string a, string b)
    {
        // Empty or null names never match, so an unnamed record is never taken for the baked
        // layer.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) { return false; }
        return string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FORGETS every record of this kind that was sitting on the just-baked layer, so the owner does not regenerate its mark
    /// onto a layer that is gone. Returns how many were forgotten.
    /// </summary>
    public int ForgetObjects(string owner, string layerName)
    {
        WireLate();
        int forgotten = 0;

        if (owner == "Decal" && decalTool != null && decalTool.store != null)
        {
            var store = decalTool.store;
            var baker = decalTool.baker;
            // Walking backwards keeps the indices still to visit valid after RemoveAt.
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                var d = store.items[i];
                string group = d == null ? "" : (baker != null ? baker.GroupOf(d) : d.layerName);
                // Null entries fall through and are removed too, but are not counted.
                if (d != null && !Same(group, layerName)) { continue; }
                store.items.RemoveAt(i);
                if (d != null)
                {
                    forgotten++;
                    if (decalTool.selected == d) { decalTool.selected = null; }
                    if (skeletonTool != null && (skeletonTool.current == d || skeletonTool.currentTwin == d))
                    {
                        skeletonTool.current = null; skeletonTool.currentTwin = null;
                    }
                }
            }
            // The revision bump tells listeners the store changed even when nothing matched.
            store.revision++;
            if (baker != null) { baker.ForgetGroup(layerName); }
            if (decalTool.undo != null) { decalTool.undo.Resync(); }
            if (decalTool.optionBar != null) { decalTool.optionBar.SyncFromTool(); }
        }
        else if (owner == "Track" && trackTool != null && trackTool.store != null)
        {
            var store = trackTool.store;
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                var p = store.items[i];
                if (p == null || !Same(p.layerName, layerName)) { continue; }
                store.items.RemoveAt(i); forgotten++;
                if (trackTool.selected == p) { trackTool.selected = null; }
            }
            store.revision++;
            if (trackTool.undo != null) { trackTool.undo.Resync(); }
        }
        else if (owner == "Vine" && vineTool != null && vineTool.store != null)
        {
            var store = vineTool.store;
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                var p = store.items[i];
                if (p == null || !Same(p.layerName, layerName)) { continue; }
                store.items.RemoveAt(i); forgotten++;
                if (vineTool.selected == p) { vineTool.selected = null; }
            }
            store.revision++;
        }
        else if (owner == "Text" && textTool != null && textTool.store != null)
        {
            var store = textTool.store;
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                var p = store.items[i];
                if (p == null || !Same(p.layerName, layerName)) { continue; }
                store.items.RemoveAt(i); forgotten++;
                if (textTool.selected == p) { textTool.selected = null; }
            }
            store.revision++;
            if (textTool.optionBar != null) { textTool.optionBar.SyncFromTool(); }
        }
        return forgotten;
    }

    private void Say(string s)
    {
        if (statusBar != null) { statusBar.SetStatus(s); return; }
        Debug.Log("[LayerBakeDown] " + s);
    }
}
