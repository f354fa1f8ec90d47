// Stand-in for Unity.Profiling.ProfilerRecorder, ProfilerRecorderOptions and ProfilerCategory (Unity engine,
// not available here): recorders read the timings the player loop measures (see ProfilerStats.Markers); other markers are not valid.
using System;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace Unity.Profiling
{
    public struct ProfilerRecorder : IDisposable
    {
        sealed class State
        {
            public string marker;
            public bool running;
        }

        readonly State state;

        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(statHandle.Valid ? ProfilerStats.Markers[(int)statHandle.handle - 1] : null, options)
        {
        }

        /// <summary>
        /// Category and capacity are ignored and no samples are buffered, so Count is 0 or 1, and
        /// LastValue and CurrentValue both read ProfilerStats.Get at the moment of the call.
        /// </summary>
        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(statName, options)
        {
        }

        ProfilerRecorder(string marker, ProfilerRecorderOptions options)
        {
            state = Array.IndexOf(ProfilerStats.Markers, marker) >= 0 ? new State { marker = marker } : null;
            if (state != null && (options & ProfilerRecorderOptions.StartImmediately) != 0)
            {
                state.running = true;
            }
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);
        }

        public bool Valid
        {
            get { return state != null; }
        }

        public bool IsRunning
        {
            get { return state != null && state.running; }
        }

        public long LastValue
        {
            get { return IsRunning ? ProfilerStats.Get(state.marker) : 0; }
        }

        public long CurrentValue
        {
            get { return LastValue; }
        }

        public int Count
        {
            get { return IsRunning ? 1 : 0; }
        }

        public void Start()
        {
            if (state != null)
            {
                state.running = true;
            }
        }

        public void Stop()
        {
            if (state != null)
            {
                state.running = false;
            }
        }

        /// <summary>
        /// Empty here, while Unity's Reset clears the samples collected so far.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Only stops the recorder, so Valid stays true after disposal, unlike Unity.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = 24
    }

    public struct ProfilerCategory
    {
        readonly string categoryName;

        public ProfilerCategory(string categoryName)
        {
            this.categoryName = categoryName;
        }

        public string Name
        {
            get { return categoryName ?? ""; }
        }

        public static ProfilerCategory Internal
        {
            get { return new ProfilerCategory("Internal"); }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
