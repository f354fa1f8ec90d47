/// <summary>
/// One parsed image node.
/// </summary>
public class LwoNodeImage
{
    /// <summary>
    /// These strings default to empty rather than null, so readers can test them without a null
    /// check.
    /// </summary>
    public string server = "";
    public string nodeName = "";
    public string fileName = "";
    /// <summary>True for normal map nodes whose Y channel is inverted.</summary>
    public bool invertY;
    /// <summary>-1 if this node references an unknown clip index.</summary>
    public int clipIndex = -1;
    public string uvMapName = "";
    /// <summary>Texture projection (1=planar 2=cylindrical 3=spherical 4=cubic 5=front 6=UV)
    /// from this node's PROJ sub-chunk; -1 if the node has none.</summary>
    public int projection = -1;
}

/// <summary>One parsed connection table row: destination input &lt;- source node output.</summary>
public class LwoNodeLink
{
    /// <summary>
    /// An NCON row: target and input name the receiving end, source and output the sending end.
    /// </summary>
    public string target = "";   // e.g. "Image (1)"
    public string input = "";    // e.g. "Color"
    public string source = "";
    public string output = "";   // e.g. "Material"
}
