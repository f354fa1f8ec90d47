// Stand-in for XDPaint.Core.Layers.LayersMergeController (XDPaint package, not available here): blends one layer onto another; blending is GPU work and draws nothing.
using UnityEngine;

namespace XDPaint.Core.Layers
{
    public class LayersMergeController
    {
        public void MergeLayer(ILayer layer, RenderTexture destination)
        {
            if (layer != null && layer.RenderTexture != null && destination != null)
            {
                Graphics.Blit(layer.RenderTexture, destination);
            }
        }
    }
}
