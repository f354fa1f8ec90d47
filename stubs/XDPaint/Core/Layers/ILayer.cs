// Stand-in for XDPaint.Core.Layers.ILayer (XDPaint package, not available here).
using UnityEngine;

namespace XDPaint.Core.Layers
{
    public interface ILayer
    {
        string Name { get; set; }
        bool Enabled { get; set; }
        bool CanBeDisabled { get; }
        float Opacity { get; set; }
        BlendingMode BlendingMode { get; set; }
        RenderTexture RenderTexture { get; }
        void SaveState();
    }
}
