/*
 * Plain data holder: five double fields and two int fields, no methods.
 */
namespace JalnoNor.RustFactory
{
    public class RustCell
    {
        public double f1;
        public double f2;
        public double id;
        public double ox;
        public double oy;
        public int cx;
        public int cy;
    }
}
