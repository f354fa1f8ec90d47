// Stand-in for PaintCore.CwCommon (Paint in 3D package, not available here): render textures taken from and handed back to Unity's temporary pool.
using UnityEngine;

namespace PaintCore
{
    public static class CwCommon
    {
        public static RenderTexture GetRenderTexture(RenderTextureDescriptor desc, bool sRGB)
        {
            desc.sRGB = sRGB;
            return RenderTexture.GetTemporary(desc);
        }

        public static RenderTexture ReleaseRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture != null)
            {
                RenderTexture.ReleaseTemporary(renderTexture);
            }
            return null;
        }
    }
}
