/*
 * Turns the raw FBX capture that TriLib attached to a loaded FBXDocument into an indented listing
 * held in three parallel lists: text, depth and a flag for nodes marked NotRead. Capture resets
 * everything, indexes objects by Id, then lists each non-Video object with its node tree and its
 * connections. A Video feeding such an object is nested under it and recorded in a shared set, so
 * the second pass lists only the Videos that were not nested. Add is the only place lines are
 * appended, which keeps the three lists in step. HasRecordFor tells a caller whether the listing
 * came from a given path.
 */
using System.Collections.Generic;
using TriLibCore;
using TriLibCore.Fbx;
using UnityEngine;

public class FbxTextureNodeCapture : MonoBehaviour
{
    public string sourcePath = "";
    public string writtenBy = "";
    public List<string> lines = new List<string>();
    /// <summary>
    /// Same index as lines: lineDepths holds the indent level and lineDropped whether that node was
    /// NotRead.
    /// </summary>
    public List<int> lineDepths = new List<int>();
    public List<bool> lineDropped = new List<bool>();
    /// <summary>
    /// Counts every object whose Kind is not "Video", whatever its kind.
    /// </summary>
    public int textureCount;
    public int videoCount;
    public int droppedCount;
    public string captureError = "";
    public List<string> modelOrder = new List<string>();
    public FBXRawCapture raw;

    public void Clear()
    {
        modelOrder.Clear();
        sourcePath = "";
        writtenBy = "";
        lines.Clear();
        lineDepths.Clear();
        lineDropped.Clear();
        textureCount = 0;
        videoCount = 0;
        droppedCount = 0;
        captureError = "";
        raw = null;
    }

    public bool HasRecordFor(string path)
    {
        // An empty path never matches, so a cleared or failed capture reports no record for any
        // path.
        return !string.IsNullOrEmpty(path) && path == sourcePath;
    }

    public void Capture(AssetLoaderContext context, string path)
    {
        // Clearing first means a context without an FBXDocument or RawCapture leaves an empty
        // listing rather than the previous file's.
        Clear();
        FBXDocument doc = context != null ? context.RootModel as FBXDocument : null;
        if (doc == null || doc.RawCapture == null)
        {
            return;
        }

        raw = doc.RawCapture;
        if (raw.ModelOrder != null)
        {
            modelOrder.AddRange(raw.ModelOrder);
        }
        sourcePath = path ?? "";
        captureError = raw.Error ?? "";
        // With name "A", version "2" and Creator "B" this gives "A 2  (B)"; with name and version
        // both empty it is Creator alone.
        string who = (raw.ApplicationName + " " + raw.ApplicationVersion).Trim();
        writtenBy = who.Length > 0 ? who : raw.Creator;
        if (who.Length > 0 && !string.IsNullOrEmpty(raw.Creator))
        {
            writtenBy = writtenBy + "  (" + raw.Creator + ")";
        }

        Dictionary<long, FBXRawObject> byId = new Dictionary<long, FBXRawObject>();
        for (int i = 0; i < raw.Objects.Count; i++)
        {
            byId[raw.Objects[i].Id] = raw.Objects[i];
        }
        // Shared by both passes, so a Video nested under the first object it feeds is listed only
        // there.
        HashSet<long> printedVideos = new HashSet<long>();

        for (int i = 0; i < raw.Objects.Count; i++)
        {
            FBXRawObject o = raw.Objects[i];
            if (o.Kind == "Video")
            {
                continue;
            }
            textureCount++;
            AddObject(o, 0);
            AddConnections(o, 1, byId, printedVideos);
        }
        for (int i = 0; i < raw.Objects.Count; i++)
        {
            FBXRawObject vid = raw.Objects[i];
            if (vid.Kind != "Video")
            {
                continue;
            }
            videoCount++;
            if (printedVideos.Contains(vid.Id))
            {
                continue;
            }
            AddObject(vid, 0);
            AddConnections(vid, 1, byId, printedVideos);
        }
    }

    void AddObject(FBXRawObject o, int depth)
    {
        string head = o.Kind + "::" + o.Name;
        if (!string.IsNullOrEmpty(o.ObjectClass))
        {
            head = head + "  [" + o.ObjectClass + "]";
        }
        Add(depth == 0 ? head : "-> " + head, depth, false);
        if (o.Node == null)
        {
            return;
        }
        for (int i = 0; i < o.Node.Children.Count; i++)
        {
            AddNode(o.Node.Children[i], depth + 1);
        }
    }

    void AddNode(FBXRawNode n, int depth)
    {
        string text = "-> " + n.Name;
        if (!string.IsNullOrEmpty(n.Values))
        {
            text = text + ": " + n.Values;
        }
        Add(text, depth, n.NotRead);
        for (int i = 0; i < n.Children.Count; i++)
        {
            AddNode(n.Children[i], depth + 1);
        }
    }

    void AddConnections(FBXRawObject o, int depth, Dictionary<long, FBXRawObject> byId, HashSet<long> printedVideos)
    {
        // Scans every connection for each object; when o is both Source and Destination, only the
        // outgoing line is written.
        for (int i = 0; i < raw.Connections.Count; i++)
        {
            FBXRawConnection c = raw.Connections[i];
            if (c.Source == o.Id)
            {
                string line = "-> connects to " + raw.NameOf(c.Destination);
                if (!string.IsNullOrEmpty(c.Property))
                {
                    line = line + " as \"" + c.Property + "\"";
                }
                Add(line, depth, false);
                continue;
            }
            if (c.Destination != o.Id)
            {
                continue;
            }
            FBXRawObject videoFeeding;
            // A nested Video gets its header and node tree but no connection lines of its own.
            if (o.Kind != "Video" && byId.TryGetValue(c.Source, out videoFeeding) && videoFeeding.Kind == "Video"
                && !printedVideos.Contains(videoFeeding.Id))
            {
                printedVideos.Add(videoFeeding.Id);
                AddObject(videoFeeding, depth);
                continue;
            }
            string feed = "-> fed by " + raw.NameOf(c.Source);
            if (!string.IsNullOrEmpty(c.Property))
            {
                feed = feed + " into \"" + c.Property + "\"";
            }
            Add(feed, depth, false);
        }
    }

    void Add(string text, int depth, bool dropped)
    {
        lines.Add(text);
        lineDepths.Add(depth);
        lineDropped.Add(dropped);
        if (dropped)
        {
            droppedCount++;
        }
    }
}
