// Stand-in for TriLibCore.Interfaces.IObject (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface IObject
    {
        string Name { get; set; }
    }
}
