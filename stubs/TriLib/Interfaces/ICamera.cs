// Stand-in for TriLibCore.Interfaces.ICamera (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface ICamera : IModel
    {
    }
}
