using System.Collections.Generic;

/// <summary>
/// One node of a material's node tree: its type name (idname), flags, custom1 and, for an Image
/// Texture node, the document index of its image (-1 for none).
/// </summary>
public class BlendNodeData
{
    /// <summary>NODE_MUTED in bNode.flag.</summary>
    public const int FlagMuted = 512;

    public string idname = "";
    public string name = "";
    public int flag;
    public int custom1;
    public int imageIndex = -1;
    public ulong address;
    public List<BlendNodeSocketData> inputs = new List<BlendNodeSocketData>();
    public List<BlendNodeSocketData> outputs = new List<BlendNodeSocketData>();

    public bool Muted { get { return (flag & FlagMuted) != 0; } }

    /// <summary>The first input whose identifier or label is one of names, in the order given; null if none.</summary>
    public BlendNodeSocketData Input(string[] names)
    {
        foreach (string n in names)
        {
            foreach (BlendNodeSocketData s in inputs)
            {
                if (s.identifier == n || s.name == n) return s;
            }
        }
        return null;
    }
}
