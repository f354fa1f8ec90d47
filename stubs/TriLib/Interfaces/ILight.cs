// Stand-in for TriLibCore.Interfaces.ILight (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface ILight : IModel
    {
    }
}
