// Stand-in for UnityEngine.Playables' graph, playables and behaviours (Unity engine, not available here).
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Playables
{
    // A graph node: its behaviour, its input slots and its local time.
    internal sealed class PlayableNode
    {
        public readonly GraphData graph;
        public readonly IPlayableBehaviour behaviour;
        public readonly List<PlayableNode> inputs = new List<PlayableNode>();
        public double time;

        public PlayableNode(GraphData graph, IPlayableBehaviour behaviour, int inputCount)
        {
            this.graph = graph;
            this.behaviour = behaviour;
            for (int i = 0; i < inputCount; i++) inputs.Add(null);
        }

        public void SetInput(int index, PlayableNode input)
        {
            while (inputs.Count <= index) inputs.Add(null);
            inputs[index] = input;
        }
    }

    internal sealed class GraphData
    {
        public PlayableNode root;
        public IExposedPropertyTable resolver;
    }

    /// <summary>
    /// Empty here; Unity's FrameData carries per-frame values such as deltaTime and the effective
    /// weight.
    /// </summary>
    public struct FrameData { }

    public interface IPlayableBehaviour
    {
        void OnGraphStart(Playable playable);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void OnGraphStart(Playable playable) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        /// <summary>
        /// Internal and taking the resolver here, whereas Unity's public Create takes an optional
        /// name and the resolver is set with SetResolver.
        /// </summary>
        internal static PlayableGraph Create(IExposedPropertyTable resolver) =>
            new PlayableGraph { data = new GraphData { resolver = resolver } };

        /// <summary>
        /// Any index but 0 gives a playable with no node here, whereas a Unity graph can have
        /// several root playables.
        /// </summary>
        public Playable GetRootPlayable(int index) => new Playable(index == 0 ? data?.root : null);
        public IExposedPropertyTable GetResolver() => data?.resolver;
    }

    public struct Playable
    {
        internal readonly PlayableNode node;
        internal Playable(PlayableNode node) { this.node = node; }

        // A behaviourless playable (the timeline root, a track's default mixer).
        internal static Playable Create(PlayableGraph graph, int inputCount) =>
            new Playable(new PlayableNode(graph.data, null, inputCount));

        public int GetInputCount() => node?.inputs.Count ?? 0;
        public PlayableGraph GetGraph() => new PlayableGraph { data = node?.graph };
        public double GetTime() => node?.time ?? 0;
        public Playable GetInput(int inputIndex) => new Playable(node?.inputs[inputIndex]);
    }

    public struct ScriptPlayable<T> where T : class, IPlayableBehaviour, new()
    {
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal PlayableNode node;

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) =>
            new ScriptPlayable<T> { node = new PlayableNode(graph.data, new T(), inputCount) };

        // The template is copied, so each playable has its own behaviour.
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0) =>
            new ScriptPlayable<T> { node = new PlayableNode(graph.data, template == null ? new T() : (T)MemberwiseCloneMethod.Invoke(template, null), inputCount) };

        public T GetBehaviour() => node?.behaviour as T;

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.node);

        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            if (playable.node != null && !(playable.node.behaviour is T))
                throw new System.InvalidCastException("Playable is not a ScriptPlayable<" + typeof(T).Name + ">");
            return new ScriptPlayable<T> { node = playable.node };
        }
    }
}
