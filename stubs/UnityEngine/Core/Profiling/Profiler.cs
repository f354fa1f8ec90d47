// Stand-in for UnityEngine.Profiling.Profiler (Unity engine, not available here): memory figures come from the managed heap.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong()
        {
            return System.GC.GetTotalMemory(false);
        }
    }
}
