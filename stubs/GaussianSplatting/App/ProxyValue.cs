// Part of the Gaussian-splat package stand-in (in the application, as it derives from its Variant): a JSON string, number or true/false, read through Variant's conversions from its text.
namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public sealed class ProxyValue : Variant
    {
        readonly string text;

        public ProxyValue(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
