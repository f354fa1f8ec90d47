// Stand-in for UnityEngine.ReflectionProbe (Unity engine, not available here): keeps its settings; a render request draws nothing and is finished at once.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class ReflectionProbe : Behaviour
    {
        int lastRenderId;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int cullingMask { get; set; } = -1;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;

        /// <summary>
        /// targetTexture is ignored here, while Unity renders into it when one is given.
        /// </summary>
        public int RenderProbe(RenderTexture targetTexture = null)
        {
            return ++lastRenderId;
        }

        public bool IsFinishedRendering(int renderId)
        {
            return renderId > 0 && renderId <= lastRenderId;
        }
    }
}
