// Stand-in for UnityEngine.Playables.Playable (Unity engine, not available here): a handle that keeps its time, inputs and behaviour.
using System;

namespace UnityEngine.Playables
{
    public struct Playable : IEquatable<Playable>
    {
        internal readonly PlayableNode node;

        internal Playable(PlayableNode node)
        {
            this.node = node;
        }

        public static Playable Null => default;

        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            PlayableNode node = new PlayableNode(graph, inputCount, null);
            graph.Add(node);
            return new Playable(node);
        }

        public bool IsNull()
        {
            return node == null;
        }

        public bool IsValid()
        {
            return node != null && !node.destroyed;
        }

        public PlayableGraph GetGraph()
        {
            return Node.graph;
        }

        public double GetTime()
        {
            return Node.time;
        }

        public void SetTime(double value)
        {
            Node.time = value;
        }

        public double GetDuration()
        {
            return Node.duration;
        }

        public void SetDuration(double value)
        {
            Node.duration = value;
        }

        public int GetInputCount()
        {
            return Node.inputCount;
        }

        public void SetInputCount(int value)
        {
            Node.inputCount = value;
        }

        public bool Equals(Playable other)
        {
            return node == other.node;
        }

        PlayableNode Node => node ?? throw new InvalidOperationException("This Playable is invalid or has been destroyed.");
    }

    internal class PlayableNode
    {
        public readonly PlayableGraph graph;
        public readonly PlayableBehaviour behaviour;
        public double time;
        public double duration = double.MaxValue;
        public int inputCount;
        public bool destroyed;

        public PlayableNode(PlayableGraph graph, int inputCount, PlayableBehaviour behaviour)
        {
            this.graph = graph;
            this.inputCount = inputCount;
            this.behaviour = behaviour;
        }
    }
}
