using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// One skeleton joint written as a glTF node: its local TRS and the index of its parent joint
    /// (-1 for a root).
    /// </summary>
    public class GltfJointNode
    {
        public string name = "Joint";
        public int parentIndex = -1;
        public Vector3 translation = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;

        /// <summary>True when the TRS equals glTF's defaults, so the arrays can be left out.</summary>
        public bool IsIdentity()
        {
            return translation == Vector3.zero && rotation == Quaternion.identity && scale == Vector3.one;
        }
    }
}
