// Stand-in for PaintIn3D.CwPaintDecal (Paint in 3D package, not available here): keeps the decal settings and queues a dab on its target texture for each hit point.
using PaintCore;
using UnityEngine;

namespace PaintIn3D
{
    public class CwPaintDecal : MonoBehaviour
    {
        public Texture Texture { get; set; }
        public Texture Shape { get; set; }
        public CwChannel ShapeChannel { get; set; } = CwChannel.Alpha;
        public Color Color { get; set; } = Color.white;
        public float Opacity { get; set; } = 1f;
        public float Radius { get; set; } = 0.1f;
        public float Hardness { get; set; } = 1f;
        public float Wrapping { get; set; } = 1f;
        public float NormalFront { get; set; } = 1f;
        public float NormalBack { get; set; }
        public float NormalFade { get; set; } = 0.5f;
        public float Angle { get; set; }
        public Vector3 Scale { get; set; } = Vector3.one;
        public Texture TileTexture { get; set; }
        public CwBlendMode BlendMode { get; set; } = CwBlendMode.AlphaBlend(Vector4.one);
        public LayerMask Layers { get; set; } = -1;
        public CwPaintableMesh TargetModel { get; set; }
        public CwPaintableTexture TargetTexture { get; set; }
        public bool FindMask { get; set; }
        public bool FindDepthMask { get; set; }

        public void HandleHitPoint(bool preview, int priority, float pressure, int seed, Vector3 position, Quaternion rotation)
        {
            CwPaintableTexture target = TargetTexture;
            if (target == null || !target.Activated)
            {
                return;
            }
            target.AddCommand(new CwCommandDecal
            {
                Preview = preview,
                Priority = priority,
                Pressure = pressure,
                Seed = seed,
                Position = position,
                Rotation = rotation,
                Scale = Scale,
                Radius = Radius,
                Angle = Angle,
                Color = Color,
                Opacity = Opacity,
                Hardness = Hardness,
                Wrapping = Wrapping,
                Texture = Texture,
                Shape = Shape,
                ShapeChannel = ShapeChannel,
                TileTexture = TileTexture,
                BlendMode = BlendMode,
                NormalFront = NormalFront,
                NormalBack = NormalBack,
                NormalFade = NormalFade
            });
        }
    }
}
