/*
 * Holds every setting of one export choice, plus static helpers that map a mesh format to its
 * extension and label, say whether it can embed textures or weld points, and map a file extension
 * back to a format. Clone copies all seventeen fields, so ExportPlanLink can keep a plan that
 * later edits by the caller do not reach. WritesAnything is the test that a plan would produce at
 * least one file.
 */
namespace JalnoNor.Export
{
    /// <summary>
    /// What the artist chose to write, held so a re-export of the same model can
    /// skip the dialog.
    /// </summary>
    /// <remarks>
    /// The plan holds settings only, no textures. merge means all parts go into
    /// one material.
    /// </remarks>
    public class ExportPlan
    {
        /// <summary>
        /// None means no mesh file; texture-only plans keep this value.
        /// </summary>
        public MeshExportFormat meshFormat = MeshExportFormat.None;
        public bool includeSceneRig;
        public bool useOriginalScale = true;
        public bool useOriginalOrientation = true;
        public bool embedTextures = true;
        public bool blendFromOriginal = true;
        public bool weldPoints = true;

        public bool exportTextures = true;
        public bool pbrSet = false;
        /// <summary>
        /// Its extension comes from TextureFileFormats.Extension when texture names are planned.
        /// </summary>
        public TextureFileFormat format;
        public bool merge = true;
        public bool allSubmeshes = true;
        public bool sharedTexture = false;
        public NamingConvention naming;

        /// <summary>
        /// An empty folder makes ExportPlanLink.HasPlan false, so such a plan is never offered for
        /// a re-export.
        /// </summary>
        public string folder = "";
        /// <summary>
        /// An empty stem falls back to the model name when file names are planned.
        /// </summary>
        public string stem = "";
        /// <summary>
        /// Arm and RestoreFromProject both force this to true on their copy.
        /// </summary>
        public bool keepLink = true;

        public ExportPlan Clone()
        {
            // Strings are immutable, so changing folder or stem on the copy leaves the source
            // untouched.
            return new ExportPlan
            {
                meshFormat = meshFormat,
                includeSceneRig = includeSceneRig,
                useOriginalScale = useOriginalScale,
                useOriginalOrientation = useOriginalOrientation,
                embedTextures = embedTextures,
                blendFromOriginal = blendFromOriginal,
                weldPoints = weldPoints,
                exportTextures = exportTextures,
                pbrSet = pbrSet,
                format = format,
                merge = merge,
                allSubmeshes = allSubmeshes,
                sharedTexture = sharedTexture,
                naming = naming,
                folder = folder,
                stem = stem,
                keepLink = keepLink
            };
        }

        /// <summary>
        /// The defaults give true, because exportTextures starts on even though meshFormat is None.
        /// </summary>
        public bool WritesAnything()
        {
            return (int)meshFormat != (int)MeshExportFormat.None || exportTextures;
        }

        /// <summary>
        /// Returns the extension without a leading dot; None and unknown values give "".
        /// </summary>
        public static string MeshExtension(MeshExportFormat f)
        {
            switch (f)
            {
                case MeshExportFormat.Fbx: return "fbx";
                case MeshExportFormat.Glb: return "glb";
                case MeshExportFormat.Obj: return "obj";
                case MeshExportFormat.Stl: return "stl";
                case MeshExportFormat.Lwo: return "lwo";
                case MeshExportFormat.Blend: return "blend";
                default: return "";
            }
        }

        /// <summary>
        /// Only FBX, GLB and BLEND answer true.
        /// </summary>
        public static bool CanEmbedTextures(MeshExportFormat f)
        {
            return f == MeshExportFormat.Fbx || f == MeshExportFormat.Glb || f == MeshExportFormat.Blend;
        }

        /// <summary>
        /// Only OBJ and LWO answer true.
        /// </summary>
        public static bool CanWeldPoints(MeshExportFormat f)
        {
            return f == MeshExportFormat.Obj || f == MeshExportFormat.Lwo;
        }

        public static string MeshLabel(MeshExportFormat f)
        {
            switch (f)
            {
                case MeshExportFormat.Fbx: return "FBX";
                case MeshExportFormat.Glb: return "GLB";
                case MeshExportFormat.Obj: return "OBJ";
                case MeshExportFormat.Stl: return "STL";
                case MeshExportFormat.Lwo: return "LWO";
                case MeshExportFormat.Blend: return "BLEND";
                default: return "None";
            }
        }

        public static MeshExportFormat FromExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return MeshExportFormat.None;
            // Surrounding spaces and leading dots are removed and case is ignored, so " .GLTF"
            // becomes "gltf" and maps to Glb. Any extension not listed maps to None.
            switch (ext.Trim().TrimStart('.').ToLowerInvariant())
            {
                case "fbx": return MeshExportFormat.Fbx;
                case "glb":
                case "gltf": return MeshExportFormat.Glb;
                case "obj": return MeshExportFormat.Obj;
                case "stl": return MeshExportFormat.Stl;
                default: return MeshExportFormat.None;
            }
        }
    }
}
