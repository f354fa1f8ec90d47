using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// One moment of the fabric's pose: the settings it depends on, copied so that a pose run is
    /// consistent, plus the time and whether to lay the cloth out flat. Made by FabricPose.MakeContext.
    /// </summary>
    public class FabricPoseContext
    {
        public FabricScene scene;
        public FabricKind kind;
        public bool flat;
        public float time;
        /// <summary>Cloth size in metres.</summary>
        public float W, H;
        public float wind, wrinkles, curl, stiffness, weight, fullness;
        public float pleatWidth;
        public float open;
        public int panels;
        public int seed;
        /// <summary>The floor corner that curls (0..3), and the wrinkle ridges (point, direction) picked from the seed.</summary>
        public int curlCorner;
        public Vector2[] ridgePoints;
        public Vector2[] ridgeDirs;
    }
}
