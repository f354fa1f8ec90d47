// Stand-in for TriLibCore.Interfaces.IGeometryGroup (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface IGeometryGroup : IObject
    {
    }
}
