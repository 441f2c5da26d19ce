// Stand-in for UnityEngine.Timeline's tracks, clips and attributes (Unity Timeline package, not available here).
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0 }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    public class TimelineClip
    {
        public double start { get; set; }
        public string displayName { get; set; }
        public Object asset { get; set; }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        readonly List<TimelineClip> clips = new List<TimelineClip>();

        public IEnumerable<TimelineClip> GetClips() => clips;

        // Adds a clip at time 0 holding a new asset of type T; set its start as needed.
        public TimelineClip CreateClip<T>() where T : PlayableAsset, new()
        {
            var clip = new TimelineClip { asset = ScriptableObject.CreateInstance<T>(), displayName = typeof(T).Name };
            clips.Add(clip);
            return clip;
        }

        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) =>
            Playable.Create(graph, inputCount);

        // The mixer, with each clip asset's playable as an input in clip order.
        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            Playable mixer = CreateTrackMixer(graph, go, clips.Count);
            for (int i = 0; i < clips.Count; i++)
                if (clips[i].asset is PlayableAsset asset)
                    mixer.node.SetInput(i, asset.CreatePlayable(graph, go).node);
            return mixer;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public TrackColorAttribute(float r, float g, float b) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public readonly Type inspectedType;
        public TrackClipTypeAttribute(Type clipClass) { inspectedType = clipClass; }
    }
}
