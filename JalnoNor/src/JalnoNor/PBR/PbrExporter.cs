using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalnoNor.PBR
{
    /// <summary>The PBR channel a painted group maps to.</summary>
    public enum PaintChannel { Albedo, Normal, Metallic, Rough, AO, Height, Emissive, Opacity, None = -1 }

    /// <summary>Which slot a source texture fills in a PBR set; Packed = combined
    /// layout input (ORM / Metallic-Smoothness / HDRP).</summary>
    public enum PbrSetSlot { None, Color, Normal, Metallic, Roughness, AO, Height, Mask, Emissive, Packed }

    /// <summary>How a Packed slot's red/green/blue (and optional alpha) channels map onto
    /// the PBR maps in the set.</summary>
    public enum PbrPackedLayout { None, ORM, MetallicSmoothness, HdrpMask, MetallicRoughness, MRA, RMA }
}
