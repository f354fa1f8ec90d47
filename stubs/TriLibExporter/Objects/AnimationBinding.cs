// Stand-in for TriLibExporter.Objects.AnimationBinding (TriLib's exporter, not available here).
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>The curves an animation drives on one model.</summary>
    public class AnimationBinding
    {
        public AnimationCurve LocalPositionCurveX;
        public AnimationCurve LocalPositionCurveY;
        public AnimationCurve LocalPositionCurveZ;
        public AnimationCurve LocalRotationCurveX;
        public AnimationCurve LocalRotationCurveY;
        public AnimationCurve LocalRotationCurveZ;
        public AnimationCurve LocalScaleCurveX;
        public AnimationCurve LocalScaleCurveY;
        public AnimationCurve LocalScaleCurveZ;
        public Dictionary<BlendShape, AnimationCurve> BlendShapeCurves;
    }
}
