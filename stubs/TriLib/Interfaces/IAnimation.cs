// Stand-in for TriLibCore.Interfaces.IAnimation (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface IAnimation : IObject
    {
    }
}
