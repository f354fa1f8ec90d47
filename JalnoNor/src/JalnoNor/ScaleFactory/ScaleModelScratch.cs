// Per-row working arrays for ScaleOnModelGenerator: the scales gathered around one texel.

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Parallel arrays of capacity scales: centre, hash, random tone and speck, size, rotation, tubercle flag,
    /// cell weight and radius, and the per-texel evaluation values (angle, distance, across, key, power distance).
    /// n is how many are in use; lastMacro the macro height of the last evaluation.
    /// </summary>
    public class ScaleModelScratch
    {
        public int n;
        public double lastMacro;
        public readonly double[] cx, cy, cz;
        public readonly uint[] hash;
        public readonly double[] rnd, speck, size, cosr, sinr;
        public readonly bool[] tub;
        public readonly double[] wgt, rad;
        public readonly double[] an, d, bn, bAbs, key, pd;

        public ScaleModelScratch(int capacity)
        {
            cx = new double[capacity]; cy = new double[capacity]; cz = new double[capacity];
            hash = new uint[capacity];
            rnd = new double[capacity]; speck = new double[capacity]; size = new double[capacity];
            cosr = new double[capacity]; sinr = new double[capacity];
            tub = new bool[capacity];
            wgt = new double[capacity]; rad = new double[capacity];
            an = new double[capacity]; d = new double[capacity]; bn = new double[capacity];
            bAbs = new double[capacity]; key = new double[capacity]; pd = new double[capacity];
        }
    }
}
