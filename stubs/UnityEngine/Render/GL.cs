// Stand-in for UnityEngine.GL (Unity engine, not available here): immediate-mode drawing draws nothing; matrices and flags are kept, Clear fills the active render texture.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        static Matrix4x4 projection = Matrix4x4.identity;
        static readonly Stack<Matrix4x4[]> stack = new Stack<Matrix4x4[]>();

        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static void PushMatrix() => stack.Push(new[] { modelview, projection });

        public static void PopMatrix()
        {
            if (stack.Count > 0)
            {
                Matrix4x4[] m = stack.Pop();
                modelview = m[0];
                projection = m[1];
            }
        }

        public static void LoadOrtho()
        {
            modelview = Matrix4x4.identity;
            projection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 100f);
        }

        public static void LoadProjectionMatrix(Matrix4x4 mat) => projection = mat;

        // The matrix as the graphics API wants it; this stand-in follows the OpenGL conventions, which need no change.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null)
            {
                RenderTexture.active.FillPixels(backgroundColor);
            }
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void MultiTexCoord3(int unit, float x, float y, float z)
        {
        }

        public static void Color(Color c)
        {
        }
    }
}
