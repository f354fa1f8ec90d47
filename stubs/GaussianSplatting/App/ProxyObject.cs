// Stand-in for GaussianSplattingTorsavan.Runtime.Utils.ProxyObject (Gaussian-splat package, not available here; in the application, as it derives from its Variant): a JSON object node.
using System.Collections;
using System.Collections.Generic;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public sealed class ProxyObject : Variant
    {
        readonly Dictionary<string, Variant> members = new Dictionary<string, Variant>();

        public bool TryGetValue(string key, out Variant value)
        {
            return members.TryGetValue(key, out value);
        }

        /// <summary>A missing key reads as null, like a JSON null.</summary>
        public override Variant this[string key]
        {
            get { Variant v; return members.TryGetValue(key, out v) ? v : null; }
            set { members[key] = value; }
        }

        public override int Count
        {
            get { return members.Count; }
        }

        public override IEnumerator GetEnumerator()
        {
            return members.GetEnumerator();
        }
    }
}
