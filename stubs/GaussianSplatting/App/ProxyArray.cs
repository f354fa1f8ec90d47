// Stand-in for GaussianSplattingTorsavan.Runtime.Utils.ProxyArray (Gaussian-splat package, not available here; in the application, as it derives from its Variant): a JSON array node.
using System.Collections;
using System.Collections.Generic;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public sealed class ProxyArray : Variant
    {
        readonly List<Variant> items = new List<Variant>();

        public void Add(Variant item)
        {
            items.Add(item);
        }

        public override Variant this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
