// Stand-in for TriLibCore.General.AnimationType (TriLib, not available here).
namespace TriLibCore.General
{
    public enum AnimationType
    {
        None,
        Legacy,
        Generic,
        Humanoid
    }
}
