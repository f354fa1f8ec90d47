/*
 * Timeline track that binds to a Gaussian splat renderer and whose mixer is a
 * GaussianSplatSequenceBehaviour playable, which receives the bound renderer as its player data.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

using GaussianSplattingTorsavan.Runtime;


[TrackClipType(typeof(Torsavan.GaussianSplatSequenceClip))]
[TrackBindingType(typeof(GaussianSplatRenderer))]
[TrackColor(0.2f, 0.8f, 0.2f)]
public class GaussianSplatSequenceTrack : TrackAsset
{
	public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
	{
		return ScriptPlayable<GaussianSplatSequenceBehaviour>.Create(graph, inputCount);
	}
}
