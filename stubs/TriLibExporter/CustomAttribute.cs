// Stand-in for TriLibExporter.CustomAttribute (TriLib's exporter, not available here).
using System;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>A user property written on a model.</summary>
    [Serializable]
    public class CustomAttribute
    {
        public enum AttributeType
        {
            Float,
            Integer,
            Boolean,
            String,
            Vector,
            Enum
        }

        public string Name;
        public AttributeType Type;
        public float FloatValue;
        public int IntegerValue;
        public bool BooleanValue;
        public string StringValue;
        public Vector3 VectorValue;
        public int EnumValue;
        public string[] EnumValues;

        /// <summary>The enum's names joined by the separator.</summary>
        public string GetEnumValues(string separator)
        {
            return EnumValues == null ? "" : string.Join(separator, EnumValues);
        }
    }
}
