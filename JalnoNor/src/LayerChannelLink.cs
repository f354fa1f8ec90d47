using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

public class LayerChannelLink : MonoBehaviour
{
    public bool enableLink = true;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public LayerGroups layerGroups;
    /// <summary>Optional registry of tool layers; a channel layer named as a tool layer is
    /// linked to its colour layer by unique name only.</summary>
    public ToolLayerRegistry toolLayers;
    /// <summary>Per-layer colour amounts, scaled into channel opacity when applying.</summary>
    public ChannelLayerAmounts amounts;
    /// <summary>Moves made by the last alignment (editor / test visibility).</summary>
    public int lastAlignMoves;
    /// <summary>Members found by the last member lookup (editor visibility).</summary>
    public int lastMemberCount;

    /// <summary>Match colour layers to their channel layers BY NAME when no explicit link
    /// exists. Only a unique case-insensitive match is accepted.</summary>
    public bool matchByName = true;

    private bool opacityDragOpen;
    private int opacityDragAlbedo = -1;
    private List<Member> opacityDragMembers = new List<Member>();

    public struct Member
    {
        public int submesh;
        public PaintChannel channel;
        public object handle; // channel layer's stable handle
    }

    /// <summary>True once wired to the runtime layer systems.</summary>
    public bool IsWired()
    {
        // All link operations fall back to colour-only behaviour unless the link is enabled and
        // all three systems are set.
        return enableLink && paintEngine != null && layerManager != null && channelLayers != null;
    }

    /// <summary>How many channel-managed body paint parts exist (the shared set).</summary>
    public int PartCount()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0;
        return paintEngine.activePaintManagers.Count;
    }

    private static string Norm(string s)
    {
        // Null, empty and whitespace-only names all normalise to "". UniqueAlbedoByName treats ""
        // as no name.
        return string.IsNullOrEmpty(s) ? "" : s.Trim().ToLowerInvariant();
    }

    /// <summary>Channel-layer INDEX of this group's member on (part, ch); -1 when that
    /// member is gone or the group spans other submeshes.</summary>
    public int GroupMemberIndex(int part, PaintChannel ch, int groupId)
    {
        if (layerGroups == null || groupId < 0) return -1;
        var members = layerGroups.channelMembers;
        var tags = layerGroups.channelMemberGroups;
        // Walks only as far as the shorter of the two parallel lists. A member whose handle no
        // longer resolves is skipped, and the next tagged entry is tried.
        for (int m = 0; m < members.Count && m < tags.Count; m++)
        {
            if (tags[m] != groupId) continue;
            var mem = members[m];
            if (mem.submesh != part || mem.channel != ch) continue;
            int idx = channelLayers.IndexOfLayer(part, ch, mem.handle);
            if (idx >= 0) return idx;
        }
        return -1;
    }

    /// <summary>The (single) colour layer a channel layer is linked to: tool layers by unique
    /// name, then the explicit link (layer group), then, with matchByName, a UNIQUE
    /// case-insensitive channel/colour name match. -1 when unlinked, ambiguous, or targeting
    /// a layer already claimed by another channel member of that layer's group.
    /// </summary>
    public int AlbedoIndexFor(int part, PaintChannel ch, int chIdx)
    {
        // Resolution order matters. A tool-layer name bypasses explicit groups entirely, and an
        // explicit group beats any name match.
        if (!IsWired()) return -1;
        if (toolLayers != null)
        {
            string inName = channelLayers.GetLayerName(part, ch, chIdx);
            if (toolLayers.IsToolLayerName(inName))
                return UniqueAlbedoByName(Norm(inName));
        }

        if (layerGroups != null)
        {
            int g = layerGroups.GroupOfChannelIndex(part, ch, chIdx);
            if (g >= 0) return layerGroups.AlbedoIndexInGroup(g);
        }

        if (!matchByName) return -1;
        string inN = Norm(channelLayers.GetLayerName(part, ch, chIdx));
        int match = UniqueAlbedoByName(inN);
        if (match < 0) return -1;

        // A name match can't alias a colour layer whose group already owns another
        // channel layer in this part/channel.
        if (layerGroups != null)
        {
            int aliasGroup = layerGroups.GroupOfAlbedoIndex(match);
            if (aliasGroup >= 0)
            {
                int owner = GroupMemberIndex(part, ch, aliasGroup);
                // A name match is rejected when the matched colour layer's group already has its
                // own member in this part/channel. This keeps two channel layers from linking to
                // one colour layer in the same stack.
                if (owner >= 0 && owner != chIdx) return -1; // claimed by its own group
            }
        }
        return match;
    }

    public int UniqueAlbedoByName(string n)
    {
        if (string.IsNullOrEmpty(n) || layerManager == null) return -1;
        int w = -1;
        int cc = layerManager.GetLayerCount();
        for (int i = 0; i < cc; i++)
        {
            if (Norm(layerManager.GetLayerName(i)) != n) continue;
            // A second equal name makes the match ambiguous, so no layer is linked.
            if (w >= 0) return -1;
            w = i;
        }
        return w;
    }

    /// <summary>Every channel layer linked to the colour layer at albedoIdx (all submeshes,
    /// all channels).</summary>
    public List<Member> MembersOf(int albedoIdx)
    {
        List<Member> list = new List<Member>();
        if (!IsWired() || albedoIdx < 0) return list;
        int pc = PartCount();
        for (int s = 0; s < pc; s++)
        {
            foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
            {
                if (!channelLayers.HasStack(s, ch)) continue;
                int count = channelLayers.GetLayerCount(s, ch);
                for (int i = 0; i < count; i++)
                {
                    // Each channel layer is resolved through AlbedoIndexFor, so members follow the
                    // same precedence and alias rules.
                    if (AlbedoIndexFor(s, ch, i) != albedoIdx) continue;
                    Member m = new Member { submesh = s, channel = ch, handle = channelLayers.GetLayerHandle(s, ch, i) };
                    // Members are stored by handle, not index, so callers can re-resolve them
                    // after the stacks change.
                    if (m.handle != null) list.Add(m);
                }
            }
        }
        lastMemberCount = list.Count;
        return list;
    }

    public int lastDeletedMembers;
    public int lastDuplicatedMembers;

    /// <summary>Deletes a colour layer and every channel layer linked to it (all
    /// submeshes/channels, resolved via stable handles) in one undo step.</summary>
    public bool DeleteColorLayer(int albedoIdx)
    {
        if (layerManager == null || !layerManager.CanRemoveLayer()) return false;
        if (albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return false;
        // When unlinked, only the colour layer is removed, with no coalesced undo step.
        if (!IsWired()) { layerManager.RemoveLayer(albedoIdx); return true; }
        List<Member> members = MembersOf(albedoIdx);
        if (paintEngine != null) paintEngine.BeginUndoCoalesce("layerDelete");
        try
        {
            // Member channel layers first (their indices move as others are removed — handles
            // re-resolve each time), then the colour layer itself.
            for (int i = 0; i < members.Count; i++)
            {
                Member m = members[i];
                int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
                // Imported base layers are left untouched. Handles that no longer resolve are
                // skipped.
                if (idx < 0 || channelLayers.IsImportedBaseLayer(m.submesh, m.channel, idx)) continue;
                // A channel layer that can't be removed is cleared and recomposited in place, so
                // its paint still disappears.
                if (channelLayers.CanRemoveLayer(m.submesh, m.channel, idx))
                {
                    channelLayers.RemoveLayer(m.submesh, m.channel, idx);
                }
                else
                {
                    channelLayers.ClearLayer(m.submesh, m.channel, idx);
                    channelLayers.Recomposite(m.submesh, m.channel);
                }
                lastDeletedMembers++;
            }
            // The colour layer goes last. Removing it first would shift colour indices while
            // members are still being processed.
            layerManager.RemoveLayer(albedoIdx);
        }
        finally
        {
            if (paintEngine != null) paintEngine.EndUndoCoalesce();
        }
        // Drops group entries whose handles were removed above.
        if (layerGroups != null) layerGroups.PruneDead();
        return true;
    }

    /// <summary>Duplicates a colour layer and every linked channel layer as new
    /// colour/channel partners (one undo step).</summary>
    public bool DuplicateColorLayer(int albedoIdx)
    {
        if (layerManager == null || albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return false;
        lastDuplicatedMembers = 0;
        // When unlinked, only the colour layer is duplicated.
        if (!IsWired()) { layerManager.DuplicateLayer(albedoIdx); return true; }
        List<Member> members = MembersOf(albedoIdx);
        object srcHandle = layerManager.GetLayerHandle(albedoIdx);
        if (paintEngine != null) paintEngine.BeginUndoCoalesce("layerDuplicate");
        try
        {
            layerManager.DuplicateLayer(albedoIdx);

            // Correlate the new colour layer by identity, not a brittle +1 offset.
            int newIdx = -1;
            int totalMax = layerManager.GetLayerCount();
            for (int i = 0; i < totalMax; i++)
                if (layerManager.GetLayerHandle(i) == srcHandle) { newIdx = i + 1; break; }
            // If that slot can't be resolved, the layer manager's active layer is used as the new
            // colour layer.
            if (newIdx < 0 || newIdx >= totalMax) newIdx = layerManager.GetActiveLayerIndex();
            object newHandle = newIdx >= 0 ? layerManager.GetLayerHandle(newIdx) : null;

            int newGroup = -1;
            if (layerGroups != null && newHandle != null)
            {
                // The copy gets a fresh group, so its channel copies link to it explicitly and not
                // to the source by name.
                newGroup = layerGroups.NewGroupId();
                layerGroups.RegisterAlbedoMember(newHandle, newGroup);
            }

            var dupSelections = new List<long>(); // (submesh << 8 | channel) stacks realigned afterwards
            for (int i = 0; i < members.Count; i++)
            {
                Member m = members[i];
                int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
                if (idx < 0) continue;
                // Packs (submesh, channel) into one key so each touched stack is realigned once.
                // The channel value must fit in the low 8 bits. Example: submesh 2, channel 3
                // gives (2 << 8) | 3 = 515.
                long selKey = ((long)m.submesh << 8) | (int)m.channel;

                UnityEngine.RenderTexture sr = channelLayers.GetLayerRenderTexture(m.submesh, m.channel, idx);
                if (sr == null) continue;
                string nm = channelLayers.GetLayerName(m.submesh, m.channel, idx) + " copy";
                float op = channelLayers.GetLayerOpacity(m.submesh, m.channel, idx);
                // A copy that fails to add (negative index) is not grouped, counted or realigned.
                int newChan = channelLayers.AddImageLayerUndoable(m.submesh, m.channel, nm, sr);
                if (newChan >= 0)
                {
                    channelLayers.SetLayerOpacity(m.submesh, m.channel, newChan, op);
                    if (newGroup >= 0)
                    {
                        object newChanHandle = channelLayers.GetLayerHandle(m.submesh, m.channel, newChan);
                        if (newChanHandle != null)
                            layerGroups.RegisterChannelMember(m.submesh, m.channel, newChanHandle, newGroup);
                    }
                    if (!dupSelections.Contains(selKey))
                        dupSelections.Add(selKey);
                    lastDuplicatedMembers++;
                }
            }
            for (int i = 0; i < dupSelections.Count; i++)
                AlignStackNow((int)(dupSelections[i] >> 8), (PaintChannel)(int)(dupSelections[i] & 0xFF));
            if (newIdx >= 0) layerManager.SetActiveLayer(newIdx);
        }
        finally
        {
            if (paintEngine != null) paintEngine.EndUndoCoalesce();
        }
        return true;
    }

    /// <summary>Moves a colour layer and realigns every linked channel stack to the new
    /// colour order, in one undo step.</summary>
    public void MoveAlbedoLayer(int fromIndex, int toIndex)
    {
        if (layerManager == null) return;
        if (!IsWired()) { layerManager.MoveLayer(fromIndex, toIndex); return; }
        // Links are snapshotted as handles before the move. The index-based lookup in
        // AlbedoIndexFor would point at the wrong colour layers once MoveLayer has shifted the
        // indices.
        Dictionary<object, object> links = SnapshotLinks();
        paintEngine.BeginUndoCoalesce("layerMoveLinked");
        try
        {
            layerManager.MoveLayer(fromIndex, toIndex);
            AlignChannels(links);
        }
        finally
        {
            paintEngine.EndUndoCoalesce();
        }
    }

    /// <summary>Sets every linked channel layer to the colour layer order
    /// (top of stack = top of stack).</summary>
    [ContextMenu("Align Channels To Color Order")]
    public void AlignChannelsNow()
    {
        if (!IsWired()) return;
        paintEngine.BeginUndoCoalesce("alignChannels");
        try
        {
            var links = SnapshotLinks();
            AlignChannels(links);
        }
        finally
        {
            paintEngine.EndUndoCoalesce();
        }
    }

    /// <summary>Align ONE channel stack right now: its linked partners follow the owning
    /// colour layer order.</summary>
    public int AlignStackNow(int part, PaintChannel ch)
    {
        // This is the single-stack form of SnapshotLinks plus AlignStack. DuplicateColorLayer uses
        // it for just the stacks that received copies.
        if (!IsWired() || !channelLayers.HasStack(part, ch)) return 0;
        var links = new Dictionary<object, object>();
        int count = channelLayers.GetLayerCount(part, ch);
        for (int i = 0; i < count; i++)
        {
            int albedo = AlbedoIndexFor(part, ch, i);
            if (albedo < 0) continue;
            object chHandle = channelLayers.GetLayerHandle(part, ch, i);
            object alHandle = layerManager.GetLayerHandle(albedo);
            if (chHandle != null && alHandle != null) links[chHandle] = alHandle;
        }
        return AlignStack(part, ch, links);
    }

    /// <summary>Builds channel-layer handle -> linked colour layer handle across ALL channels
    /// once, so both sides can be resolved by stable handle after any reordering.</summary>
    private Dictionary<object, object> SnapshotLinks()
    {
        var map = new Dictionary<object, object>();
        int pc = PartCount();
        for (int s = 0; s < pc; s++)
        {
            foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
            {
                if (!channelLayers.HasStack(s, ch)) continue;
                int count = channelLayers.GetLayerCount(s, ch);
                for (int i = 0; i < count; i++)
                {
                    int albedo = AlbedoIndexFor(s, ch, i);
                    if (albedo < 0) continue;
                    object chHandle = channelLayers.GetLayerHandle(s, ch, i);
                    object alHandle = layerManager.GetLayerHandle(albedo);
                    if (chHandle != null && alHandle != null) map[chHandle] = alHandle;
                }
            }
        }
        return map;
    }

    private void AlignChannels(Dictionary<object, object> links)
    {
        lastAlignMoves = 0;
        int pc = PartCount();
        for (int s = 0; s < pc; s++)
        {
            foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
            {
                if (!channelLayers.HasStack(s, ch)) continue;
                lastAlignMoves += AlignStack(s, ch, links);
            }
        }
    }

    /// <summary>Align ONE (submesh, channel) stack to the colour layer order; returns the
    /// number of moves made.</summary>
    private int AlignStack(int part, PaintChannel ch, Dictionary<object, object> links)
    {
        int count = channelLayers.GetLayerCount(part, ch);
        // A stack with zero or one layer is already in order.
        if (count < 2) return 0;

        object[] desired = new object[count];
        List<int> linkedPositions = new List<int>();
        List<object> chHandles = new List<object>();
        List<int> linkedKeys = new List<int>();
        for (int i = 0; i < count; i++)
        {
            object chHandle = channelLayers.GetLayerHandle(part, ch, i);
            desired[i] = chHandle;
            object alHandle;
            if (chHandle != null && links.TryGetValue(chHandle, out alHandle))
            {
                int ai = layerManager.IndexOfLayer(alHandle);
                if (ai >= 0)
                {
                    linkedPositions.Add(i);
                    chHandles.Add(chHandle);
                    linkedKeys.Add(ai);
                }
            }
        }
        // With fewer than two linked layers there is nothing to order relative to each other.
        if (linkedPositions.Count < 2) return 0;

        // Assign the linked channel layers (in stack order) to sorted positions.
        List<int> order = new List<int>();
        for (int i = 0; i < chHandles.Count; i++) order.Add(i);
        // Sort key is the linked colour layer index; equal keys fall back to current stack
        // position, so the sort is stable. Several channel layers linked to one colour layer keep
        // their relative order.
        order.Sort((x, y) =>
        {
            int c = linkedKeys[x].CompareTo(linkedKeys[y]);
            return c != 0 ? c : x.CompareTo(y);
        });
        object[] assigned = (object[])desired.Clone();
        // Only slots already holding a linked layer are refilled; unlinked layers keep their exact
        // positions. Example: stack [A→colour 3, X unlinked, B→colour 1] gives linked slots {0,2}
        // and sorted order B, A, so the target is [B, X, A].
        for (int k = 0; k < linkedPositions.Count; k++)
            assigned[linkedPositions[k]] = chHandles[order[k]];

        int moves = 0;
        for (int i = 0; i < count; i++)
        {
            // Each target is looked up again by handle because every MoveLayer shifts the indices
            // of the layers in between. Slots before i are already final, so a later move cannot
            // disturb them.
            int fi = channelLayers.IndexOfLayer(part, ch, assigned[i]);
            if (fi < 0 || fi == i) continue;
            channelLayers.MoveLayer(part, ch, fi, i);
            moves++;
        }
        return moves;
    }

    /// <summary>Sets visibility of a colour layer and all linked channel layers.</summary>
    public bool SetVisible(int albedoIdx, bool visible)
    {
        if (layerManager == null) return visible;

        // Toggles only when the state differs, since the calls flip visibility and do not set it.
        if (layerManager.IsLayerVisible(albedoIdx) != visible)
            layerManager.ToggleVisibilityNoEvent(albedoIdx);

        if (IsWired())
        {
            List<Member> members = MembersOf(albedoIdx);
            for (int i = 0; i < members.Count; i++)
            {
                Member m = members[i];
                int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
                if (idx < 0) continue;
                // Same toggle-only-on-change rule for each member channel layer.
                if (channelLayers.IsLayerVisible(m.submesh, m.channel, idx) != visible)
                    channelLayers.ToggleVisibility(m.submesh, m.channel, idx);
            }
        }

        // Reports the colour layer's resulting state, not the requested one.
        return layerManager.IsLayerVisible(albedoIdx);
    }

    /// <summary>Sets colour opacity and updates all linked channels. During a drag
    /// (BeginOpacityDrag..EndOpacityDrag) members are taken from the frozen drag set so
    /// channel layers don't drop out mid-drag.</summary>
    public void SetOpacity(int albedoIdx, float value)
    {
        if (layerManager == null) return;

        layerManager.SetLayerOpacity(albedoIdx, value);
        if (!IsWired()) return;

        // During a drag the member set captured at its start is reused. Renaming or regrouping
        // mid-drag then can't make channel layers drop out.
        List<Member> members = opacityDragOpen && opacityDragAlbedo == albedoIdx ? opacityDragMembers : MembersOf(albedoIdx);
        for (int i = 0; i < members.Count; i++)
        {
            Member m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx < 0) continue;
            // Each channel's opacity is the colour value passed through that layer's amount.
            // Without amounts, the raw value is used.
            float scaled = amounts != null ? amounts.ScaledFor(m.submesh, m.channel, idx, value) : value;
            channelLayers.SetLayerOpacity(m.submesh, m.channel, idx, scaled);
        }
    }

    /// <summary>Starts a colour opacity drag: captures it as one undo group.</summary>
    public void BeginOpacityDrag(int albedoIdx)
    {
        if (paintEngine == null) return;
        // Starting a new drag closes any open one first, so coalesce and group calls stay paired.
        if (opacityDragOpen) EndOpacityDrag();
        // Closes any pending undo group before opening the drag's own group.
        paintEngine.EndUndoGroup(false);
        paintEngine.BeginUndoGroup(false);
        opacityDragMembers = IsWired() ? MembersOf(albedoIdx) : new List<Member>();
        SetMemberGrouping(opacityDragMembers, true);
        paintEngine.BeginUndoCoalesce("layerOpacityDragLinked");
        opacityDragAlbedo = albedoIdx;
        opacityDragOpen = true;
    }

    /// <summary>Ends a colour opacity drag.</summary>
    public void EndOpacityDrag()
    {
        if (!opacityDragOpen || paintEngine == null) return;
        opacityDragOpen = false;
        SetMemberGrouping(opacityDragMembers, false);
        paintEngine.EndUndoGroup(false);
        paintEngine.EndUndoCoalesce();
        opacityDragMembers = new List<Member>();
        opacityDragAlbedo = -1;
    }

    private void SetMemberGrouping(List<Member> members, bool open)
    {
        if (channelLayers == null) return;
        var active = new HashSet<PaintManager>();
        for (int i = 0; i < members.Count; i++)
        {
            PaintManager pm = channelLayers.ManagerFor(members[i].submesh, members[i].channel);
            // Managers that are missing or not initialised are skipped.
            if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
            // Several members can share one paint manager. The set ensures grouping is toggled
            // only once per manager.
            if (!active.Add(pm)) continue;
            if (open) pm.StatesController.EnableGrouping(false);
            else pm.StatesController.DisableGrouping(false);
        }
    }
}
