// Stand-in for the FBX reader's node (TriLib, not available here). It sits in TriLibCore, above TriLibCore.Fbx, so
// the reader finds it and files that import both TriLibCore.Fbx and the writer see only the writer's FBXNode.
using System.Collections;
using System.Collections.Generic;
using TriLibCore.Fbx;
using TriLibCore.Utils;

namespace TriLibCore
{
    /// <summary>One node of an FBX file: its name, its values and its child nodes.</summary>
    public class FBXNode : IEnumerable<FBXNode>
    {
        public string Name;
        public long NameHash;
        public FBXProperties Properties;
        public List<FBXNode> Children;

        public FBXNode(string name, FBXProperties properties)
        {
            Name = name;
            NameHash = HashUtils.GetHash(name);
            Properties = properties;
        }

        public bool HasSubNodes => Children != null && Children.Count > 0;

        /// <summary>The first child with this name hash, or null.</summary>
        public FBXNode GetNodeByName(long nameHash)
        {
            if (Children == null)
            {
                return null;
            }
            foreach (var child in Children)
            {
                if (child.NameHash == nameHash)
                {
                    return child;
                }
            }
            return null;
        }

        public FBXNode GetNodeByName(string name)
        {
            return GetNodeByName(HashUtils.GetHash(name));
        }

        public IEnumerator<FBXNode> GetEnumerator()
        {
            return (Children ?? new List<FBXNode>()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
