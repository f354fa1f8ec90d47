// Stand-in for TriLibExporter.CustomAttributes (TriLib's exporter, not available here).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>A component holding the user properties exported with its GameObject.</summary>
    public class CustomAttributes : MonoBehaviour, IEnumerable<CustomAttribute>
    {
        public List<CustomAttribute> Attributes = new List<CustomAttribute>();

        public IEnumerator<CustomAttribute> GetEnumerator()
        {
            return Attributes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
