// Stand-in for UnityEngine.Playables.Playable (Unity engine, not available here): a handle that keeps its time, inputs and behaviour.
using System;

namespace UnityEngine.Playables
{
    public struct Playable
    {
        internal readonly PlayableNode node;

        internal Playable(PlayableNode node)
        {
            this.node = node;
        }

        public static Playable Null => default;

        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            PlayableNode node = new PlayableNode(inputCount, null);
            graph.Add(node);
            return new Playable(node);
        }

        public double GetTime()
        {
            return Node.time;
        }

        public void SetTime(double value)
        {
            Node.time = value;
        }

        /// <summary>
        /// Only a default handle throws here, and a node whose graph was destroyed still answers,
        /// whereas Unity rejects an invalid or destroyed playable's handle.
        /// </summary>
        PlayableNode Node => node ?? throw new InvalidOperationException("This Playable is invalid or has been destroyed.");
    }

    internal class PlayableNode
    {
        public readonly PlayableBehaviour behaviour;
        public double time;
        public int inputCount;
        public bool destroyed;

        public PlayableNode(int inputCount, PlayableBehaviour behaviour)
        {
            this.inputCount = inputCount;
            this.behaviour = behaviour;
        }
    }
}
