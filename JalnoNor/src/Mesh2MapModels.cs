using UnityEngine;
using XDPaint;

/// <summary>
/// How an image brush takes its colour and alpha from the source image.
/// </summary>
public enum ImageBrushMode { Auto, Color, AlphaFromLuminance }

/// <summary>
/// Kinds of item a library entry can hold.
/// </summary>
public enum LibraryItemKind { Texture, Reference, Brush, Color, RealPaint, Object, Material }


/// <summary>One painted target (or one submesh) to bake maps for.</summary>
public struct MeshMapBakeTarget {
    /// <summary>
    /// Paint manager that owns the target being baked.
    /// </summary>
    public PaintManager pm;
    public int positional;
    public Mesh mesh;
    public Transform transform;
    /// <summary>
    /// Submesh index within mesh, so one mesh can give several bake targets.
    /// </summary>
    public int submesh;
    /// <summary>
    /// Resolution of the layer the maps are baked at.
    /// </summary>
    public int layerResolution;
}

/// <summary>
/// Which tapered shape a pen line draws itself with.
/// </summary>
public enum MeshPenLineShape {
    Round,
    Strap,
}

/// <summary>
/// Which measure of a model is fitted to the target size: its height or its largest side.
/// </summary>
public enum ModelFitMode { Height, LargestDimension }

/// <summary>Which way a stamp (brush, splatter, sticker...) faces.</summary>
public enum OrientationMode { Screen, Normal }

/// <summary>
/// Problems a paint check can report on a mesh.
/// </summary>
public enum PaintIssueKind {
    NonManifold,
    FlippedNormal,
    UvOverlap,
    UvUnmapped,
    Geometry,
    Hidden,
    Unlit,
    Unpainted,
    HiddenPartial,
    NormalBroken,
    NormalInverted,
}

/// <summary>
/// Which engine's PBR map layout is used.
/// </summary>
public enum PbrMapLayout { Unity, Gltf }

/// <summary>
/// Result of checking one PBR map: it matches, deviates, differs in structure, or cannot be judged.
/// </summary>
public enum PbrOneVerdict { Match, Deviates, Structural, Unknown }

/// <summary>
/// How a project is stored on disk; Unknown when the form cannot be told.
/// </summary>
public enum ProjectFormat { Unknown, Folder, Zip }

/// <summary>
/// Which background colour, if any, is keyed out of a reference image.
/// </summary>
public enum ReferenceKeyMode { Off, White, Black }

/// <summary>
/// Badge shown on a starter model; None shows no badge.
/// </summary>
public enum StarterBadgeKind {
    None,
    Polytoria,
    RobloxR6,
    RobloxR15,
    DynamicHead,
    Skybox,
    Panorama,
    PhotoMesh,
    LightMesh,
    Terrain,
    Leaf,
    Crater,
    Planet,
    Ornament,
    Roller,
}

/// <summary>
/// One terrain vertex; tangent is a Vector4 so it can carry a handedness sign in w.
/// </summary>
public struct TerrainBuilderVertex {
    public Vector3 position;
    public Vector3 normal;
    public Vector4 tangent;
}

/// <summary>
/// File formats a texture can be saved as.
/// </summary>
public enum TextureFileFormat { Png, Tga, Exr }

/// <summary>How a procedural pattern is laid across the surface.</summary>
public enum TexturizeProjection {
    /// <summary>Across the UV sheet - exactly what a flat image does.</summary>
    Uv,

    /// <summary>Three world axes blended by the surface normal; no UVs needed.</summary>
    Triplanar,

    /// <summary>Six directions, the harder of the two per pixel - sharper steps,
    /// the classic "voxel" look.</summary>
    Box,

    /// <summary>Around and over the bounding box, like a label on a can.</summary>
    Cylinder,

    /// <summary>From the bounding-box centre out to a shell.</summary>
    Sphere,

    /// <summary>Straight down the world up axis.</summary>
    PlanarTop,

    /// <summary>Straight along the world forward axis.</summary>
    PlanarFront,

    /// <summary>Straight along the world right axis.</summary>
    PlanarSide
}

/// <summary>
/// What one row of the unified library resolves to once clicked.
/// </summary>
public enum UnifiedLibraryKind {
    PbrMaterial,
    Gradient,
    Texture,
    Stamp,
    Brush,
    Reference,
    Factory,
    RealPaint,
    Decal,
    Megascans,
    Sketchfab,
    Local
}
