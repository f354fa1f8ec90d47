using UnityEngine;

namespace JalnoNor.AssetForge
{

    /// <summary>Which engine's material format the PBR exporter writes alongside
    /// the textures.</summary>
    public enum TargetEngine
    {
        /// <summary>
        /// The material format written is chosen per engine.
        /// </summary>
        Roblox,
        Unity,
        Unreal,
        Polytoria
    }

    /// <summary>Which edge of a cube face.</summary>
    public enum CubeEdgeSide { Bottom, Top, Left, Right }
}
