// Stand-in for TriLibCore.Fbx.FBXDeformer (TriLib FBX reader, not available here).
using System.Collections.Generic;

namespace TriLibCore.Fbx
{
    /// <summary>A skin or blend shape deformer and its sub-deformers (clusters, channels).</summary>
    public class FBXDeformer : FBXObject
    {
        public List<FBXSubDeformer> SubDeformers = new List<FBXSubDeformer>();

        public FBXDeformer(FBXDocument document, string name, long objectId, string objectClass) : base(document, name, objectId, objectClass)
        {
            ObjectType = FBXObjectType.Deformer;
            if (objectId > -1)
            {
                LoadDefinition();
            }
        }
    }
}
