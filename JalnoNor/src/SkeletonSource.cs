/// <summary>
/// Where the Biomech (skeleton) tool takes its outline from, as SkeletonSettings.source holds
/// it: the selected faces, a track, or a fence. Faces are picked with the floating brush, so
/// that source is also the one that shows the brush cursor.
/// </summary>
public static class SkeletonSource
{
    public const int Faces = SkeletonSettings.SourceFaces;
    public const int Track = SkeletonSettings.SourceTrack;
    public const int Fence = SkeletonSettings.SourceFence;
    public const int FloatingBrush = Faces;
}
