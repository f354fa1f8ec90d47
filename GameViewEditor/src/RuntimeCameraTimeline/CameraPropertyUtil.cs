/*
 * Lists the seven camera channels in a fixed order and maps each to its track group, display name
 * and track colour.
 */
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>Lists, names and track colours of the camera channels.</summary>
    public static class CameraPropertyUtil
    {
        /// <summary>
        /// Order is position X to Z, then rotation X to Z, then FOV; loops over the channels follow
        /// this order.
        /// </summary>
        public static readonly CameraProperty[] All =
        {
            CameraProperty.PosX, CameraProperty.PosY, CameraProperty.PosZ,
            CameraProperty.RotX, CameraProperty.RotY, CameraProperty.RotZ,
            CameraProperty.FOV
        };

        public static readonly CameraProperty[] PositionGroup = { CameraProperty.PosX, CameraProperty.PosY, CameraProperty.PosZ };

        public static readonly CameraProperty[] RotationGroup = { CameraProperty.RotX, CameraProperty.RotY, CameraProperty.RotZ };

        public static TrackGroup GroupOf(CameraProperty p)
        {
            if (p == CameraProperty.FOV) return TrackGroup.Fov;
            // Relies on the position channels having the underlying values 0 to 2; every other
            // channel except FOV is treated as rotation.
            return (int)p < 3 ? TrackGroup.Position : TrackGroup.Rotation;
        }

        public static string ShortName(CameraProperty p)
        {
            switch (p)
            {
                case CameraProperty.PosX: return "Pos X";
                case CameraProperty.PosY: return "Pos Y";
                case CameraProperty.PosZ: return "Pos Z";
                case CameraProperty.RotX: return "Rot X";
                case CameraProperty.RotY: return "Rot Y";
                case CameraProperty.RotZ: return "Rot Z";
                // Any value not matched above falls through to FOV's name, not only FOV itself.
                // TrackColor does the same with FOV's yellow.
                default: return "FOV";
            }
        }

        /// <summary>X red, Y green, Z blue (rotation a little warmer); FOV yellow.</summary>
        public static Color TrackColor(CameraProperty p)
        {
            switch (p)
            {
                case CameraProperty.PosX: return new Color(0.92f, 0.36f, 0.36f);
                case CameraProperty.PosY: return new Color(0.45f, 0.85f, 0.42f);
                case CameraProperty.PosZ: return new Color(0.40f, 0.60f, 0.98f);
                case CameraProperty.RotX: return new Color(0.98f, 0.50f, 0.40f);
                case CameraProperty.RotY: return new Color(0.62f, 0.90f, 0.40f);
                case CameraProperty.RotZ: return new Color(0.50f, 0.55f, 0.98f);
                default: return new Color(0.95f, 0.82f, 0.35f);
            }
        }
    }
}
