// Stand-in for PaintCore.CwCommandDecal (Paint in 3D package, not available here): one decal dab as queued on a paintable texture.
using UnityEngine;

namespace PaintCore
{
    public class CwCommandDecal
    {
        public static bool ObliqueActive;
        public static Vector3 ObliqueViewForward;

        public bool Preview;
        public int Priority;
        public float Pressure;
        public int Seed;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public float Radius;
        public float Angle;
        public Color Color;
        public float Opacity;
        public float Hardness;
        public float Wrapping;
        public Texture Texture;
        public Texture Shape;
        public CwChannel ShapeChannel;
        public Texture TileTexture;
        public CwBlendMode BlendMode;
        public float NormalFront;
        public float NormalBack;
        public float NormalFade;
    }
}
