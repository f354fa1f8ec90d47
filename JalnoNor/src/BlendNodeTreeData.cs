using System.Collections.Generic;

/// <summary>A material's shader node tree: its nodes and the links between their sockets.</summary>
public class BlendNodeTreeData
{
    public List<BlendNodeData> nodes = new List<BlendNodeData>();
    public List<BlendNodeLinkData> links = new List<BlendNodeLinkData>();

    /// <summary>The live link arriving at an input socket; null when the socket is unlinked or null.</summary>
    public BlendNodeLinkData Incoming(BlendNodeSocketData input)
    {
        if (input == null) return null;
        foreach (BlendNodeLinkData l in links)
        {
            if (l.toSocket == input && !l.muted && l.fromNode != null) return l;
        }
        return null;
    }

    public List<BlendNodeData> OfType(string idname)
    {
        List<BlendNodeData> found = new List<BlendNodeData>();
        foreach (BlendNodeData n in nodes)
        {
            if (n.idname == idname) found.Add(n);
        }
        return found;
    }
}
