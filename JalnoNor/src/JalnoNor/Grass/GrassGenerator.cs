using UnityEngine;
using UnityEngine.Rendering.Universal;
using JalnoNor;

namespace JalnoNor.Grass
{
    /// <summary>Which engine's grass system the card is being made for - Unity,
    /// Unreal, Godot, or all three.</summary>
    public enum GrassEngine { Unity, Unreal, Godot, All }

    /// <summary>Which model the grass card bakes - crossed quads, a blade fan,
    /// or a scattered field of clumps.</summary>
    public enum GrassStyle { CrossedQuads, BladeFan, Field }

    /// <summary>
    /// Default numbers for a grass card.
    /// </summary>
    public static class GrassCardMap {
        /// <summary>
        /// The default style is Field, so DefaultPlaneCount and DefaultBladeCount only take effect
        /// once another style is picked.
        /// </summary>
        public const GrassStyle DefaultStyle = GrassStyle.Field;
        /// <summary>
        /// Plane count is for CrossedQuads and blade count is for BladeFan.
        /// </summary>
        public const int DefaultPlaneCount = 3, DefaultBladeCount = 7;
        public const float DefaultWidth = 1f, DefaultHeight = 1f;
        public const float DefaultLean = 8f, DefaultBend = 0.1f;
        /// <summary>
        /// A field holds between 225 and 300 clumps, and each clump has 5 to 10 planes.
        /// </summary>
        public const int DefaultClumpCountMin = 225, DefaultClumpCountMax = 300;
        public const int DefaultPlanesPerClumpMin = 5, DefaultPlanesPerClumpMax = 10;
        /// <summary>
        /// Field radius 9 and clump radius 0.25 give a field about 18 units across, made of clumps
        /// about 0.5 across.
        /// </summary>
        public const float DefaultFieldRadius = 9f, DefaultClumpRadius = 0.25f;
        /// <summary>
        /// Each blade's width and height are taken between these minimum and maximum values.
        /// </summary>
        public const float DefaultBladeMinWidth = .15f, DefaultBladeMaxWidth = .5f;
        public const float DefaultBladeMinHeight = .4f, DefaultBladeMaxHeight = 1.2f;

        /// <summary>
        /// Size and placement of the master card plane.
        /// </summary>
        public const float DefaultMasterWidth = 5f, DefaultMasterHeight = 4f;
        public const float DefaultMasterBaseY = 4.5f, DefaultMasterZ = 0f;
        /// <summary>
        /// Texture size of the card in pixels, 512 by 512.
        /// </summary>
        public const int DefaultResolution = 512;
        public const string CardName = "Grass Card", GuideLayerName = "Grass Guide";
    }
}
