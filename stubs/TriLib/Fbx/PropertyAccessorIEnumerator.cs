// Stand-in for TriLibCore.Fbx.PropertyAccessorIEnumerator (TriLib FBX reader, not available here).
using System.Collections;
using System.Collections.Generic;

namespace TriLibCore.Fbx
{
    /// <summary>Walks a property accessor list by index.</summary>
    public class PropertyAccessorIEnumerator<T> : IEnumerator<T>
    {
        private readonly IList<T> _list;
        private int _index = -1;

        public PropertyAccessorIEnumerator(IList<T> list)
        {
            _list = list;
        }

        public T Current => _list[_index];

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            return ++_index < _list.Count;
        }

        public void Reset()
        {
            _index = -1;
        }

        public void Dispose()
        {
        }
    }
}
