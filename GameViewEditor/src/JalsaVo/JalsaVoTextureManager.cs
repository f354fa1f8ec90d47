using UnityEngine;

namespace JalsaVo
{
    /// <summary>
    /// Creates and frees the realtime view's render targets.
    /// </summary>
    public static class JalsaVoTextureManager
    {
        /// <summary>A created render texture that survives scene changes and is not saved.</summary>
        public static RenderTexture CreatePersistent(int width, int height, int depthBits, RenderTextureFormat format,
            RenderTextureReadWrite readWrite, string name)
        {
            var rt = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), depthBits, format, readWrite);
            rt.name = name;
            rt.hideFlags = HideFlags.DontSave;
            rt.Create();
            return rt;
        }

        /// <summary>Releases and destroys the texture, leaving the reference null.</summary>
        public static void SafeRelease(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            if (Application.isPlaying) Object.Destroy(rt);
            else Object.DestroyImmediate(rt);
            rt = null;
        }
    }
}
