using System;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// One key on a camera channel. Tangents are slopes (value per second); unless
    /// brokenTangents is set they are recomputed by the curve whenever keys change.
    /// </summary>
    [Serializable]
    public class CameraKeyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public KeyInterpolation interpolation = KeyInterpolation.Smooth;
        public bool brokenTangents;

        public CameraKeyframe Clone()
        {
            return (CameraKeyframe)MemberwiseClone();
        }
    }
}
