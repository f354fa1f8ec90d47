/// <summary>
/// One input or output socket of a shader node: identifier and label, Blender's socket type
/// (0 float, 1 vector, 2 colour, 3 shader) and its unlinked default value as four floats.
/// </summary>
public class BlendNodeSocketData
{
    public const int TypeFloat = 0, TypeVector = 1, TypeRgba = 2, TypeShader = 3;

    public string identifier = "";
    public string name = "";
    public int type;
    public float[] value = { 0f, 0f, 0f, 1f };
    public ulong address;
    public BlendNodeData node;
}
