// Stand-in for UnityEngine.Playables.PlayableDirector, the timeline player (Unity engine, not available here).
using System.Collections.Generic;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    // Plays one track: builds root -> track mixer -> clip playables, then drives the mixer each frame.
    // A MonoBehaviour (Unity: Behaviour) because the engine host runs Update on MonoBehaviours only.
    public class PlayableDirector : MonoBehaviour, IExposedPropertyTable
    {
        readonly Dictionary<string, Object> references = new Dictionary<string, Object>();
        PlayableGraph graph;
        Playable mixer;
        bool built, playing;
        double current;

        public TrackAsset track;

        // Setting it seeks; the next Update/Evaluate processes that time.
        public double time
        {
            get { return current; }
            set { current = value; SyncTime(); }
        }

        // Bindings resolved by ExposedReference<T>.Resolve(graph.GetResolver()).
        public void SetReferenceValue(string name, Object value) => references[name] = value;

        public Object GetReferenceValue(string name, out bool idValid)
        {
            Object value = null;
            idValid = name != null && references.TryGetValue(name, out value);
            return value;
        }

        public void Play()
        {
            if (!built) Build();
            playing = true;
        }

        // Processes one frame at the current time without advancing it.
        public void Evaluate()
        {
            if (!built) Build();
            Process();
        }

        void Update()
        {
            if (!playing) return;
            current += Time.deltaTime;
            Process();
        }

        void Build()
        {
            graph = PlayableGraph.Create(this);
            Playable root = Playable.Create(graph, 1);
            graph.data.root = root.node;
            mixer = track.CreatePlayable(graph, gameObject);
            root.node.SetInput(0, mixer.node);
            built = true;
            foreach (PlayableNode input in mixer.node.inputs)
                input?.behaviour?.OnGraphStart(new Playable(input));
            mixer.node.behaviour?.OnGraphStart(mixer);
        }

        void SyncTime()
        {
            if (!built) return;
            graph.data.root.time = current;
            mixer.node.time = current;
        }

        void Process()
        {
            SyncTime();
            mixer.node.behaviour?.ProcessFrame(mixer, default(FrameData), null);
        }
    }
}
