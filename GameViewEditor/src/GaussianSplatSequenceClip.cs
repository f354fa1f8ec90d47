// A timeline clip that plays a Gaussian splat sequence on the track's bound renderer.

using UnityEngine;
using UnityEngine.Playables;

namespace Torsavan
{
    /// <summary>
    /// Creates a GaussianSplatSequenceBehaviour carrying this clip's sequence, frame-dropping choice, timeline
    /// frame rate, start offset (clipIn, in sequence seconds) and speed.
    /// </summary>
    public class GaussianSplatSequenceClip : PlayableAsset
    {
        public GaussianSplatSequence sequence;
        public bool dropFrames;
        public float timelineFps = 24f;
        public float clipIn;
        public float speedMultiplier = 1f;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            var template = new GaussianSplatSequenceBehaviour
            {
                sequence = sequence,
                dropFrames = dropFrames,
                timelineFps = timelineFps,
                clipIn = clipIn,
                speedMultiplier = speedMultiplier
            };
            return ScriptPlayable<GaussianSplatSequenceBehaviour>.Create(graph, template);
        }
    }
}
