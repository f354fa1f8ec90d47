// Stand-in for TriLibCore.Interfaces.IRootModel (TriLib, not available here).
using System.Collections.Generic;

namespace TriLibCore.Interfaces
{
    public interface IRootModel : IModel
    {
        List<IModel> AllModels { get; set; }
        List<IAnimation> AllAnimations { get; set; }
        List<IMaterial> AllMaterials { get; set; }
        List<IGeometryGroup> AllGeometryGroups { get; set; }
        List<ITexture> AllTextures { get; set; }
        List<ICamera> AllCameras { get; set; }
        List<ILight> AllLights { get; set; }
    }
}
