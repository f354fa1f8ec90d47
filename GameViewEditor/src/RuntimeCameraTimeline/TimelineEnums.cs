/*
 * Enumerations for the camera timeline: which camera value a track drives, how keys interpolate,
 * how time wraps at the ends, and the groupings of tracks.
 */
namespace RuntimeCameraTimeline
{
    public enum CameraProperty
    {
        PosX = 0,
        PosY = 1,
        PosZ = 2,
        RotX = 3,
        RotY = 4,
        RotZ = 5,
        FOV = 6,
    }

    public enum KeyInterpolation
    {
        Constant = 0,
        Linear = 1,
        Smooth = 2,
    }

    public enum TimelineWrapMode
    {
        Clamp = 0,
        Loop = 1,
        PingPong = 2,
    }

    public enum TrackGroup
    {
        Position = 0,
        Rotation = 1,
        Fov = 2,
    }
}
