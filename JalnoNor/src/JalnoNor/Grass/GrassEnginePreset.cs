namespace JalnoNor.Grass
{
    /// <summary>
    /// Per-engine settings of the grass card export, in GrassEngine order: the alpha-test cutoff
    /// the engine's foliage shaders use, and whether card meshes are written by default.
    /// </summary>
    public static class GrassEnginePreset
    {
        public static readonly string[] Names = { "Unity", "Unreal", "Godot", "All engines" };

        public static float AlphaCutoff(GrassEngine engine)
        {
            switch (engine)
            {
                case GrassEngine.Unreal: return 0.3333f;
                default: return 0.5f;
            }
        }

        /// <summary>Unreal and Godot foliage tools take meshes; Unity's terrain grass takes a texture.</summary>
        public static bool WantsCardMeshes(GrassEngine engine)
        {
            return engine != GrassEngine.Unity;
        }
    }
}
