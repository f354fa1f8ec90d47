// Stand-in for UnityEngine.Graphics (Unity engine, not available here): no drawing; plain copies move real pixels.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // Without a material a blit is a plain copy, done here; with one it is shader work, which draws nothing.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            Texture.BlitPixels(source, dest);
        }

        // A plain copy that samples source at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            PixelBuffer s = source == null ? null : source.GetPixelBuffer(0);
            PixelBuffer d = dest == null ? null : dest.GetPixelBuffer(0);
            if (s == null || d == null)
            {
                return;
            }
            for (int y = 0; y < d.height; y++)
            {
                float v = (y + 0.5f) / d.height * scale.y + offset.y;
                for (int x = 0; x < d.width; x++)
                {
                    d.Set(x, y, s.Bilinear((x + 0.5f) / d.width * scale.x + offset.x, v, source.wrapModeU, source.wrapModeV));
                }
            }
            dest.MarkUpdated();
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            if (mat != null && source != null)
            {
                // Unity runs the material's shader into dest after binding source as _MainTex;
                // this stub only binds it and sets the target, so dest keeps its old pixels.
                mat.SetTexture("_MainTex", source);
            }
            RenderTexture.active = dest;
        }

        public static void CopyTexture(Texture src, Texture dst) => Texture.CopyPixels(src, 0, dst, 0);

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // Only mip 0 is copied; for any other mip this stub does nothing, whereas Unity copies
            // that mip level.
            if (srcMip == 0 && dstMip == 0)
            {
                Texture.CopyPixels(src, srcElement, dst, dstElement);
            }
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcMip == 0 && dstMip == 0)
            {
                Texture.CopyPixels(src, srcElement, srcX, srcY, srcWidth, srcHeight, dst, dstElement, dstX, dstY);
            }
        }

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex)
        {
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
    }
}
