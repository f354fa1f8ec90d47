// Stand-in for Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle and ProfilerRecorderDescription (Unity engine, not available here):
// the available markers are the timings the player loop measures.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderHandle
    {
        internal ulong handle;

        public bool Valid
        {
            // A handle here is a 1-based index into ProfilerStats.Markers, so handle 3 names
            // Markers[2] and handle 0 is never valid.
            get { return handle > 0 && handle <= (ulong)ProfilerStats.Markers.Length; }
        }

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 0; i < ProfilerStats.Markers.Length; i++)
            {
                outRecorderHandleList.Add(new ProfilerRecorderHandle { handle = (ulong)(i + 1) });
            }
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            string name = handle.Valid ? ProfilerStats.Markers[(int)handle.handle - 1] : "";
            return new ProfilerRecorderDescription(name);
        }
    }

    public struct ProfilerRecorderDescription
    {
        readonly string name;

        internal ProfilerRecorderDescription(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }
}
