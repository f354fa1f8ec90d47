// Stand-in for TriLibCore.General.TextureType (TriLib, not available here).
namespace TriLibCore.General
{
    public enum TextureType
    {
        Undefined,
        Diffuse,
        NormalMap,
        Specular,
        Emission,
        Transparency,
        Displacement,
        Metalness,
        Roughness,
        Occlusion,
        GlossinessOrRoughness,
        Height
    }
}
