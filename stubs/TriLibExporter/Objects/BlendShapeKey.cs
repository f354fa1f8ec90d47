// Stand-in for TriLibExporter.Objects.BlendShapeKey (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>One blend shape frame: its weight and per-vertex deltas.</summary>
    public class BlendShapeKey
    {
        public float Weight;
        public Vector3[] DeltaVertices;
        public Vector3[] DeltaNormals;
        public Vector3[] DeltaTangents;
        /// <summary>When above zero, only this many leading deltas are written.</summary>
        public int OverrideCount;

        public BlendShapeKey(float weight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Weight = weight;
            DeltaVertices = deltaVertices;
            DeltaNormals = deltaNormals;
            DeltaTangents = deltaTangents;
        }
    }
}
