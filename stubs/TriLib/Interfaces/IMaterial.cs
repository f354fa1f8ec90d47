// Stand-in for TriLibCore.Interfaces.IMaterial (TriLib, not available here).
namespace TriLibCore.Interfaces
{
    public interface IMaterial : IObject
    {
        /// <summary>False when the material carries glossiness rather than roughness.</summary>
        bool UsesRoughnessSetup { get; }
    }
}
