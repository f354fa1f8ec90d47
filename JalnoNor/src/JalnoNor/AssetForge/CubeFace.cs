using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>Which face of a cube an exported file is.</summary>
    public enum CubeFace { Up, Down, Front, Back, Left, Right }
}
