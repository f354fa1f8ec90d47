// Stand-in for UnityEngine.Rendering.Denoising (Unity Denoising package, not available here): no denoiser back end exists, so Init reports failure.
using Unity.Collections;

namespace UnityEngine.Rendering.Denoising
{
    public enum DenoiserType
    {
        None,
        MacOS,
        Optix,
        OpenImageDenoise,
        Radeon
    }

    public class DenoiserBase
    {
        public enum State
        {
            Success,
            Failure,
            Cancelled,
            Executing
        }

        public enum FilterHint
        {
            Default
        }
    }

    public class Denoiser : DenoiserBase
    {
        public State Init(DenoiserType type, int width, int height, int tileX = 0, int tileY = 0, FilterHint hint = FilterHint.Default)
        {
            return State.Failure;
        }

        /// <summary>
        /// Requests and results fail here just as Init does, so no denoised pixels are ever
        /// produced, unlike the package, which returns them from a working back end.
        /// </summary>
        public State DenoiseRequest(string imageName, NativeArray<Vector4> data) => State.Failure;

        public State GetResults(NativeArray<Vector4> dst) => State.Failure;

        public void DisposeDenoiser()
        {
        }
    }
}
