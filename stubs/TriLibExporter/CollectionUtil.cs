// Stand-in for TriLibExporter.CollectionUtil (TriLib's exporter, not available here).
using System.Collections.Generic;

namespace TriLibExporter
{
    /// <summary>Helpers for welding equal elements and compacting arrays in place.</summary>
    public static class CollectionUtil
    {
        public static void EnsureCapacityAndClear<T>(List<T> list, int capacity)
        {
            list.Clear();
            if (list.Capacity < capacity)
            {
                list.Capacity = capacity;
            }
        }

        public static void EnsureCapacityAndClear<T>(HashSet<T> set, int capacity)
        {
            set.Clear();
        }

        public static void EnsureCapacityAndClear<TKey, TValue>(Dictionary<TKey, TValue> dictionary, int capacity)
        {
            dictionary.Clear();
        }

        /// <summary>
        /// Gives each distinct element an index in order of first appearance: remap gets that index
        /// for every element, surviving the positions of the first appearances. Returns the
        /// number of distinct elements.
        /// </summary>
        public static int MergeElements<T>(IList<T> elements, HashSet<int> surviving, List<int> remap, Dictionary<T, int> merged)
        {
            for (var i = 0; i < elements.Count; i++)
            {
                if (!merged.TryGetValue(elements[i], out var index))
                {
                    index = merged.Count;
                    merged.Add(elements[i], index);
                    surviving.Add(i);
                }
                remap.Add(index);
            }
            return merged.Count;
        }

        /// <summary>Moves the elements at surviving positions to the front, in order; returns how many there are.</summary>
        public static int RemoveByIndices<T>(T[] array, HashSet<int> surviving)
        {
            var count = 0;
            for (var i = 0; i < array.Length; i++)
            {
                if (surviving.Contains(i))
                {
                    array[count++] = array[i];
                }
            }
            return count;
        }
    }
}
