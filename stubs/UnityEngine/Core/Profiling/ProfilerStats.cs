// The timings the player loop stand-in measures each frame, read by the profiler recorder and frame timing stand-ins.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class ProfilerStats
    {
        public static readonly string[] Markers = { "Main Thread", "PlayerLoop", "BehaviourUpdate", "LateBehaviourUpdate", "CoroutinesDelayedCalls", "UIElementsRuntimeUtility.UpdateRuntimePanels" };
        static readonly Dictionary<string, long> values = new Dictionary<string, long>();

        public static double lastWorkMs;

        public static void Set(string marker, long nanoseconds)
        {
            lock (values)
            {
                values[marker] = nanoseconds;
            }
        }

        public static long Get(string marker)
        {
            lock (values)
            {
                long v;
                return values.TryGetValue(marker, out v) ? v : 0;
            }
        }
    }
}
