// Stand-in for UnityEngine.Rendering.RenderTargetIdentifier and BuiltinRenderTextureType (Unity engine, not available here).
namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        internal readonly Texture texture;
        internal readonly BuiltinRenderTextureType type;
        internal readonly int nameID;

        public RenderTargetIdentifier(Texture tex)
        {
            texture = tex;
            // Unity marks a texture target as RenderTexture or BindableTexture; this stub leaves
            // the type as None, so only the texture field identifies it.
            type = BuiltinRenderTextureType.None;
            nameID = -1;
        }

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            texture = null;
            this.type = type;
            nameID = -1;
        }

        public RenderTargetIdentifier(int nameID)
        {
            texture = null;
            type = BuiltinRenderTextureType.PropertyName;
            this.nameID = nameID;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(Shader.PropertyToID(name));
    }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4,
        BufferPtr = -3,
        RenderTexture = -2,
        BindableTexture = -1,
        None = 0,
        CurrentActive = 1,
        CameraTarget = 2,
        Depth = 3,
        DepthNormals = 4
    }
}
