// One Scale-on-model bake: the model's texel samples and the scale settings the generator reads.

using JalnoNor.TextureFactory;
using UnityEngine;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Everything ScaleOnModelGenerator.Generate needs for one res x res bake: per-texel mapped flags, world
    /// position, normal, tangent (and its sign), scale flow direction and median texel spacing, plus the style,
    /// knobs, parameters, scale count, markings pattern and body frame.
    /// </summary>
    public class ScaleModelJob
    {
        public int res;
        public bool[] mapped;
        public Vector3[] wpos;
        public Vector3[] wnrm;
        public Vector3[] wtan;
        public float[] wsign;
        public Vector3[] wdir;
        public float spacing;
        public ScaleStyle style;
        public ScaleKnobs knobs;
        public TfParams p;
        public int count;
        public string pattern;
        public ScaleBodyFrame frame;
        public bool wantNormals;
        public double normalStrength = 1.0;
    }
}
