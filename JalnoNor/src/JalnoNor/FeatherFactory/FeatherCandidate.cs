namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// One feather's contribution to a pixel.
    /// </summary>
    public class FeatherCandidate
    {
        /// <summary>
        /// A very low starting priority lets any real feather replace the empty candidate, and a
        /// very large outside distance counts as far past every outline.
        /// </summary>
        public double prio = -1e9, alpha;
        public double u, v;           // position in the feather's frame
        public double w = 1, wEff = 1;
        public double bs, bf;         // barb cycle along the shaft, distance across it
        public int bi, i;             // barb id, lattice point
        public double Wf = 1, Lf = 1; // the feather's width and length factors
        public double outside = 1e9;  // distance past the outline

        /// <summary>
        /// Copies every field except outside.
        /// </summary>
        public void CopyFrom(FeatherCandidate o)
        {
            prio = o.prio; alpha = o.alpha; u = o.u; v = o.v; w = o.w; wEff = o.wEff;
            bs = o.bs; bf = o.bf; bi = o.bi; i = o.i; Wf = o.Wf; Lf = o.Lf;
        }
    }
}
