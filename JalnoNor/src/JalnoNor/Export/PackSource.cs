using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>Where a packed channel comes from - it either owns the channel or is a gap.</summary>
    public enum PackSource
    {
        /// <summary>
        /// Zero and One fill a gap with a constant; the other values take an existing map.
        /// </summary>
        Zero, One,
        Metallic, Roughness, Smoothness, AO, Height
    }
}
