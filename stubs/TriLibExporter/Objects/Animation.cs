// Stand-in for TriLibExporter.Objects.Animation (TriLib's exporter, not available here).
using System.Collections.Generic;

namespace TriLibExporter.Objects
{
    /// <summary>An animation clip: its length in seconds and the curves it drives per model.</summary>
    public class Animation : ObjectBase
    {
        public float Length;
        public Dictionary<Model, AnimationBinding> AnimationBindings = new Dictionary<Model, AnimationBinding>();

        public Animation(AssetWriterContext assetWriterContext, string name, float length) : base(assetWriterContext, name)
        {
            Length = length;
        }
    }
}
