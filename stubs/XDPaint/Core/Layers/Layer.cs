// Stand-in for XDPaint.Core.Layers.Layer (XDPaint package, not available here): a layer's settings and its RenderTexture; changes are recorded for undo and reported to the controller.
using UnityEngine;
using XDPaint.States;
using XDPaint.Trackers;

namespace XDPaint.Core.Layers
{
    public class Layer : ILayer
    {
        private readonly LayersController controller;
        private string name;
        private bool enabled = true;
        private float opacity = 1f;
        private BlendingMode blendingMode = BlendingMode.Normal;

        public RenderTexture RenderTexture { get; private set; }

        public Layer(LayersController controller, string name, int width, int height)
        {
            this.controller = controller;
            this.name = name;
            RenderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture.name = name;
            RenderTexture.Create();
        }

        public string Name
        {
            get { return name; }
            set { SetValue(ref name, value, v => name = v); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { SetValue(ref enabled, value, v => enabled = v); }
        }

        public bool CanBeDisabled
        {
            get { return !enabled || controller == null || controller.CanDisableLayer; }
        }

        public float Opacity
        {
            get { return opacity; }
            set { SetValue(ref opacity, Mathf.Clamp01(value), v => opacity = v); }
        }

        public BlendingMode BlendingMode
        {
            get { return blendingMode; }
            set { SetValue(ref blendingMode, value, v => blendingMode = v); }
        }

        public void SaveState()
        {
            StatesController states = controller != null ? controller.States : null;
            if (states == null || !states.IsEnabled || RenderTexture == null)
            {
                return;
            }
            states.AddTextureState(this, SnapshotTracker.Create(RenderTexture, name + " state"));
        }

        public void SetTexture(Texture texture)
        {
            if (texture == null || RenderTexture == null)
            {
                return;
            }
            if (texture.width == RenderTexture.width && texture.height == RenderTexture.height)
            {
                Graphics.CopyTexture(texture, RenderTexture);
            }
            else
            {
                Graphics.Blit(texture, RenderTexture);
            }
            controller?.NotifyLayerChanged(this);
        }

        public void DoDispose()
        {
            if (RenderTexture != null)
            {
                RenderTexture.Release();
                Object.Destroy(RenderTexture);
                RenderTexture = null;
            }
        }

        private void SetValue<T>(ref T field, T value, System.Action<T> apply)
        {
            if (Equals(field, value))
            {
                return;
            }
            T previous = field;
            field = value;
            StatesController states = controller != null ? controller.States : null;
            states?.AddState(() => Apply(apply, previous), () => Apply(apply, value));
            controller?.NotifyLayerChanged(this);
        }

        private void Apply<T>(System.Action<T> apply, T value)
        {
            apply(value);
            controller?.NotifyLayerChanged(this);
        }
    }
}
