// Stand-in for PaintCore.CwBlendMode (Paint in 3D package, not available here).
using System;
using UnityEngine;

namespace PaintCore
{
    [Serializable]
    public struct CwBlendMode
    {
        private const int ALPHA_BLEND = 0;
        private const int MAXIMUM = 7;

        public int Index;
        public Vector4 Channels;

        public static CwBlendMode AlphaBlend(Vector4 channels) => new CwBlendMode { Index = ALPHA_BLEND, Channels = channels };

        public static CwBlendMode Max(Vector4 channels) => new CwBlendMode { Index = MAXIMUM, Channels = channels };
    }
}
