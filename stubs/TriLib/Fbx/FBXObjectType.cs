// Stand-in for TriLibCore.Fbx.FBXObjectType (TriLib FBX reader, not available here).
namespace TriLibCore.Fbx
{
    public enum FBXObjectType
    {
        Unknown,
        Model,
        Geometry,
        Material,
        Texture,
        Video,
        Deformer,
        SubDeformer,
        AnimationStack,
        AnimationLayer,
        AnimationCurveNode,
        AnimationCurve,
        NodeAttribute,
        Pose
    }
}
