/// <summary>
/// Holds one UV layer: its name and its UV coordinate values.
/// </summary>
public class BlendUvLayer
{
    public float[] uv;
    public string name = "";
}
