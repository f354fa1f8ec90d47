// Stand-in for TriLibCore.Interfaces.IModel (TriLib, not available here).
using System.Collections.Generic;
using UnityEngine;

namespace TriLibCore.Interfaces
{
    public interface IModel : IObject
    {
        IModel Parent { get; set; }
        List<IModel> Children { get; set; }
        Vector3 LocalPosition { get; set; }
        Quaternion LocalRotation { get; set; }
        Vector3 LocalScale { get; set; }
        bool Visibility { get; set; }
    }
}
