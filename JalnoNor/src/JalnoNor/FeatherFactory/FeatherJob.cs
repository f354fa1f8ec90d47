using UnityEngine;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// One rendered tile of feathers: its gray, height, hue and sheen fields.
    /// </summary>
    public class FeatherJob : LabJob
    {
        public FeatherContext c;
        public double sy;
        public float[] gray, height, hue, sheen;

        /// <summary>
        /// Each field holds one float per pixel of an n x n tile, in row order.
        /// </summary>
        public FeatherJob(LabSettings s, int n)
        {
            this.s = s; this.N = n;
            gray = new float[n * n];
            height = new float[n * n];
            hue = new float[n * n];
            sheen = new float[n * n];
        }
    }
}
