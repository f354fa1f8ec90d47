using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Material groups: an albedo layer joined with the channel layers (normal, roughness, ...)
/// a material put down with it, so the eye, opacity, rename, moves and Delete act on all of
/// them together. Members are kept by layer handle, so a stack reorder does not break them;
/// a handle that no longer resolves is skipped (and dropped by PruneDead).
/// </summary>
public class LayerGroups : MonoBehaviour
{
    public class ChannelMember
    {
        public int submesh;
        public PaintChannel channel;
        public object handle;
    }

    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;

    /// <summary>Albedo members, in parallel with their group ids.</summary>
    public List<object> albedoMembers = new List<object>();
    public List<int> albedoMemberGroups = new List<int>();
    /// <summary>Channel members, in parallel with their group ids.</summary>
    public List<ChannelMember> channelMembers = new List<ChannelMember>();
    public List<int> channelMemberGroups = new List<int>();

    /// <summary>Named in the alpha-sync warning while set.</summary>
    public string lastCheckContext;

    int nextGroupId;
    readonly HashSet<int> opacityDrags = new HashSet<int>();

    void Wire()
    {
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
    }

    public int NewGroupId()
    {
        return nextGroupId++;
    }

    /// <summary>A group id read from a project: later new ids will not reuse it.</summary>
    public void NoteLoadedGroupId(int id)
    {
        if (id >= nextGroupId) nextGroupId = id + 1;
    }

    public void RegisterAlbedoMember(object handle, int groupId)
    {
        if (handle == null || groupId < 0) return;
        int i = albedoMembers.IndexOf(handle);
        if (i >= 0) { albedoMemberGroups[i] = groupId; return; }
        albedoMembers.Add(handle);
        albedoMemberGroups.Add(groupId);
        NoteLoadedGroupId(groupId);
    }

    public void RegisterChannelMember(int submesh, PaintChannel ch, object handle, int groupId)
    {
        if (handle == null || groupId < 0) return;
        for (int i = 0; i < channelMembers.Count; i++)
        {
            if (channelMembers[i].handle != handle) continue;
            channelMembers[i].submesh = submesh;
            channelMembers[i].channel = ch;
            channelMemberGroups[i] = groupId;
            return;
        }
        channelMembers.Add(new ChannelMember { submesh = submesh, channel = ch, handle = handle });
        channelMemberGroups.Add(groupId);
        NoteLoadedGroupId(groupId);
    }

    /// <summary>The group of the albedo layer at this index, -1 for a free-standing layer.</summary>
    public int GroupOfAlbedoIndex(int albedoIndex)
    {
        Wire();
        if (layerManager == null || albedoIndex < 0) return -1;
        object handle = layerManager.GetLayerHandle(albedoIndex);
        if (handle == null) return -1;
        int i = albedoMembers.IndexOf(handle);
        return i >= 0 ? albedoMemberGroups[i] : -1;
    }

    /// <summary>The albedo index of the group's albedo member, -1 when it is gone.</summary>
    public int AlbedoIndexInGroup(int groupId)
    {
        Wire();
        if (layerManager == null || groupId < 0) return -1;
        for (int i = 0; i < albedoMembers.Count; i++)
        {
            if (albedoMemberGroups[i] != groupId) continue;
            int idx = layerManager.IndexOfLayer(albedoMembers[i]);
            if (idx >= 0) return idx;
        }
        return -1;
    }

    /// <summary>The group of the channel layer at (submesh, ch, index), -1 when ungrouped.</summary>
    public int GroupOfChannelIndex(int submesh, PaintChannel ch, int index)
    {
        Wire();
        if (channelLayers == null || index < 0) return -1;
        object handle = channelLayers.GetLayerHandle(submesh, ch, index);
        if (handle == null) return -1;
        for (int i = 0; i < channelMembers.Count; i++)
            if (channelMembers[i].handle == handle && channelMembers[i].submesh == submesh && channelMembers[i].channel == ch)
                return channelMemberGroups[i];
        return -1;
    }

    /// <summary>Every channel member of the group that still resolves: (submesh, ch, index).</summary>
    List<KeyValuePair<ChannelMember, int>> LiveChannelMembers(int groupId)
    {
        Wire();
        var live = new List<KeyValuePair<ChannelMember, int>>();
        if (channelLayers == null) return live;
        for (int i = 0; i < channelMembers.Count && i < channelMemberGroups.Count; i++)
        {
            if (channelMemberGroups[i] != groupId) continue;
            ChannelMember m = channelMembers[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0) live.Add(new KeyValuePair<ChannelMember, int>(m, idx));
        }
        return live;
    }

    public int RecordedChannelMemberCount(int groupId)
    {
        int n = 0;
        for (int i = 0; i < channelMemberGroups.Count; i++) if (channelMemberGroups[i] == groupId) n++;
        return n;
    }

    /// <summary>The channels the group recorded, e.g. "Normal, Rough" ("" when none).</summary>
    public string GroupChannelSummaryRecorded(int groupId)
    {
        var chans = new List<PaintChannel>();
        for (int i = 0; i < channelMembers.Count && i < channelMemberGroups.Count; i++)
            if (channelMemberGroups[i] == groupId && !chans.Contains(channelMembers[i].channel)) chans.Add(channelMembers[i].channel);
        return Summary(chans);
    }

    /// <summary>The channels whose members still resolve to live layers.</summary>
    public string GroupChannelSummary(int groupId)
    {
        var chans = new List<PaintChannel>();
        foreach (var kv in LiveChannelMembers(groupId))
            if (!chans.Contains(kv.Key.channel)) chans.Add(kv.Key.channel);
        return Summary(chans);
    }

    static string Summary(List<PaintChannel> chans)
    {
        chans.Sort();
        var sb = new StringBuilder();
        for (int i = 0; i < chans.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(chans[i]);
        }
        return sb.ToString();
    }

    public void SetGroupVisible(int groupId, bool visible)
    {
        Wire();
        int a = AlbedoIndexInGroup(groupId);
        if (a >= 0 && layerManager.IsLayerVisible(a) != visible) layerManager.SetLayerVisible(a, visible);
        foreach (var kv in LiveChannelMembers(groupId))
        {
            ChannelMember m = kv.Key;
            if (channelLayers.IsLayerVisible(m.submesh, m.channel, kv.Value) != visible)
                channelLayers.ToggleVisibility(m.submesh, m.channel, kv.Value);
        }
    }

    public void SetGroupOpacity(int groupId, float opacity)
    {
        Wire();
        int a = AlbedoIndexInGroup(groupId);
        if (a >= 0) layerManager.SetLayerOpacity(a, opacity);
        foreach (var kv in LiveChannelMembers(groupId))
            channelLayers.SetLayerOpacity(kv.Key.submesh, kv.Key.channel, kv.Value, opacity);
    }

    /// <summary>Opens one undo gesture for a group opacity drag (albedo and channels).</summary>
    public void BeginGroupOpacityDrag(int groupId)
    {
        Wire();
        if (!opacityDrags.Add(groupId)) return;
        if (layerManager != null) layerManager.BeginOpacityDrag();
        if (channelLayers != null) channelLayers.BeginOpacityDrag();
    }

    public void EndGroupOpacityDrag(int groupId)
    {
        if (!opacityDrags.Remove(groupId)) return;
        if (layerManager != null) layerManager.EndOpacityDrag();
        if (channelLayers != null) channelLayers.EndOpacityDrag();
    }

    public void RenameGroup(int groupId, string name)
    {
        Wire();
        if (string.IsNullOrEmpty(name)) return;
        int a = AlbedoIndexInGroup(groupId);
        if (a >= 0) layerManager.RenameLayer(a, name);
        foreach (var kv in LiveChannelMembers(groupId))
            channelLayers.RenameLayer(kv.Key.submesh, kv.Key.channel, kv.Value, name);
    }

    public void MoveGroupUp(int groupId)
    {
        MoveGroup(groupId, +1);
    }

    public void MoveGroupDown(int groupId)
    {
        MoveGroup(groupId, -1);
    }

    void MoveGroup(int groupId, int step)
    {
        Wire();
        int a = AlbedoIndexInGroup(groupId);
        if (a < 0) return;
        int to = a + step;
        if (to < 0 || to >= layerManager.GetLayerCount()) return;
        layerManager.MoveLayer(a, to);
        foreach (var kv in LiveChannelMembers(groupId))
        {
            ChannelMember m = kv.Key;
            int cTo = kv.Value + step;
            if (cTo >= 0 && cTo < channelLayers.GetLayerCount(m.submesh, m.channel))
                channelLayers.MoveLayer(m.submesh, m.channel, kv.Value, cTo);
        }
    }

    /// <summary>Why the group cannot be deleted now ("" when it can).</summary>
    public string GroupDeleteRefusal(int groupId)
    {
        Wire();
        int a = AlbedoIndexInGroup(groupId);
        if (a < 0) return "That group's color layer is gone.";
        if (layerManager.GetLayerCount() <= 1 || !layerManager.CanRemoveLayer())
            return "The last color layer cannot be deleted.";
        foreach (var kv in LiveChannelMembers(groupId))
            if (!channelLayers.CanRemoveLayer(kv.Key.submesh, kv.Key.channel, kv.Value))
                return "The group's " + kv.Key.channel + " layer is the base of that map and cannot be deleted.";
        return "";
    }

    /// <summary>Removes the group's channel layers, then its albedo layer. False when refused.</summary>
    public bool DeleteGroup(int groupId)
    {
        if (GroupDeleteRefusal(groupId).Length > 0) return false;
        List<KeyValuePair<ChannelMember, int>> live = LiveChannelMembers(groupId);
        live.Sort((x, y) => y.Value.CompareTo(x.Value));
        foreach (var kv in live) channelLayers.RemoveLayer(kv.Key.submesh, kv.Key.channel, kv.Value);
        int a = AlbedoIndexInGroup(groupId);
        if (a >= 0) layerManager.RemoveLayer(a);
        PruneDead();
        return true;
    }

    /// <summary>Drops members whose layers no longer exist.</summary>
    public void PruneDead()
    {
        Wire();
        for (int i = albedoMembers.Count - 1; i >= 0; i--)
        {
            if (layerManager != null && layerManager.IndexOfLayer(albedoMembers[i]) >= 0) continue;
            albedoMembers.RemoveAt(i);
            albedoMemberGroups.RemoveAt(i);
        }
        for (int i = channelMembers.Count - 1; i >= 0; i--)
        {
            ChannelMember m = channelMembers[i];
            if (channelLayers != null && channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle) >= 0) continue;
            channelMembers.RemoveAt(i);
            channelMemberGroups.RemoveAt(i);
        }
    }

    /// <summary>Warns when a channel member's opacity or visibility drifted from its albedo
    /// layer's; returns how many differ.</summary>
    public int CheckGroupAlphaSync(int groupId)
    {
        Wire();
        int a = AlbedoIndexInGroup(groupId);
        if (a < 0) return 0;
        float opacity = layerManager.GetLayerOpacity(a);
        bool visible = layerManager.IsLayerVisible(a);
        int off = 0;
        foreach (var kv in LiveChannelMembers(groupId))
        {
            ChannelMember m = kv.Key;
            float o = channelLayers.GetLayerOpacity(m.submesh, m.channel, kv.Value);
            bool v = channelLayers.IsLayerVisible(m.submesh, m.channel, kv.Value);
            if (Mathf.Abs(o - opacity) <= 0.001f && v == visible) continue;
            off++;
            Debug.LogWarning("[LayerGroups] Group " + groupId + (string.IsNullOrEmpty(lastCheckContext) ? "" : " (" + lastCheckContext + ")")
                + ": " + m.channel + " on part " + m.submesh + " is at opacity " + o.ToString("0.###") + (v ? "" : ", hidden")
                + " while its color layer is at " + opacity.ToString("0.###") + (visible ? "" : ", hidden") + ".");
        }
        return off;
    }

    /// <summary>Forgets every group (a new model or project).</summary>
    public void Clear()
    {
        albedoMembers.Clear();
        albedoMemberGroups.Clear();
        channelMembers.Clear();
        channelMemberGroups.Clear();
        nextGroupId = 0;
    }
}
