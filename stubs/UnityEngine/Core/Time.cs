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

        public static double timeAsDouble
        {
            get { return time; }
        }

        public static float deltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        public static double unscaledTimeAsDouble
        {
            get { return unscaledTime; }
        }

        public static float unscaledDeltaTime { get; private set; }

        public static float smoothDeltaTime { get; private set; }

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedUnscaledDeltaTime
        {
            get { return fixedDeltaTime; }
        }

        public static float fixedTime
        {
            get { return time; }
        }

        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float captureDeltaTime { get; set; }

        public static int captureFramerate { get; set; }

        public static bool inFixedTimeStep { get; internal set; }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return clock.Elapsed.TotalSeconds; }
        }

        public static float timeSinceLevelLoad
        {
            get { return time - levelLoadTime; }
        }

        internal static void LevelLoaded()
        {
            levelLoadTime = time;
        }

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            float real = lastFrameReal < 0 ? 0.02f : (float)(now - lastFrameReal);
            lastFrameReal = now;
            if (captureDeltaTime > 0f)
            {
                real = captureDeltaTime;
            }
            unscaledDeltaTime = real;
            unscaledTime += real;
            float scaled = System.Math.Min(real, maximumDeltaTime) * timeScale;
            deltaTime = scaled;
            time += scaled;
            smoothDeltaTime = frameCount == 0 ? scaled : smoothDeltaTime + (scaled - smoothDeltaTime) * 0.2f;
            frameCount++;
        }
    }
}
