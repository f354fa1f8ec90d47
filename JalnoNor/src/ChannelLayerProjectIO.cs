using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;
using XDPaint;
using XDPaint.Tools;
using XDPaint.Tools.Raycast.Data;

/// Save/restore for the multi-layer PBR texture stacks — the project-file leg of the
/// Channel Layers feature. The per-channel PNGs ride along inside the project's texture
/// folder.
///
/// Restore is deliberately forgiving: if the project carries no layer lines, nothing is
/// restored here and the channel keeps the classic behaviour.
public class ChannelLayerProjectIO : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;
    public ChannelRestoreClaims restoreClaims;
    public LayerGroups layerGroups;
    public int lastRestoredChannels;
    public int lastRestoredLayers;

    /// Records which (submesh, channel) texture sets the project being loaded will recreate,
    /// so the source-texture fill can leave a claimed set to the Restore that follows.
    public void RegisterClaims(ProjectData data)
    {
        // Without a claims component there is nothing to record.
        if (restoreClaims == null) return;
        // Cleared before anything else so claims from a previously loaded project never carry
        // over, even when this one has no layer lines.
        restoreClaims.Clear();
        if (data == null || data.channelLayers == null) return;
        foreach (ProjectData.ChannelLayerInfo info in data.channelLayers)
        {
            PaintChannel ch;
            // Records whose channel token does not parse are not claimed.
            if (ChannelLayerManager.TryParseChannelToken(info.channel, out ch))
                restoreClaims.Claim(info.submesh, ch);
        }
    }

    /// <summary>
    /// Rebuilds each saved layer stack and returns how many channels came back. Both lastRestored
    /// counters are reset at the start of every call.
    /// </summary>
    public int Restore(string dir, ProjectData data, List<string> baseNames, int submeshCount)
    {
        lastRestoredChannels = 0;
        lastRestoredLayers = 0;
        if (paintEngine == null || channelLayers == null) return 0;

        // Older saves carry no per-channel layer lines at all.
        if (data == null || data.channelLayers == null || data.channelLayers.Count == 0)
        {
            // The claims are consumed on every path that reaches the data, including this empty
            // one.
            if (restoreClaims != null) restoreClaims.Clear();
            return 0;
        }

        // Group records by (submesh, channel) — each group is one stack, bottom layer first.
        // Grouping keeps the log honest (one line per channel) and lets the stack be built
        // from the base up even if the records were written out of order.
        var groups = new Dictionary<string, List<ProjectData.ChannelLayerInfo>>();
        foreach (ProjectData.ChannelLayerInfo info in data.channelLayers)
        {
            // Records for submeshes the loaded mesh does not have are dropped.
            if (info.submesh < 0 || info.submesh >= submeshCount) continue;
            string key = info.submesh + "|" + info.channel;
            List<ProjectData.ChannelLayerInfo> list;
            if (!groups.TryGetValue(key, out list))
            {
                list = new List<ProjectData.ChannelLayerInfo>();
                groups[key] = list;
            }
            list.Add(info);
        }

        foreach (KeyValuePair<string, List<ProjectData.ChannelLayerInfo>> kv in groups)
        {
            List<ProjectData.ChannelLayerInfo> records = kv.Value;
            // After this sort, records[0] is the bottom layer and the last record holds the
            // highest layer number. Duplicate layer numbers are all kept, and their order relative
            // to each other is not fixed.
            records.Sort((a, b) => a.layer.CompareTo(b.layer));

            PaintChannel ch;
            // An unreadable channel token skips the whole group.
            if (!ChannelLayerManager.TryParseChannelToken(records[0].channel, out ch)) continue;
            if (ch == PaintChannel.Albedo) continue;   // never stacked

            int sub = records[0].submesh;
            // When the name list is missing or too short, the stack's images are looked up under
            // "submesh" plus the index.
            string baseName = baseNames != null && sub < baseNames.Count ? baseNames[sub] : ("submesh" + sub);
            if (RestoreOneStack(dir, baseName, sub, ch, records))
                lastRestoredChannels++;
        }
        if (restoreClaims != null) restoreClaims.Clear();   // one-shot, like restoreWasAtlas

        if (lastRestoredChannels > 0)
            Debug.Log("[ChannelLayerProjectIO] restored " + lastRestoredLayers
                      + " layer(s) across " + lastRestoredChannels + " channel(s).");
        return lastRestoredChannels;
    }

    private bool RestoreOneStack(string dir, string baseName, int submesh, PaintChannel ch,
        List<ProjectData.ChannelLayerInfo> records)
    {
        // The submesh must already have an initialized paint manager; otherwise the group is
        // skipped and not counted.
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submesh);
        if (pm == null || !pm.Initialized) return false;

        string token = ChannelLayerManager.ChannelToken(ch);
        string basePath = ProjectPaths.ChannelLayerPngPathNamed(dir, baseName, token, 0);
        if (!System.IO.File.Exists(basePath))
        {
            // The project says this channel is a STACK, so its bottom layer must exist. No
            // silent fallback: hiding it would just lose the data without saying why.
            Debug.LogWarning("[ChannelLayerProjectIO] project lists a " + token + " stack for submesh " + submesh
                             + " but its bottom layer image is missing - leaving the channel empty. Details: "
                             + basePath);
            return false;
        }
        Texture2D baseTex = ImageFileLoader.Load(basePath, false, false);
        if (baseTex == null)
        {
            Debug.LogWarning("[ChannelLayerProjectIO] could not read the " + token + " bottom layer for submesh "
                             + submesh + " - leaving the channel empty. Details: " + ImageFileLoader.LastError);
            return false;
        }

        // This creates the manager (if needed) and sets it up from the bottom layer. From
        // here, access the channel ONLY through channelLayers.
        if (paintEngine.EnsureChannelManager(pm, ch, baseTex) == null) return false;

        // Layer 0 comes from the bottom image loaded above. The loop below only loads images for
        // higher layers.
        channelLayers.SetLayerTexture(submesh, ch, 0, baseTex);
        lastRestoredLayers++;

        // Grow the stack to full depth up front, once per channel, rather than one insert
        // per layer.
        int maxLayer = records[records.Count - 1].layer;   // sorted ascending above
        // Example: records for layers 0, 2 and 5 make a stack six deep, with layers 1, 3 and 4
        // left blank.
        channelLayers.EnsureStackDepth(submesh, ch, maxLayer + 1);

        for (int i = 0; i < records.Count; i++)
        {
            ProjectData.ChannelLayerInfo info = records[i];
            if (info.layer > 0)
            {
                string path = ProjectPaths.ChannelLayerPngPathNamed(dir, baseName, token, info.layer);
                if (System.IO.File.Exists(path))
                {
                    Texture2D tex = ImageFileLoader.Load(path, false, false);
                    if (tex != null)
                    {
                        if (channelLayers.SetLayerTexture(submesh, ch, info.layer, tex))
                            lastRestoredLayers++;
                        // The loaded texture is destroyed right after the hand-off, whether or not
                        // it was accepted.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                // A missing image leaves this layer blank rather than failing the whole stack —
                // the metadata line is still restored.
            }

            // Name, opacity and visibility are applied to every record, layer 0 included, even
            // when its image was missing.
            channelLayers.RenameLayer(submesh, ch, info.layer, info.name);
            channelLayers.SetLayerOpacity(submesh, ch, info.layer, info.opacity);
            SetVisible(submesh, ch, info.layer, info.visible);

            // Channel-layer groups come back AFTER the stack does, so the handles the
            // project recorded for them can be resolved against layers that already
            // exist. group -1 simply leaves the layer ungrouped.
            if (layerGroups != null && info.group >= 0)
            {
                layerGroups.RegisterChannelMember(submesh, ch,
                    channelLayers.GetLayerHandle(submesh, ch, info.layer), info.group);
                layerGroups.NoteLoadedGroupId(info.group);
            }
        }

        // Composited once, after every layer and its metadata are in place.
        channelLayers.Recomposite(submesh, ch);
        return true;
    }

    /// Saved layers can be hidden. ToggleVisibility is the only public way to flip it, so go
    /// through it only when the state actually needs to change.
    private void SetVisible(int submesh, PaintChannel ch, int layer, bool visible)
    {
        if (channelLayers.IsLayerVisible(submesh, ch, layer) == visible) return;
        channelLayers.ToggleVisibility(submesh, ch, layer);
    }
}
