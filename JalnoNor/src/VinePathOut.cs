/// <summary>
/// What a vine is turned into: Paint (painted into its layers), Mesh (stems as geometry, only
/// the leaves painted) or Both. Converts to and from the int kept in VinePathData.output.
/// </summary>
public struct VinePathOut
{
    public static readonly VinePathOut Paint = new VinePathOut(0);
    public static readonly VinePathOut Mesh = new VinePathOut(1);
    public static readonly VinePathOut Both = new VinePathOut(2);

    private readonly int value;

    private VinePathOut(int value)
    {
        this.value = value;
    }

    public static implicit operator int(VinePathOut o) => o.value;
    public static implicit operator VinePathOut(int v) => new VinePathOut(v);
    public static bool operator ==(VinePathOut a, VinePathOut b) => a.value == b.value;
    public static bool operator !=(VinePathOut a, VinePathOut b) => a.value != b.value;
    public override bool Equals(object o) => o is VinePathOut v && v.value == value;
    public override int GetHashCode() => value;
}
