/// <summary>A link of a node tree: from an output socket of one node to an input socket of another.</summary>
public class BlendNodeLinkData
{
    public BlendNodeData fromNode;
    public BlendNodeSocketData fromSocket;
    public BlendNodeData toNode;
    public BlendNodeSocketData toSocket;
    public bool muted;
}
