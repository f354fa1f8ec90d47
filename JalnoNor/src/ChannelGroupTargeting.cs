using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

// Channel-group-aware targeting. With this on, painting a channel lands on
// the member of the selected albedo layer's group: an existing member at
// that position is re-targeted, and a channel with no member gets a new
// layer linked to the albedo layer.
public class ChannelGroupTargeting : MonoBehaviour
{
    public bool enableTargeting = true;

    // Dependencies
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public LayerGroups layerGroups;
    public LayerChannelLink channelLink;

    // did the last TargetChannel call create a new member?
    public bool lastCreatedMember;

    public bool IsWired()
    {
        // channelLink is not required here; without it, linked-layer lookup and stack alignment
        // are skipped.
        return paintEngine != null && layerManager != null
            && channelLayers != null && layerGroups != null;
    }

    // positional of an albedo paint manager
    public int PositionalOf(PaintManager albedoPm)
    {
        // Returns -1 when the paint manager is not in the active list, and callers treat that as
        // nothing to target.
        if (paintEngine == null || albedoPm == null) return -1;
        if (paintEngine.activePaintManagers == null) return -1;
        return paintEngine.activePaintManagers.IndexOf(albedoPm);
    }

    // group of the active albedo layer (optionally creates the group and
    // registers the albedo layer as its member)
    public int GroupForActiveAlbedoLayer(bool createIfMissing)
    {
        if (!IsWired()) return -1;
        return GroupForAlbedoIndex(layerManager.GetActiveLayerIndex(), createIfMissing);
    }

    // group of a given albedo layer index (optionally creates the group and
    // registers the albedo layer as its member)
    public int GroupForAlbedoIndex(int albedoIdx, bool createIfMissing)
    {
        if (!IsWired()) return -1;
        if (albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return -1;
        int gid = layerGroups.GroupOfAlbedoIndex(albedoIdx);
        if (gid >= 0) return gid;
        if (!createIfMissing) return -1;
        // A group is created only when the albedo layer has a handle to register, so no empty
        // group is allocated for a missing layer.
        object handle = layerManager.GetLayerHandle(albedoIdx);
        if (handle == null) return -1;
        gid = layerGroups.NewGroupId();
        layerGroups.RegisterAlbedoMember(handle, gid);
        return gid;
    }

    // group-aware paint target for the active albedo layer.
    //  - channel under a group that already has a member at this position:
    //    retarget that member.
    //  - channel with NO member under the group: create one, linked to the
    //    albedo layer, and target it.
    public bool TargetChannel(PaintManager albedoPm, PaintChannel ch)
    {
        lastCreatedMember = false;
        // TargetChannel always returns true; the result lies in lastCreatedMember and the
        // channel's active layer.
        if (!IsWired()) return true;
        return TargetChannelForLayer(albedoPm, ch, layerManager.GetActiveLayerIndex());
    }

    // as TargetChannel, but the albedo layer is named by index
    public bool TargetChannelForLayer(PaintManager albedoPm, PaintChannel ch, int albedoIdx)
    {
        lastCreatedMember = false;
        // Each bail-out leaves the channel's current active layer unchanged and still returns
        // true, so painting carries on untargeted.
        if (!enableTargeting) return true;
        if (!IsWired()) return true;
        if (ch == PaintChannel.Albedo) return true;
        int positional = PositionalOf(albedoPm);
        if (positional < 0) return true;
        // Without an existing stack for this channel no member is made; CreateMember also refuses
        // an empty stack.
        if (!channelLayers.HasStack(positional, ch)) return true;
        // Unlike TargetExistingMember, this path may create the albedo layer's group as a side
        // effect.
        int groupId = GroupForAlbedoIndex(albedoIdx, true);
        if (groupId < 0) return true;
        // find the member with (positional, ch) in this group
        int memberIndex = MemberIndex(positional, ch, groupId);
        if (memberIndex >= 0)
        {
            channelLayers.SetActiveLayer(positional, ch, memberIndex);
            return true;
        }
        // not found -> create one
        memberIndex = CreateMember(positional, ch, groupId);
        if (memberIndex < 0) return true;
        lastCreatedMember = true;
        return true;
    }

    // point the channel at the active albedo layer's existing member: its
    // group's member, or else the channel layer linked to it. Never creates.
    // An imported base channel layer is never redirected (returns false).
    // Returns true when the target is (now) such a member.
    public bool TargetExistingMember(PaintManager albedoPm, PaintChannel ch)
    {
        if (!enableTargeting) return true;
        if (!IsWired()) return true;
        if (ch == PaintChannel.Albedo) return true;
        int positional = PositionalOf(albedoPm);
        // Unlike the TargetChannel path, a failed lookup here returns false, so the caller knows
        // no member is targeted.
        if (positional < 0) return false;
        if (!channelLayers.HasStack(positional, ch)) return false;
        // GroupForActiveAlbedoLayer is a QUERY here (createIfMissing
        // false): it never mutates the albedo layer's group membership.
        int groupId = GroupForActiveAlbedoLayer(false);
        int memberIndex = groupId >= 0 ? MemberIndex(positional, ch, groupId) : -1;
        if (memberIndex < 0)
            memberIndex = LinkedLayerIndex(positional, ch,
                                           layerManager.GetActiveLayerIndex());
        if (memberIndex < 0) return false;
        // The imported base layer is never made active through this path, even when it is linked
        // to the albedo layer.
        if (channelLayers.IsImportedBaseLayer(positional, ch, memberIndex)) return false;
        channelLayers.SetActiveLayer(positional, ch, memberIndex);
        return true;
    }

    // positional channel-stack layer linked to the given albedo layer
    // index, or -1
    public int LinkedLayerIndex(int positional, PaintChannel ch, int albedoIdx)
    {
        if (channelLink == null || albedoIdx < 0) return -1;
        // Scans from the top of the stack, so when several layers link to one albedo layer the
        // highest one wins.
        for (int i = channelLayers.GetLayerCount(positional, ch) - 1; i >= 0; --i)
            if (channelLink.AlbedoIndexFor(positional, ch, i) == albedoIdx)
                return i;
        return -1;
    }

    // index of the member with (positional, ch) inside groupId, -1 if absent
    public int MemberIndex(int positional, PaintChannel ch, int groupId)
    {
        if (!IsWired() || groupId < 0) return -1;
        List<LayerGroups.ChannelMember> members = layerGroups.channelMembers;
        List<int> memberGroups = layerGroups.channelMemberGroups;
        // Both lists are walked in lockstep; a length mismatch stops at the shorter one instead of
        // indexing past it.
        for (int i = 0; i < members.Count && i < memberGroups.Count; ++i)
        {
            if (memberGroups[i] != groupId) continue;
            LayerGroups.ChannelMember m = members[i];
            if (m.submesh != positional) continue;
            if (m.channel != ch) continue;
            // Members are stored by handle, not index, so their stack position is looked up afresh
            // each time and stale handles yield -1.
            int idx = channelLayers.IndexOfLayer(positional, ch, m.handle);
            if (idx >= 0) return idx;
        }
        return -1;
    }

    // create a new channel layer named like the group's albedo layer,
    // register it as a group member, align the stack and give the new
    // layer the albedo layer's weight
    public int CreateMember(int positional, PaintChannel ch, int groupId)
    {
        if (!IsWired() || groupId < 0) return -1;
        int beforeCount = channelLayers.GetLayerCount(positional, ch);
        if (beforeCount <= 0) return -1; // no layers yet: never had this channel
        // select the TOP layer first so the new layer is added on top
        channelLayers.SetActiveLayer(positional, ch, beforeCount - 1);
        int created = channelLayers.AddLayer(positional, ch);
        if (created < 0) return -1;

        // name the new channel layer the same as the group's albedo layer
        int aIdx = groupId >= 0 ? layerGroups.AlbedoIndexInGroup(groupId) : -1;
        string lname = aIdx >= 0 ? layerManager.GetLayerName(aIdx) : "";
        if (!string.IsNullOrEmpty(lname))
            channelLayers.RenameLayer(positional, ch, created, lname);

        object handle = channelLayers.GetLayerHandle(positional, ch, created);
        if (handle != null)
            layerGroups.RegisterChannelMember(positional, ch, handle, groupId);

        // stack alignment, then re-find the new layer and select it
        if (channelLink != null && handle != null)
        {
            // Alignment may reorder the stack, so the index from AddLayer can go stale; the handle
            // is used to find the layer again.
            channelLink.AlignStackNow(positional, ch);
            int linkIdx = channelLayers.IndexOfLayer(positional, ch, handle);
            if (linkIdx >= 0)
            {
                created = linkIdx;
                channelLayers.SetActiveLayer(positional, ch, created);
            }
        }

        // new channel layer takes the owning albedo layer's weight;
        // members without an albedo layer (aIdx -1) keep the default
        if (aIdx >= 0)
            channelLayers.SetLayerOpacity(positional, ch, created,
                layerManager.GetLayerOpacity(aIdx));

        return created;
    }
}
