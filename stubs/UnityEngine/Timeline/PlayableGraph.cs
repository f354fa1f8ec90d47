// Stand-in for UnityEngine.Playables.PlayableGraph (Unity engine, not available here): keeps its playables; nothing is evaluated on a device.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        readonly GraphData data;

        PlayableGraph(GraphData data)
        {
            this.data = data;
        }

        public static PlayableGraph Create()
        {
            return Create(null);
        }

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph(new GraphData { name = name });
        }

        public bool IsValid()
        {
            return data != null && !data.destroyed;
        }

        internal void Add(PlayableNode node)
        {
            data?.nodes.Add(node);
        }

        public void Destroy()
        {
            if (data == null || data.destroyed)
            {
                return;
            }
            data.destroyed = true;
            foreach (PlayableNode n in data.nodes)
            {
                n.destroyed = true;
                n.behaviour?.OnPlayableDestroy(new Playable(n));
            }
            data.nodes.Clear();
        }

        class GraphData
        {
            public string name;
            public bool destroyed;
            public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        }
    }
}
