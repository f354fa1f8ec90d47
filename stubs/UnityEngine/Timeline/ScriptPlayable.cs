// Stand-in for UnityEngine.Playables.ScriptPlayable<T> (Unity engine, not available here).
namespace UnityEngine.Playables
{
    public struct ScriptPlayable<T> where T : class, new()
    {
        readonly Playable handle;

        ScriptPlayable(Playable handle)
        {
            this.handle = handle;
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            return Create(graph, new T(), inputCount);
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            // The template itself becomes the behaviour here, whereas Unity clones it, and a T
            // that is not a PlayableBehaviour gives no behaviour at all.
            PlayableBehaviour behaviour = template as PlayableBehaviour;
            PlayableNode node = new PlayableNode(inputCount, behaviour);
            graph.Add(node);
            Playable playable = new Playable(node);
            behaviour?.OnPlayableCreate(playable);
            return new ScriptPlayable<T>(playable);
        }

        public static implicit operator Playable(ScriptPlayable<T> playable)
        {
            return playable.handle;
        }
    }
}
