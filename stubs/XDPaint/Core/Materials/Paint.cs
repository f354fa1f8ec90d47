// Stand-in for XDPaint.Core.Materials.Paint (XDPaint package, not available here): the paint material a PaintManager shows its result with.
using UnityEngine;

namespace XDPaint.Core.Materials
{
    public class Paint
    {
        public Material SourceMaterial;
        public string ShaderTextureName = "_MainTex";
        public Material Material { get; private set; }
        public Texture SourceTexture { get; private set; }

        public string Name
        {
            get { return SourceMaterial != null ? SourceMaterial.name : string.Empty; }
        }

        public void Init()
        {
            SourceTexture = SourceMaterial != null && SourceMaterial.HasProperty(ShaderTextureName)
                ? SourceMaterial.GetTexture(ShaderTextureName)
                : null;
            Material = SourceMaterial != null ? new Material(SourceMaterial) : null;
        }

        public void SetResultTexture(Texture texture)
        {
            if (Material != null)
            {
                Material.SetTexture(ShaderTextureName, texture);
            }
        }

        public void DoDispose()
        {
            if (Material != null)
            {
                UnityEngine.Object.Destroy(Material);
                Material = null;
            }
        }
    }
}
