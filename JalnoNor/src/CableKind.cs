/// <summary>
/// Names for CableData.kind values. An edge line is a cable laid along the surface (the kind
/// whose crossings setting decides how lines crossing it hop or join); a pipe is the rigid kind.
/// </summary>
public static class CableKind
{
    public const int Edge = CableData.KindCable;
    public const int Pipe = CableData.KindPipe;
}
