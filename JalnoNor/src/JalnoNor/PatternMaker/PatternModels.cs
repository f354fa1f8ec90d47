using UnityEngine;

namespace JalnoNor.PatternMaker
{
    /// <summary>How a Pattern Maker layer combines with the layers beneath it.</summary>
    public enum PatternBlendMode
    {
        /// <summary>
        /// Normal is the default blend mode for a pattern layer.
        /// </summary>
        Normal,
        Multiply,
        Screen,
        Overlay,
        Add,
        Subtract,
        Difference,
        Darken,
        Lighten
    }

    /// <summary>How a pattern's source becomes a tile.</summary>
    public enum PatternMethod { OffsetHeal, MirrorTile, PatchSynth, Procedural }

    /// <summary>Which mathematic pattern the Procedural method writes.</summary>
    public enum ProceduralType { Noise, Cells, Stripes, Dots, Checker }

    /// <summary>
    /// Which axes of a tile the seam is healed across.
    /// </summary>
    public enum SeamAxis { Both, X, Y }

    /// <summary>
    /// Which axes a tile is mirrored across.
    /// </summary>
    public enum MirrorAxes { Both, X, Y }
}
