// Stand-in for XDPaint.ILayerPrefixCacheOwner (the product's hook interface inside the XDPaint package).
namespace XDPaint
{
    public interface ILayerPrefixCacheOwner
    {
        void ReleasePrefixCache();
    }
}
