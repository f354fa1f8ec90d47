// Stand-in for UnityEngine.Rendering.CommandBuffer (Unity engine, not available here): records commands and runs them on execution; draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer : IDisposable
    {
        readonly List<Action> commands = new List<Action>();

        public string name { get; set; }

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();

        internal void Execute()
        {
            foreach (Action a in commands)
            {
                a();
            }
        }

        /// <summary>
        /// A target given by property id always resolves to null, so SetRenderTarget makes the
        /// screen active; Unity resolves the id to the texture bound under it.
        /// </summary>
        static RenderTexture Target(RenderTargetIdentifier rt)
        {
            if (rt.texture != null)
            {
                return rt.texture as RenderTexture;
            }
            return rt.type == BuiltinRenderTextureType.CurrentActive ? RenderTexture.active : null;
        }

        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add(() => RenderTexture.active = Target(rt));

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            commands.Add(() => GL.Clear(clearDepth, clearColor, backgroundColor, depth));
        }

        public void Blit(Texture source, RenderTargetIdentifier dest) => commands.Add(() => Graphics.Blit(source, Target(dest)));

        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass = -1)
        {
            commands.Add(() => Graphics.Blit(source, Target(dest), mat, pass));
        }

        /// <summary>
        /// The body is empty, so nothing is recorded and executing the buffer draws nothing; Unity
        /// queues a mesh draw here.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
        }

        public void SetGlobalFloat(string name, float value) => commands.Add(() => Shader.SetGlobalFloat(name, value));
        public void SetGlobalFloat(int nameID, float value) => commands.Add(() => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalVector(string name, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(name, value));
        public void SetGlobalVector(int nameID, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => commands.Add(() => Shader.SetGlobalMatrix(nameID, value));
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add(() => Shader.SetGlobalTexture(nameID, value.texture));
    }
}
