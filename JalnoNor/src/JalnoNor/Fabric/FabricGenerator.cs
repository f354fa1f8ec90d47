using UnityEngine;
using UnityEngine.Rendering.Universal;
using JalnoNor;

namespace JalnoNor.Fabric
{
    /// <summary>The kind of fabric piece being built.</summary>
    public enum FabricKind
    {
        /// <summary>
        /// Shape of fabric piece being built.
        /// </summary>
        Rug,
        RoundRug,
        Flag,
        Curtain
    }

    /// <summary>Which setting the fabric is built for.</summary>
    public enum FabricScene
    {
        /// <summary>
        /// Setting the piece is built for: flying, on a floor, or at a window.
        /// </summary>
        Flying,
        Floor,
        Window
    }

    /// <summary>Which weave the fabric uses.</summary>
    public enum FabricWeaveType { Plain, Twill, Satin, Pile }
}
