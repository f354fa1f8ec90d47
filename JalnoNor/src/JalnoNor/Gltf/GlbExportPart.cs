using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// One submesh to write into a GLB: its mesh, the matrix that carries it into the export root's
    /// space, and the textures it brings with it. positional is the paint slot the PBR maps come
    /// from; a part with none (-1) is written with its own texture.
    /// </summary>
    public class GlbExportPart
    {
        public string name = "Part";
        public Mesh mesh;
        public int submeshIndex;
        public Matrix4x4 toRootLocal = Matrix4x4.identity;
        public Texture2D texture;
        public Texture2D normalTexture;
        public int positional = -1;
        /// <summary>Roughness for a part written with its own texture; negative means the default.</summary>
        public float roughnessFactor = -1f;

        public static GlbExportPart FromSubmesh(string name, Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, Texture2D texture)
        {
            return new GlbExportPart
            {
                name = string.IsNullOrEmpty(name) ? "Part" : name,
                mesh = mesh,
                submeshIndex = submeshIndex,
                toRootLocal = toRootLocal,
                texture = texture,
            };
        }
    }
}
