// Stand-in for TriLibCore.Fbx.FBXObject (TriLib FBX reader, not available here).
namespace TriLibCore.Fbx
{
    /// <summary>An object of the file's Objects section: its id, name, class and node.</summary>
    public class FBXObject
    {
        public FBXDocument Document;
        public string Name;
        public long Id;
        public string ObjectClass;
        public FBXObjectType ObjectType;
        public FBXNode Node;

        public FBXObject()
        {
        }

        public FBXObject(FBXDocument document, string name, long objectId, string objectClass)
        {
            Document = document;
            Name = name;
            Id = objectId;
            ObjectClass = objectClass;
        }

        /// <summary>Finds this object's node in the document by its id.</summary>
        public void LoadDefinition()
        {
            if (Document != null && Document.ObjectNodes.TryGetValue(Id, out var node))
            {
                Node = node;
            }
        }
    }
}
