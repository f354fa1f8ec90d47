using TriLibCore.Mappers;

namespace JalnoNor.Export
{
    public enum MeshExportFormat
    {
        /// <summary>
        /// None is the default value and means no mesh is written.
        /// </summary>
        None,
        Fbx,
        Glb,
        Obj,
        Stl,
        Lwo,
        /// <summary>
        /// Blend output runs through Blender, using the GLB-to-blend script.
        /// </summary>
        Blend
    }

    /// <summary>Which engine's map-filename and packing conventions an export follows.</summary>
    public enum NamingConvention
    {
        /// <summary>
        /// Generic is the default value when no engine convention is chosen.
        /// </summary>
        Generic,
        UnityURP,
        UnityHDRP,
        Unreal,
        Godot,
        GltfBlender,
        Roblox,
        Substance
    }
}
