// Stand-in for XDPaint.Core.Materials.Brush (XDPaint package, not available here): keeps the brush's settings and texture; drawing the brush stamp is GPU work and draws nothing.
using System;
using UnityEngine;

namespace XDPaint.Core.Materials
{
    public class Brush
    {
        private float size = 0.1f;
        private float hardness = 0.9f;

        public event Action<Color> OnColorChanged;

        public Color Color { get; private set; } = Color.white;
        public Texture SourceTexture { get; private set; }
        public RenderTexture RenderTexture { get; private set; }

        public float Size
        {
            get { return size; }
            set { size = Mathf.Max(0f, value); }
        }

        public float Hardness
        {
            get { return hardness; }
            set { hardness = Mathf.Clamp01(value); }
        }

        public void SetColor(Color color, bool render = true, bool sendToEvent = true)
        {
            Color = color;
            if (render)
            {
                RenderBrush();
            }
            if (sendToEvent && OnColorChanged != null)
            {
                OnColorChanged(color);
            }
        }

        public void SetTexture(Texture texture, bool render = true, bool isCreateTexture = true, bool canUpdateRenderTexture = true)
        {
            SourceTexture = texture;
            if (texture != null && isCreateTexture && canUpdateRenderTexture)
            {
                if (RenderTexture == null || RenderTexture.width != texture.width || RenderTexture.height != texture.height)
                {
                    ReleaseRenderTexture();
                    RenderTexture = new RenderTexture(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                    RenderTexture.Create();
                }
            }
            if (render)
            {
                RenderBrush();
            }
        }

        private void RenderBrush()
        {
            if (RenderTexture != null && SourceTexture != null)
            {
                Graphics.Blit(SourceTexture, RenderTexture);
            }
        }

        public void DoDispose()
        {
            ReleaseRenderTexture();
        }

        private void ReleaseRenderTexture()
        {
            if (RenderTexture != null)
            {
                RenderTexture.Release();
                UnityEngine.Object.Destroy(RenderTexture);
                RenderTexture = null;
            }
        }
    }
}
