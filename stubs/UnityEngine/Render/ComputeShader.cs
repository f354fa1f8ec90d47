// Stand-in for UnityEngine.ComputeShader (Unity engine, not available here): parameters are kept; Dispatch computes nothing, as there is no GPU.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();
        readonly MaterialPropertyBlock values = new MaterialPropertyBlock();

        /// <summary>
        /// Any name is accepted and gets the next free index, unlike Unity, which throws when the
        /// shader has no such kernel; HasKernel likewise always answers true here.
        /// </summary>
        public int FindKernel(string name)
        {
            int i = kernels.IndexOf(name);
            if (i < 0)
            {
                kernels.Add(name);
                i = kernels.Count - 1;
            }
            return i;
        }

        public bool HasKernel(string name) => true;

        public void SetInt(string name, int val) => values.SetInt(name, val);
        public void SetTexture(int kernelIndex, string name, Texture texture) => values.SetTexture(name, texture);
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values.SetBuffer(name, buffer);

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }
}
