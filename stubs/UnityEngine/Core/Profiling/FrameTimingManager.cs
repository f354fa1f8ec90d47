// Stand-in for UnityEngine.FrameTiming and FrameTimingManager (Unity engine, not available here): the CPU main-thread times are the
// player loop's own; there is no render thread or GPU, so those read zero.
namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        static FrameTiming captured;
        static bool hasCapture;

        public static void CaptureFrameTimings()
        {
            if (Time.frameCount == 0)
            {
                return;
            }
            captured = new FrameTiming
            {
                cpuMainThreadFrameTime = ProfilerStats.lastWorkMs
            };
            hasCapture = true;
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (!hasCapture || timings == null || timings.Length == 0 || numFrames == 0)
            {
                return 0;
            }
            timings[0] = captured;
            return 1;
        }
    }
}
