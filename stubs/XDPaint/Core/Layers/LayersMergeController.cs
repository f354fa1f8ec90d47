// Stand-in for XDPaint.Core.Layers.LayersMergeController (XDPaint package, not available here): blends a layer onto a target with the blend shader; shader work draws nothing.
using UnityEngine;

namespace XDPaint.Core.Layers
{
    public class LayersMergeController
    {
        private Material blendMaterial;

        public void Blend(Texture source, RenderTexture destination, BlendingMode mode, float opacity)
        {
            if (source == null || destination == null)
            {
                return;
            }
            if (blendMaterial == null)
            {
                blendMaterial = new Material(Shader.Find("XD Paint/Layer Blend"));
            }
            blendMaterial.SetFloat("_Opacity", opacity);
            blendMaterial.SetInt("_BlendMode", (int)mode);
            Graphics.Blit(source, destination, blendMaterial);
        }

        public void MergeLayer(ILayer layer, RenderTexture destination)
        {
            if (layer != null)
            {
                Blend(layer.RenderTexture, destination, layer.BlendingMode, layer.Opacity);
            }
        }

        public void DoDispose()
        {
            if (blendMaterial != null)
            {
                Object.Destroy(blendMaterial);
                blendMaterial = null;
            }
        }
    }
}
