// Stand-in for TriLibExporter.Objects.Camera (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity camera.</summary>
    public class Camera : ObjectBase
    {
        public Color BackgroundColor;
        public Rect PixelRect;
        public float AspectRatio;
        public float FieldOfView;
        public float FocalLength;
        public float NearPlane;
        public float FarPlane;

        public Camera(AssetWriterContext assetWriterContext, UnityEngine.Camera camera) : base(assetWriterContext, camera.name)
        {
            BackgroundColor = camera.backgroundColor;
            PixelRect = camera.pixelRect;
            AspectRatio = camera.aspect;
            FieldOfView = camera.fieldOfView;
            FocalLength = camera.focalLength;
            NearPlane = camera.nearClipPlane;
            FarPlane = camera.farClipPlane;
        }
    }
}
