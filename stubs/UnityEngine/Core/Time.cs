// Stand-in for UnityEngine.Time (Unity engine, not available here): advanced by PlayerLoopHost once a frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameReal = -1;
        static float levelLoadTime;

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float timeScale { get; set; } = 1f;

        const float MaximumDeltaTime = 0.3333333f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return clock.Elapsed.TotalSeconds; }
        }

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The first frame counts as 0.02 seconds, and the cap that Unity exposes as the
            // settable maximumDeltaTime is fixed here at about a third of a second.
            float real = lastFrameReal < 0 ? 0.02f : (float)(now - lastFrameReal);
            lastFrameReal = now;
            unscaledDeltaTime = real;
            unscaledTime += real;
            float scaled = System.Math.Min(real, MaximumDeltaTime) * timeScale;
            deltaTime = scaled;
            time += scaled;
            frameCount++;
        }
    }
}
