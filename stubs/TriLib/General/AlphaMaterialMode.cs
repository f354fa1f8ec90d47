// Stand-in for TriLibCore.General.AlphaMaterialMode (TriLib, not available here).
namespace TriLibCore.General
{
    public enum AlphaMaterialMode
    {
        None,
        Cutout,
        Transparent,
        CutoutAndTransparent
    }
}
