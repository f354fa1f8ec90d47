// Stand-in for TriLibCore.Fbx.FBXModel (TriLib FBX reader, not available here).
using System.Collections.Generic;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore.Fbx
{
    /// <summary>A Model object: a transform node of the scene with its children.</summary>
    public class FBXModel : FBXObject, IModel
    {
        public List<IModel> Children { get; set; } = new List<IModel>();
        public IModel Parent { get; set; }
        public Vector3 LocalPosition { get; set; }
        public Quaternion LocalRotation { get; set; } = Quaternion.identity;
        public Vector3 LocalScale { get; set; } = Vector3.one;
        public bool Visibility { get; set; } = true;

        string IObject.Name
        {
            get => Name;
            set => Name = value;
        }

        public FBXModel()
        {
            ObjectType = FBXObjectType.Model;
        }

        public FBXModel(FBXDocument document, string name, long objectId, string objectClass) : base(document, name, objectId, objectClass)
        {
            ObjectType = FBXObjectType.Model;
            if (objectId > -1)
            {
                LoadDefinition();
            }
        }
    }
}
