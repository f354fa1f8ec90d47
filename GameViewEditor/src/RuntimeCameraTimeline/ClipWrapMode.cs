namespace RuntimeCameraTimeline
{
    /// <summary>
    /// Wrap modes of a clip beyond the listed TimelineWrapMode values. Once plays to the end and
    /// stops there; WrapTime clamps it like Clamp.
    /// </summary>
    public static class ClipWrapMode
    {
        public const TimelineWrapMode Once = (TimelineWrapMode)3;
    }
}
